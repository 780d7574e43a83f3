/*
 * Answers a document lookup by compacting the query `q` into a key and searching five sources with
 * it: sales rows from memory and a disk index, invoices and vouchers from cached store files
 * (vouchers also from a live list), slips, and coupons. Each source returns DocHit entries (rank,
 * timestamp, raw JSON). DocSortCap sorts them by rank, then newest first, and keeps at most 20
 * before they are written into one JSON reply. The rest runs a background web-shop agent: a loop
 * that wakes each second checks every enabled platform whose next-run time has passed and calls
 * WebShopRound, which returns how many seconds to wait. Config, state and map dictionaries are
 * loaded once from JSON files and shared under `_wsLock`, and stored keys are wrapped with DPAPI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Globalization;
#pragma warning disable CS0219, CS0169, CS0414
namespace SyraLor {
  public sealed partial class HttpHost {

// /api/doc-find — 문서검색창.
// invoice_number / voucher code / slip code / coupon code 에 해당하는 문서(JSON)를 찾아 통째로 돌려준다.

private static string DocAt(string json) {
  // Tries three field names in order and returns the first non-empty one. A row with none of them
  // gets an empty string, which DocSortCap's reverse ordinal compare places last within its rank.
  string at = ShopTicketSync.JsonStr(json, "created_at");
  if (at.Length == 0) at = ShopTicketSync.JsonStr(json, "createdAt");
  if (at.Length == 0) at = ShopTicketSync.JsonStr(json, "at");
  return at;
}

// 정렬: 매칭 등급 → 최신순. 한도(20건)까지만 답한다.
private static void DocSortCap(List<DocHit> hits) {
  // Higher Rank comes first. Within a rank, At strings are compared ordinally in reverse, which
  // gives newest first only when the timestamps share a sortable text format. List.Sort is not
  // stable, so hits with equal rank and At may come back in any order.
  hits.Sort(delegate(DocHit x, DocHit y) {
    if (x.Rank != y.Rank) return y.Rank - x.Rank;
    return string.CompareOrdinal(y.At, x.At);
  });
  // Applied after sorting, so the best hits stay; with 25 hits, RemoveRange(20, 5) drops the five
  // lowest.
  if (hits.Count > 20) hits.RemoveRange(20, hits.Count - 20);
}

private HttpRes HandleDocFind(HttpReq req) {
  // A null request is treated as an empty path, so `q` is empty and the request ends in the
  // unusable branch below.
  string q = (QueryVal(req == null ? "" : req.Path, "q") ?? "").Trim();
  // `want` is the key every search below compares against, and it is echoed back as "q" in the
  // reply.
  string want = ShopTicketSync.CompactTicketKey(q);
  // 문서 식별자로 볼 수 없는 입력(짧거나 형식이 어긋남)은 한 건도 뽑지 않고 빈 응답
  bool usable = want.Length >= 3 && want.Length <= 40;
  // Accepts only uppercase A–Z, digits, '/' and '.'; the first other character left after
  // compaction marks the query unusable and ends the loop.
  for (int i = 0; usable && i < want.Length; i++) {
    char c = want[i];
    if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '/' || c == '.')) usable = false;
  }
  StringBuilder sb = new StringBuilder();
  sb.Append("{\"ok\":true,\"q\":").Append(JsonQuote(want));
  // An unusable query still gets status 200, ok:true and all five arrays, empty, so the reply has
  // the same shape either way.
  if (!usable) {
    sb.Append(",\"sales\":[],\"invoices\":[],\"vouchers\":[],\"slips\":[],\"coupons\":[]}");
    return Json(200, sb.ToString());
  }
  List<DocHit> sales = DocFindSales(want);
  // An exception from DocAddTwins is swallowed, so the sales already found are still returned.
  try { DocAddTwins(sales, want); } catch { }
  DocAppend(sb, "sales", sales);
  DocAppend(sb, "invoices", DocFindInvoices(want));
  DocAppend(sb, "vouchers", DocFindVouchers(want));
  DocAppend(sb, "slips", DocFindSlips(want));
  DocAppend(sb, "coupons", DocFindCoupons(want));
  sb.Append('}');
  return Json(200, sb.ToString());
}

/// <summary>
/// Writes `,"name":[...]` with each hit as `{"m":rank,"d":json}`. The hit's Json is appended raw,
/// so it must already be a complete JSON value. A null list writes an empty array.
/// </summary>
private static void DocAppend(StringBuilder sb, string name, List<DocHit> hits) {
  sb.Append(",\"").Append(name).Append("\":[");
  for (int i = 0; hits != null && i < hits.Count; i++) {
    if (i > 0) sb.Append(',');
    sb.Append("{\"m\":").Append(hits[i].Rank).Append(",\"d\":").Append(hits[i].Json).Append('}');
  }
  sb.Append(']');
}

// ---- 판매장부(sales) — 메모리(오늘/최근) → 디스크 색인 순으로 후보를 모은다 ----------------
private List<DocHit> DocFindSales(string want) {
  List<DocHit> cand = new List<DocHit>();
  Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
  List<string> mem;
  // Copies both memory lists under `_liveLock`, so ranking and the disk scan below run without
  // holding it.
  lock (_liveLock) {
    mem = new List<string>(_liveSales.Count + _recentSalesList.Count);
    mem.AddRange(_liveSales);
    mem.AddRange(_recentSalesList);
  }
  Dictionary<string, bool> uidSeen = new Dictionary<string, bool>(StringComparer.Ordinal);
  for (int i = 0; i < mem.Count; i++) {
    string row = mem[i];
    if (string.IsNullOrEmpty(row)) continue;
    string own = ShopTicketSync.SaleOwnTicketKey(row);
    int rk = DocFindRank(own, want);
    // A row's rank is the better of its own key and its split-other key, so either one finds it.
    int rk2 = DocFindRank(ShopTicketSync.SaleSplitOtherKey(row), want);
    if (rk2 > rk) rk = rk2;
    if (rk == 0) continue;
    // The first row with a given own key wins; live rows are copied before recent ones, so the
    // live copy is kept.
    if (seen.ContainsKey(own)) continue;
    // A row rejected by DocUidOnce is skipped before its key is recorded in `seen`.
    if (!DocUidOnce(uidSeen, row)) continue;
    seen[own] = true;
    DocHit h = new DocHit();
    h.Rank = rk;
    h.At = DocAt(row);
    h.Json = row;
    cand.Add(h);
  }
  // 디스크는 _liveLock 밖에서 훑는다.
  bool idxOK = false;
  // Any exception while preparing the index counts as no index, and only memory hits are returned.
  try { idxOK = EnsureSalesDiskIdx(); } catch { idxOK = false; }
  if (idxOK) {
    List<DocDiskCand> dq = new List<DocDiskCand>();
    // `_salesDiskAddedOwn` maps a key straight to a row, which becomes a hit at once.
    // `_salesDiskOwnPos` maps a key to a position, which is only queued here and read after the
    // lock is released.
    lock (_salesDiskIdxLock) {
      if (_salesDiskAddedOwn != null)
        foreach (KeyValuePair<string, string> kv in _salesDiskAddedOwn) {
          int rk = DocFindRank(kv.Key, want);
          if (rk == 0 || seen.ContainsKey(kv.Key)) continue;
          if (string.IsNullOrEmpty(kv.Value) || !DocUidOnce(uidSeen, kv.Value)) continue;
          seen[kv.Key] = true;
          DocHit h = new DocHit();
          h.Rank = rk;
          h.At = DocAt(kv.Value);
          h.Json = kv.Value;
          cand.Add(h);
        }
      if (_salesDiskOwnPos != null)
        foreach (KeyValuePair<string, SaleDiskPos> kv in _salesDiskOwnPos) {
          int rk = DocFindRank(kv.Key, want);
          if (rk == 0 || seen.ContainsKey(kv.Key)) continue;
          DocDiskCand dc = new DocDiskCand();
          dc.Rank = rk;
          dc.Key = kv.Key;
          dc.Pos = kv.Value;
          dq.Add(dc);
        }
    }
    // Orders queued disk entries by rank, then by larger FromEnd, so the best-ranked rows are read
    // first.
    dq.Sort(delegate(DocDiskCand x, DocDiskCand y) {
      if (x.Rank != y.Rank) return y.Rank - x.Rank;
      return y.Pos.FromEnd.CompareTo(x.Pos.FromEnd);
    });
    int taken = 0;
    // At most 20 disk rows are read and added. Entries skipped as already seen, unreadable or uid
    // duplicates do not count toward the 20.
    for (int i = 0; i < dq.Count && taken < 20; i++) {
      DocDiskCand dc = dq[i];
      if (seen.ContainsKey(dc.Key)) continue;
      string row = ReadSaleAtDiskPos(dc.Pos, dc.Key, true);
      // An empty read is skipped without marking the key, so a later entry with the same key can
      // still be tried.
      if (row.Length == 0) continue;
      // The key is marked before the uid check, so a uid duplicate uses up its key but not the
      // quota.
      seen[dc.Key] = true;
      if (!DocUidOnce(uidSeen, row)) continue;
      taken++;
      DocHit h = new DocHit();
      h.Rank = dc.Rank;
      h.At = DocAt(row);
      h.Json = row;
      cand.Add(h);
    }
  }
  DocSortCap(cand);
  return cand;
}

// ---- 인보이스/바우처 저장소 파일 캐시(크기·수정시각이 같으면 재사용) ------------------
private List<string> DocCachedRows(string path, string arr, bool inv) {
  // Cache entries are keyed by file length and last-write ticks; `inv` selects the invoice slot or
  // the voucher slot. A missing file or a failed stat returns a new empty list and leaves the
  // cache untouched.
  long bytes = -1;
  long ticks = 0L;
  try {
    FileInfo fi = new FileInfo(path);
    if (!fi.Exists) return new List<string>();
    bytes = fi.Length;
    ticks = fi.LastWriteTimeUtc.Ticks;
  } catch { return new List<string>(); }
  lock (_docFindLock) {
    // Returns the shared cached list; the search methods here only read it.
    if (inv && _dfInv != null && _dfInvBytes == bytes && _dfInvTicks == ticks) return _dfInv;
    if (!inv && _dfVal != null && _dfValBytes == bytes && _dfValTicks == ticks) return _dfVal;
  }
  List<string> rows;
  // Reading and parsing happen outside the lock, so two threads may parse the same file and the
  // last one to store wins.
  try {
    byte[] raw = ReadBytesOrNull(path);
    rows = raw == null ? new List<string>() : ShopTicketSync.ObjectsInArray(raw, arr);
  } catch { rows = new List<string>(); }
  lock (_docFindLock) {
    if (inv) { _dfInv = rows; _dfInvBytes = bytes; _dfInvTicks = ticks; }
    else { _dfVal = rows; _dfValBytes = bytes; _dfValTicks = ticks; }
  }
  return rows;
}

private List<DocHit> DocFindInvoices(string want) {
  List<DocHit> hits = new List<DocHit>();
  List<string> rows = DocCachedRows(InvoicesFile(), "invoices", true);
  Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
  for (int i = 0; i < rows.Count; i++) {
    string row = rows[i];
    // Invoices are matched on their compacted `invoice_number`. The first row with a given number
    // is kept and later duplicates are ignored.
    string num = ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(row, "invoice_number"));
    int rk = DocFindRank(num, want);
    if (rk == 0 || seen.ContainsKey(num)) continue;
    seen[num] = true;
    DocHit h = new DocHit();
    h.Rank = rk;
    h.At = DocAt(row);
    h.Json = row;
    hits.Add(h);
  }
  DocSortCap(hits);
  return hits;
}

// ---- 바우처 저장소(vouchers-store.json) + 라이브 장부 ----------------------
private static int DocVoucherRank(string code, string want) {
  // An exact compacted match ranks 3. Otherwise only the first 7 characters of the code are
  // ranked. If that gives 0 and the query has at least 6 characters, containment anywhere in the
  // code ranks 1. Example: code ABCDEFGHJK, query DEFGHJ; the prefix ABCDEFG is ranked, and if
  // that fails the substring gives 1.
  string cc = ShopTicketSync.CompactTicketKey(code);
  if (cc.Length == 0) return 0;
  if (cc == want) return 3;
  int r = DocFindRank(cc.Length > 7 ? cc.Substring(0, 7) : cc, want);
  if (r == 0 && want.Length >= 6 && cc.IndexOf(want, StringComparison.Ordinal) >= 0) r = 1;
  return r;
}

private List<DocHit> DocFindVouchers(string want) {
  List<string> stored = DocCachedRows(VouchersStoreFile(), "vouchers", false);
  List<string> live;
  lock (_liveLock) live = new List<string>(_liveVouchers);
  // Keyed on the raw code, ignoring case, not on the compacted key.
  Dictionary<string, DocHit> byCode = new Dictionary<string, DocHit>(StringComparer.OrdinalIgnoreCase);
  List<DocHit> list = new List<DocHit>();
  // Pass 0 scans the stored file and pass 1 the live list. Each live row whose code was already
  // seen overwrites that hit's JSON and time, so the last live row wins, while the rank from the
  // first sighting is kept.
  for (int pass = 0; pass < 2; pass++) {
    List<string> rows = pass == 0 ? stored : live;
    for (int i = 0; i < rows.Count; i++) {
      string o = rows[i];
      string code = ShopTicketSync.JsonStr(o, "code");
      int rk = DocVoucherRank(code, want);
      if (rk == 0) continue;
      DocHit hit;
      if (byCode.TryGetValue(code, out hit)) {
        // 같은 코드가 라이브 장부에도 있으면 라이브 쪽 행으로 바꾼다.
        if (pass == 1) { hit.Json = o; hit.At = DocAt(o); }
        continue;
      }
      DocHit h = new DocHit();
      h.Rank = rk;
      h.At = DocAt(o);
      h.Json = o;
      byCode[code] = h;
      list.Add(h);
    }
  }
  DocSortCap(list);
  return list;
}

// ---- 전표(yc-slips) — 등급: 정확 일치 3 / 그 밖은 DocFindRank(검색어 4자 이상일 때만)
private static int DocSlipRank(string code, string want) {
  // Shared by slips and coupons. An exact compacted match ranks 3, and a query shorter than 4
  // characters matches nothing except an exact code.
  string cc = ShopTicketSync.CompactTicketKey(code);
  if (cc.Length == 0) return 0;
  if (cc == want) return 3;
  if (want.Length < 4) return 0;
  return DocFindRank(cc, want);
}

private List<DocHit> DocFindSlips(string want) {
  List<DocHit> hits = new List<DocHit>();
  List<HttpHost.PromoSlip> slips = null;
  try {
    bool ioOk;
    bool pok;
    // Slips are read under PromoSlipLock and the two status flags are ignored; an exception or a
    // null list gives an empty result.
    lock (PromoSlipLock) { ReadPromoSlips(out ioOk, out pok, out slips); }
  } catch { slips = null; }
  if (slips == null) return hits;
  for (int i = 0; i < slips.Count; i++) {
    HttpHost.PromoSlip p = slips[i];
    if (p == null) continue;
    int rk = DocSlipRank(p.Code, want);
    if (rk == 0) continue;
    DocHit h = new DocHit();
    h.Rank = rk;
    h.At = p.At ?? "";
    // The hit's JSON is built from the slip object, not taken from a stored row.
    h.Json = SlipOneJson(p);
    hits.Add(h);
  }
  DocSortCap(hits);
  return hits;
}

// ---- 할인코드(coupons-store.json)
private List<DocHit> DocFindCoupons(string want) {
  List<DocHit> hits = new List<DocHit>();
  string today = CiToday();
  try {
    // Coupons are loaded and serialized under `_ciLock`, with today's date passed to CiCouponJson.
    // An exception keeps the hits collected so far, and they are still sorted and capped.
    lock (_ciLock) {
      CiLoadCouponsLocked();
      if (_ciCoupons == null) return hits;
      for (int i = 0; i < _ciCoupons.Count; i++) {
        CiCoupon cp = _ciCoupons[i];
        if (cp == null) continue;
        int rk = DocSlipRank(cp.Code, want);
        if (rk == 0) continue;
        StringBuilder ose = new StringBuilder();
        CiCouponJson(ose, cp, today);
        DocHit h = new DocHit();
        h.Rank = rk;
        h.At = cp.At ?? "";
        h.Json = ose.ToString();
        hits.Add(h);
      }
    }
  } catch { }
  DocSortCap(hits);
  return hits;
}

// ================= 웹샵 =================
private string WsCfgFile() { return Path.Combine(StoreDir(), "webshop.json"); }
private string WsStateFile() { return Path.Combine(StoreDir(), "webshop-state.json"); }
private string WsSeenFile() { return Path.Combine(StoreDir(), "webshop-seen.json"); }
/// <summary>
/// The platform string is inserted into the file name, so each entry of WsPlats has its own map
/// file.
/// </summary>
private string WsMapFile(string plat) { return Path.Combine(StoreDir(), "webshop-map-" + plat + ".json"); }

/// <summary>
/// A missing, unreadable or unparsable file, or one whose top level is not an object, gives an
/// empty dictionary. A parsed object is copied into an ordinal dictionary, so key lookups are
/// case-sensitive.
/// </summary>
private static Dictionary<string, object> WsReadJsonFile(string path) {
  try {
    if (!File.Exists(path)) return new Dictionary<string, object>(StringComparer.Ordinal);
    string text = File.ReadAllText(path, Encoding.UTF8);
    Dictionary<string, object> o = MiniJson.Parse(text) as Dictionary<string, object>;
    return o != null ? WsCopyOrdinal(o) : new Dictionary<string, object>(StringComparer.Ordinal);
  } catch {
    return new Dictionary<string, object>(StringComparer.Ordinal);
  }
}

/// <summary>
/// Shallow copy: nested dictionaries are shared with the source.
/// </summary>
private static Dictionary<string, object> WsCopyOrdinal(Dictionary<string, object> o) {
  Dictionary<string, object> copy = new Dictionary<string, object>(StringComparer.Ordinal);
  foreach (KeyValuePair<string, object> kv in o) copy[kv.Key] = kv.Value;
  return copy;
}

/// <summary>
/// Creates the folder and writes the whole file atomically. Errors are swallowed, so memory keeps
/// the new values even if the file is not updated.
/// </summary>
private void WsWriteJsonFile(string path, object o) {
  StringBuilder sb = new StringBuilder();
  WsWrite(sb, o);
  try {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    WriteAtomic(path, Encoding.UTF8.GetBytes(sb.ToString()));
  } catch { }
}

/// <summary>
/// Loads once; a non-null `_wsCfg` makes later calls return at once. Callers hold `_wsLock`.
/// </summary>
private void WsLoadLocked() {
  if (_wsCfg != null) return;
  _wsCfg = WsReadJsonFile(WsCfgFile());
  _wsState = WsReadJsonFile(WsStateFile());
  _wsSeen = WsReadJsonFile(WsSeenFile());
  for (int i = 0; i < WsPlats.Length; i++) {
    Dictionary<string, object> map = WsReadJsonFile(WsMapFile(WsPlats[i]));
    _wsMaps[WsPlats[i]] = map;
  }
}

private Dictionary<string, object> WsSub(Dictionary<string, object> root, string plat) {
  object v;
  // Returns the platform's sub-object, creating an empty one and storing it when it is missing or
  // is not an object. Writes into it therefore land in the root and are persisted on the next
  // save.
  Dictionary<string, object> sub = root.TryGetValue(plat, out v) ? v as Dictionary<string, object> : null;
  if (sub == null) {
    sub = new Dictionary<string, object>(StringComparer.Ordinal);
    root[plat] = sub;
  }
  return sub;
}

/// <summary>
/// Each save rewrites the whole file from the shared dictionary; callers hold `_wsLock`.
/// </summary>
private void WsSaveCfgLocked() { WsWriteJsonFile(WsCfgFile(), _wsCfg); }
private void WsSaveStateLocked() { WsWriteJsonFile(WsStateFile(), _wsState); }
private void WsSaveSeenLocked() { WsWriteJsonFile(WsSeenFile(), _wsSeen); }

// 키는 평문으로 두지 않고 DPAPI(LocalMachine)로 감싸 "dp1:" 접두로 저장한다.
private static string WsProtect(string plain) {
  // Empty input gives "". Because the scope is LocalMachine, the blob is bound to this machine
  // rather than to one user.
  if (string.IsNullOrEmpty(plain)) return "";
  byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), WsEntropy, DataProtectionScope.LocalMachine);
  return "dp1:" + Convert.ToBase64String(enc);
}

/// <summary>
/// Empty input succeeds with an empty result. A missing prefix, bad base64 or a failed unprotect
/// returns false and leaves `plain` empty.
/// </summary>
private static bool WsUnprotect(string enc, out string plain) {
  plain = "";
  if (string.IsNullOrEmpty(enc)) return true;
  if (!enc.StartsWith("dp1:", StringComparison.Ordinal)) return false;
  try {
    byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(enc.Substring(4)), WsEntropy, DataProtectionScope.LocalMachine);
    plain = Encoding.UTF8.GetString(raw);
    return true;
  } catch {
    return false;
  }
}

private void StartWebShopAgent() {
  // Only the first caller starts the thread. It runs in the background, so it does not keep the
  // process alive.
  if (Interlocked.Exchange(ref _wsStarted, 1) == 1) return;
  Thread t = new Thread(WebShopLoop);
  t.IsBackground = true;
  t.Name = "TORRELOR-WEBSHOP";
  t.Priority = ThreadPriority.BelowNormal;
  t.Start();
}

/// <summary>
/// Milliseconds counted from DateTime ticks; used only for relative deadlines.
/// </summary>
private static long WsNowMs() { return DateTime.UtcNow.Ticks / 10000L; }
// 1970-01-01 UTC 기준 밀리초
private static long WsUnixNowMs() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L; }

private void WebShopLoop() {
  // The first wait of AmMergeAt passes before any round runs. After that, each tick waits up to
  // one second, or less when `_wsWake` is set.
  try { _wsWake.WaitOne(AmMergeAt); } catch { }
  while (_running) {
    try { _wsWake.WaitOne(1000); } catch { }
    if (!_running) return;
    try {
      // When HubKind is "slave", whole ticks are skipped.
      if (HubKind() == "slave") continue;
      for (int i = 0; i < WsPlats.Length; i++) {
        string plat = WsPlats[i];
        long now = WsNowMs();
        long nextAt;
        lock (_wsLock) {
          WsLoadLocked();
          Dictionary<string, object> cfg = WsSub(_wsCfg, plat);
          if (!WsBool(cfg, "enabled")) {
            // A disabled platform loses its schedule, so enabling it again runs it on the next
            // tick.
            _wsNextAt.Remove(plat);
            continue;
          }
          // A platform with no schedule gets 0 and runs at once.
          if (!_wsNextAt.TryGetValue(plat, out nextAt)) nextAt = 0L;
        }
        if (now < nextAt) continue;
        if (!WsLicAllowed()) {
          // A platform not allowed by WsLicAllowed is retried after 30 seconds.
          lock (_wsLock) _wsNextAt[plat] = now + 30000L;
          continue;
        }
        // 캐셔가 모두 바쁘면 잠시 미룬다(최대 WsMaxBusyDeferMs 까지).
        if (YunAllCashierBusy() && WsBusyDefer(plat, now)) {
          lock (_wsLock) _wsNextAt[plat] = now + 1000L;
          continue;
        }
        lock (_wsLock) _wsBusySince.Remove(plat);
        int waitSec = WebShopRound(plat);
        // The next time is measured from the end of the round, so a slow round does not shorten
        // the gap.
        lock (_wsLock) _wsNextAt[plat] = WsNowMs() + waitSec * 1000L;
      }
    } catch (Exception ex) {
      try { BootLog.Mark("[webshop] loop " + ex.Message); } catch { }
    }
  }
}

/// <summary>
/// Records the first busy time per platform. Example with a 10000 ms limit: busy first at t, so
/// t+9999 defers and t+10000 does not. The mark is cleared only when a round starts.
/// </summary>
private bool WsBusyDefer(string plat, long now) {
  lock (_wsLock) {
    long since;
    if (!_wsBusySince.TryGetValue(plat, out since)) {
      since = now;
      _wsBusySince[plat] = now;
    }
    return now - since < WsMaxBusyDeferMs;
  }
}

private void WebShopWake(string plat) {
  lock (_wsLock) {
    // An empty platform clears all schedules; then the event cuts the current one-second wait
    // short.
    if (string.IsNullOrEmpty(plat)) _wsNextAt.Clear();
    else _wsNextAt.Remove(plat);
  }
  try { _wsWake.Set(); } catch { }
}

// 한 플랫폼의 한 사이클 — 다음 사이클까지 기다릴 초를 돌려준다.
private int WebShopRound(string plat) {
  Dictionary<string, object> cfg;
  Dictionary<string, object> st;
  lock (_wsLock) {
    WsLoadLocked();
    // Config is copied so it can be read outside the lock. `st` is the live shared state, so every
    // write to it happens under `_wsLock`.
    cfg = WsCopyOrdinal(WsSub(_wsCfg, plat));
    st = WsSub(_wsState, plat);
  }
  int interval = WsInterval(cfg);
  if (!WsBool(cfg, "enabled")) return interval;
  WsConn conn = WsConnFor(plat, cfg);
  // With no connection the platform is disabled and marked keyBad, and both files are saved, so it
  // stays off until the config is changed.
  if (conn == null) {
    lock (_wsLock) {
      Dictionary<string, object> liveCfg = WsSub(_wsCfg, plat);
      liveCfg["enabled"] = false;
      liveCfg["keyBad"] = true;
      WsSaveCfgLocked();
      st["lastError"] = "key";
      WsSaveStateLocked();
    }
    return interval;
  }
  // 상품 인덱스가 준비되기 전에는 돌지 않는다.
  if (!_prodIdxReady) {
    try { EnsureProductIndex(); } catch { }
    // Retries after 5 seconds while the product index is not ready.
    if (!_prodIdxReady) return 5;
  }
  string err = "";
  int hint = 0;
  try {
    lock (_wsLock) {
      // When the shop tag changes, state and map are reset and `init` is set, so nothing from the
      // earlier shop is reused.
      if (!string.Equals(WsStr(st, "shopTag"), conn.Tag, StringComparison.Ordinal)) {
        st.Clear();
        st["shopTag"] = conn.Tag;
        st["init"] = true;
        _wsMaps[plat] = new Dictionary<string, object>(StringComparer.Ordinal);
      }
    }
    if (WsBool(st, "init") && !WsInit(plat, conn, st, out err)) return WsFail(plat, st, err, interval);
    WsReplayPending(plat);
    WsMapStep(plat, conn, st, false);
    // Returns 1 so the next round follows soon when the platform was disabled or `init` was raised
    // again during this round.
    if (WsSwitched(plat, st)) return 1;
    bool morePages = false;
    if (WsBool(cfg, "deduct")) {
      if (!WsPullOrders(plat, conn, st, out err, out hint)) return WsFail(plat, st, err, interval);
      // A non-empty page or slipPage marks catch-up. Push is put off and the next round comes in
      // at least 2 seconds.
      lock (_wsLock) morePages = WsStr(st, "page").Length > 0 || WsStr(st, "slipPage").Length > 0;
    }
    if (WsSwitched(plat, st)) return 1;
    if (morePages) {
      lock (_wsLock) {
        st["errN"] = 0d;
        st["lastError"] = "";
        st["catchUp"] = true;
        WsSaveStateLocked();
      }
      return Math.Max(2, hint);
    }
    lock (_wsLock) st.Remove("catchUp");
    bool morePush = false;
    if (WsBool(cfg, "push") && !WsPushStock(plat, conn, st, out err, ref hint, ref morePush)) return WsFail(plat, st, err, interval);
    if (morePush) {
      lock (_wsLock) {
        st["errN"] = 0d;
        st["lastError"] = "";
        WsSaveStateLocked();
      }
      return Math.Max(2, hint);
    }
  } catch (Exception ex) {
    return WsFail(plat, st, "error: " + ex.Message, interval);
  }
  lock (_wsLock) {
    st["errN"] = 0d;
    st["lastError"] = "";
    WsSaveStateLocked();
  }
  // On success the wait is the larger of the interval and the hint returned by the pull or push
  // step.
  return Math.Max(interval, hint);
}

private bool WsSwitched(string plat, Dictionary<string, object> st) {
  lock (_wsLock) {
    Dictionary<string, object> cfg = WsSub(_wsCfg, plat);
    return !WsBool(cfg, "enabled") || WsBool(st, "init");
  }
}

// 연속 실패 횟수에 따라 간격을 늘린다(2회 이상 30초, 4회 이상 60초).
private int WsFail(string plat, Dictionary<string, object> st, string err, int interval) {
  int n;
  lock (_wsLock) {
    // The count is stored as a double, matching the number type the state dictionary uses.
    n = (int)WsNum(st, "errN") + 1;
    st["errN"] = (double)n;
    st["lastError"] = err ?? "";
    st["lastErrorAt"] = WsLocalStamp(DateTime.Now);
    WsSaveStateLocked();
  }
  try { BootLog.Mark("[webshop] " + plat + " fail#" + n + " " + err); } catch { }
  // Example: with interval 10, failure 1 waits 10 seconds, failures 2–3 wait 30, and failure 4 on
  // waits 60.
  if (n >= 4) return Math.Max(interval, 60);
  if (n >= 2) return Math.Max(interval, 30);
  return interval;
}

private static int WsInterval(Dictionary<string, object> cfg) {
  // Only 10, 20, 30 and 60 are accepted; any other value, such as 15 or a missing 0, becomes 10.
  int sec = (int)WsNum(cfg, "interval");
  switch (sec) {
    case 10:
    case 20:
    case 30:
    case 60:
      break;
    default:
      sec = 10;
      break;
  }
  return sec;
}

private static string WsNormUrl(string u) {
  u = (u ?? "").Trim();
  if (u.Length == 0) return "";
  if (u.IndexOf("://", StringComparison.Ordinal) < 0) u = "https://" + u;
  while (u.EndsWith("/", StringComparison.Ordinal)) u = u.Substring(0, u.Length - 1);
  return u;
}

private static string WsTagOf(string url) {
  try {
    Uri uri = new Uri(url);
    string tag = uri.Host.ToLowerInvariant();
    if (!uri.IsDefaultPort) tag = tag + "_" + uri.Port.ToString(CultureInfo.InvariantCulture);
    string path = uri.AbsolutePath.Trim('/');
    if (path.Length > 0) tag = tag + "/" + path.ToLowerInvariant();
    return tag.Replace(':', '_');
  } catch {
    return (url ?? "").ToLowerInvariant().Replace(':', '_');
  }
}
  }
}

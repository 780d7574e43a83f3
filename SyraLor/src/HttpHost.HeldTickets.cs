/*
 * Serves four groups of local HTTP routes: the shop database file, cost-tax undo records, held
 * (suspended) tickets and wholesale requests. A shop GET reads shop.json under _shopWriteLock and
 * overlays copies of the live lists taken under _liveLock. A shop POST unwraps the body, merges it
 * with the file on disk, runs guards that can refuse the write, then writes atomically and
 * notifies listeners. A held-ticket POST keeps only the heldTickets part of the body, removes
 * tickets already deleted locally, carries over local notes, writes the file and pushes the packet
 * to peers or to the master. Ids of deleted tickets are tracked in a separate text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyraLor {

public sealed partial class HttpHost {
/// <summary>
/// GET returns shop.json with live edits layered on top. POST merges the body into the file on
/// disk. Any other method gets 405.
/// </summary>
HttpRes HandleDb(string method, HttpReq req) {
    string dbPath = Path.Combine(_dataDir, "shop.json");
    if (method == "GET") {
      EnsureShopRecovered();
      EnsureShopSplit();
      // A missing file is reported as 200 with ok:false, not as 404, after both the recovery step
      // and the split step have had a chance to run.
      if (!File.Exists(dbPath)) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
      // 本地 shop.json 太大时不直接读入网店启动。
      if (ShopBootBytes() > 500000 && (req == null || IsLoopbackIp(req.RemoteIp))) return Json(200, "{\"ok\":true,\"tooBig\":true}");
      byte[] bytes;
      // Reading the file and attaching modules share one lock. If attaching throws, the plain file
      // bytes read on the line above are served.
      lock (_shopWriteLock) {
        bytes = File.ReadAllBytes(dbPath);
        try { bytes = AttachStoreModulesLocked(bytes); } catch {}
      }
      // 拍快照不持 _shopWriteLock。
      List<string> snapSales, snapVouch, snapProducts, snapCatalog, snapSuppliers, snapStocks;
      // The live lists are copied under _liveLock and the copies are used after the lock is
      // released. Products are reversed relative to their order in _liveProducts.
      lock (_liveLock) {
        snapSales = new List<string>(_liveSales);
        snapVouch = new List<string>(_liveVouchers);
        snapProducts = new List<string>(_liveProducts); snapProducts.Reverse();
        snapCatalog = new List<string>(_liveCatalog);
        snapSuppliers = new List<string>(_liveSuppliers);
        snapStocks = new List<string>(_liveStocks);
      }
      // When every live list is empty, the disk bytes are returned unchanged.
      if (snapSales.Count > 0 || snapVouch.Count > 0 || snapProducts.Count > 0 || snapCatalog.Count > 0 || snapSuppliers.Count > 0 || snapStocks.Count > 0)
        bytes = OverlayLive(bytes, snapSales, snapVouch, snapProducts, snapCatalog, snapSuppliers, snapStocks);
      return new HttpRes(200, "application/json; charset=utf-8", bytes);
    }
    if (method == "POST") {
      // 仅本机的写入可落盘。
      if (req != null && !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
      // A null req passes the host check above, so an in-process caller can write. The GET branch
      // treats null the same way for the tooBig test.
      EnsureShopRecovered();
      EnsureShopSplit();
      byte[] body = req != null ? req.Body : null;
      if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
      // 60 << 20 is 62,914,560 bytes.
      const int shopPostMax = 60 << 20;
      if (body.Length > shopPostMax) return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
      byte[] incoming = ShopTicketSync.UnwrapShopEnvelope(body);
      // 先落 POS 本地表再 KeepProductCore。
      try { RouteIncomingModulesLocked(incoming); } catch {}
      incoming = ShopTicketSync.KeepProductCore(incoming);
      // When the file exists, the body is merged with it and two guards can refuse the write with
      // 409. Any exception in this block returns 500 merge, and nothing is written.
      if (StoreFile.Exists(dbPath)) {
        try {
          byte[] existing = StoreFile.ReadBytes(dbPath);
          if (existing == null) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
          incoming = ShopTicketSync.MergeIncomingWithDisk(incoming, existing);
          // KeepProductCore is applied again, this time to the merged result and not only to the
          // incoming body.
          incoming = ShopTicketSync.KeepProductCore(incoming);
          if (ShopTicketSync.IncomingProductsTooThin(incoming, ShopTicketSync.UnwrapShopEnvelope(existing))) return Json(409, "{\"ok\":false,\"error\":\"keep_products\"}");
          string shopBad = ShopProtectError(incoming, ShopTicketSync.UnwrapShopEnvelope(existing));
          if (shopBad != null) return Json(409, "{\"ok\":false,\"error\":\"" + shopBad + "\"}");
        } catch { return Json(500, "{\"ok\":false,\"error\":\"merge\"}"); }
      } else if (ShopBackupHasWeight()) return Json(200, "{\"ok\":true,\"kept\":true}");
      // This line is reached when the file existed and every guard passed, or when no file existed
      // and ShopBackupHasWeight returned false.
      incoming = ShopBytesWithIndexStock(incoming);
      WriteAtomic(dbPath, incoming);
      // Stats are computed from the UTC write-time ticks of the file just written and from the
      // byte count. Errors here do not fail the request.
      try { DateTime ut = File.GetLastWriteTimeUtc(dbPath); ScanShopStats(incoming, ut.Ticks, incoming.Length); } catch {}
      try { PruneLiveContained(incoming); } catch {}
      // Notification and the refresh of product lites run only after the file is on disk.
      NotifyShopChanged();
      RefreshProdLitesFromLive();
      return Json(200, "{\"ok\":true,\"bytes\":" + incoming.Length + "}");
    }
    return Json(405, "{\"ok\":false}");
  }
// ---- 取回操作记录（cost-tax-undo，仅本机）---------------
HttpRes HandleCostTaxUndo(string method, HttpReq req) {
  // 读和写都只允许本机。
  if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
  // Undo records are kept as one file per record in costtax-undo under _dataDir. The directory is
  // created on every call, and a failure to create it returns 500.
  string dir = Path.Combine(_dataDir, "costtax-undo");
  try { Directory.CreateDirectory(dir); } catch { return Json(500, "{\"ok\":false,\"error\":\"dir\"}"); }
  if (method == "GET") {
    string f = QueryVal(req.Path, "f");
    // 读单条：f 只能是文件名（防攀爬）
    if (!string.IsNullOrEmpty(f)) {
      // The same CtuName test filters the listing below, so only names that listing could show can
      // be read.
      if (!CtuName.IsMatch(f)) return Json(400, "{\"ok\":false,\"error\":\"bad name\"}");
      string fp = Path.Combine(dir, f);
      if (!File.Exists(fp)) return Json(404, "{\"ok\":false,\"error\":\"not found\"}");
      try { return new HttpRes(200, "application/json; charset=utf-8", File.ReadAllBytes(fp)); }
      catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
    }
    // 列出文件名（倒序：最近的一批在前）
    var names = new List<string>();
    try { foreach (string fp in Directory.GetFiles(dir, "*.json")) { string fn = Path.GetFileName(fp); if (CtuName.IsMatch(fn)) names.Add(fn); } } catch { }
    // Names start with a yyyyMMdd-HHmmss-fff stamp, so an ordinal sort followed by a reverse puts
    // later stamps first. For example, "…-120000-001-do.json" comes before "…-115959-999-do.json".
    names.Sort(StringComparer.Ordinal); names.Reverse();
    var sb = new StringBuilder("{\"ok\":true,\"files\":[");
    // The listing is capped at 500 names, taken from the newest end.
    for (int i = 0; i < names.Count && i < 500; i++) { if (i > 0) sb.Append(','); sb.Append(PrinterBridge.JsonQuote(names[i])); }
    sb.Append("]}");
    return Json(200, sb.ToString());
  }
  if (method == "POST") {
    string kind = QueryVal(req.Path, "k");
    if (kind != "do" && kind != "undo") return Json(400, "{\"ok\":false,\"error\":\"bad kind\"}");
    // 取回记录带上单号后缀，对应实际受影响的那张单。
    string refTag = QueryVal(req.Path, "ref") ?? "";
    // An undo record needs a ref that matches CtuRef. A do record ignores any ref it was given.
    if (kind == "undo" && !CtuRef.IsMatch(refTag)) return Json(400, "{\"ok\":false,\"error\":\"bad ref\"}");
    if (kind == "do") refTag = "";
    byte[] body = req.Body ?? new byte[0];
    // The body must be between 1 byte and 32 << 20 = 33,554,432 bytes.
    if (body.Length == 0 || body.Length > 32 << 20) return Json(400, "{\"ok\":false,\"error\":\"size\"}");
    string txt = Encoding.UTF8.GetString(body).Trim().TrimStart('\uFEFF');
    // Only the first and last characters are checked to be braces; the body is not parsed as JSON.
    if (txt.Length < 2 || txt[0] != '{' || txt[txt.Length - 1] != '}') return Json(400, "{\"ok\":false,\"error\":\"not json\"}");
    // Choosing a name and writing the file happen under _ctuLock, so two posts within the same
    // millisecond cannot both pick the same free name.
    lock (_ctuLock) {
      string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
      string fileName = null;
      // The first candidate has no counter, and later candidates add -1, -2 and so on. With kind
      // undo and ref R, the first candidate is "<stamp>-undo-R.json", and if that exists the next
      // is "<stamp>-1-undo-R.json". After 1000 taken names the request fails with 500.
      for (int i = 0; i < 1000; i++) {
        string cand = name + (i > 0 ? "-" + i.ToString(CultureInfo.InvariantCulture) : "") + "-" + kind + (refTag.Length > 0 ? "-" + refTag : "") + ".json";
        if (!File.Exists(Path.Combine(dir, cand))) { fileName = cand; break; }
      }
      if (fileName == null) return Json(500, "{\"ok\":false,\"error\":\"name\"}");
      string fullPath = Path.Combine(dir, fileName);
      string tmp = fullPath + ".tmp";
      // The text is written to a .tmp file and then moved into place. On failure the temp file is
      // deleted and the request returns 500.
      try { File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(txt)); File.Move(tmp, fullPath); }
      catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
      return Json(200, "{\"ok\":true,\"name\":" + PrinterBridge.JsonQuote(fileName) + "}");
    }
  }
  return Json(405, "{\"ok\":false}");
}
// ---- 挂单：本机 held-tickets.json -------------------
  // 读本机挂起单文件，每次读文件，不缓存。
  public string HeldTicketsBootJson() {
    // Every rejection returns "": a missing file, empty text, fewer than 2 characters, no '{' and
    // no leading '[', an object with neither "byUser" nor "tickets", more than 800,000 characters,
    // or any exception. HandleHeldTickets replaces "" with an empty default.
    try {
      string fp = HeldTicketsFile();
      if (!File.Exists(fp)) return "";
      string raw = File.ReadAllText(fp, Encoding.UTF8);
      if (string.IsNullOrEmpty(raw)) return "";
      raw = raw.Trim().TrimStart('\uFEFF');
      if (raw.Length < 2) return "";
      bool arr = raw[0] == '[';
      // This flag only tests for a '{' anywhere in the text, not as the first character.
      bool obj = raw.IndexOf('{') >= 0;
      if (!obj && !arr) return "";
      if (raw.IndexOf("\"byUser\"", StringComparison.Ordinal) < 0 &&
          raw.IndexOf("\"tickets\"", StringComparison.Ordinal) < 0 && !arr) return "";
      if (raw.Length > 800000) return "";
      return raw;
    } catch { return ""; }
  }
  /// <summary>
  /// Returns true only when new bytes were written. It returns false both when the payload is
  /// rejected and when nothing would change, because the existing file is kept or the bytes are
  /// identical.
  /// </summary>
  public bool WriteHeldTicketsRaw(string json) {
    if (string.IsNullOrEmpty(json)) return false;
    string compact = json.Trim().TrimStart('\uFEFF');
    string held = ExtractHeldTicketsJson(compact);
    // When the body wraps a heldTickets key, only that value is kept. Otherwise the whole text is
    // treated as the held-ticket payload.
    if (!string.IsNullOrEmpty(held)) { json = held; compact = held.Trim().TrimStart('\uFEFF'); }
    if (compact.Length < 2) return false;
    // Deleted tickets are dropped and notes carried over before the shape checks below, so those
    // checks see the edited text.
    compact = DropReopenedHeldTickets(compact);
    // 把本机文件里已有的备注搬回来。
    try { compact = PreserveHeldNotes(compact); } catch {}
    json = compact;
    bool array = compact[0] == '[';
    bool objectLike = compact.IndexOf('{') >= 0;
    if (!objectLike && !array) return false;
    if (compact.IndexOf("\"byUser\"", StringComparison.Ordinal) < 0 &&
        compact.IndexOf("\"tickets\"", StringComparison.Ordinal) < 0 && !array) return false;
    bool hostSnap = compact.IndexOf("\"hostSnap\":true", StringComparison.Ordinal) >= 0;
    // On a node that is not a slave, a hostSnap payload counting zero tickets is refused.
    // Otherwise the marker is stripped, whether it sits before, after or without a comma. On a
    // slave the marker is kept, and the check at fromHost later stops it being pushed back.
    if (hostSnap && HubKind() != "slave") {
      int nt = 0;
      try { nt = ShopTicketSync.CountHeldTickets(Encoding.UTF8.GetBytes(compact)); } catch { nt = 0; }
      if (nt <= 0) return false;
      compact = compact.Replace(",\"hostSnap\":true", "").Replace("\"hostSnap\":true,", "").Replace("\"hostSnap\":true", "");
      json = compact;
    }
    try {
      Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
      string fp = HeldTicketsFile();
      byte[] nb = Encoding.UTF8.GetBytes(compact);
      // If the existing store cannot be read for writing, the write is abandoned. Null bytes are
      // taken as no existing file, which skips both comparisons.
      byte[] ob; if (!ReadStoreForWrite(fp, out ob)) return false;
      if (ob != null) {
        if (KeepExistingStore("held-tickets.json", nb, ob)) return false;
        if (SameBytes(ob, nb)) return false;
      }
      WriteAtomic(fp, nb);
      // An array payload is wrapped as {"tickets":[...],"byUser":{}} for the packet only. The file
      // itself keeps the array form.
      string modulePart = array
          ? ("{\"tickets\":" + compact + ",\"byUser\":{}}")
          : compact;
      string packet = "{\"heldTickets\":" + modulePart + "}";
      NotifyLiveIngest(packet);
      // 本机新建/改的单推给主机；主机发下来的整包不回推。
      bool fromHost = compact.IndexOf("\"hostSnap\":true", StringComparison.Ordinal) >= 0;
      // Pushes run on the thread pool with their errors swallowed, so this method returns before
      // any peer or the master has received the packet.
      if (HubKind() != "slave") {
        string push = packet;
        ThreadPool.QueueUserWorkItem(delegate { try { PushIngestToPeers(push, ""); } catch {} });
      } else if (!fromHost) {
        string push = packet;
        ThreadPool.QueueUserWorkItem(delegate { try { PushHeldToMaster(push); } catch {} });
      }
      return true;
    } catch { return false; }
  }
  // 已删掉的挂起单 id（一行一个落盘）
  string HeldGoneFile() { return Path.Combine(_dataDir, "store", "held-gone-ids.txt"); }
  /// <summary>
  /// A missing or unreadable file yields an empty set. Lines are trimmed, and blank lines are
  /// skipped.
  /// </summary>
  HashSet<string> LoadHeldGone() {
    var set = new HashSet<string>(StringComparer.Ordinal);
    try {
      string fp = HeldGoneFile();
      if (!File.Exists(fp)) return set;
      string[] lines = File.ReadAllLines(fp, Encoding.UTF8);
      for (int i = 0; i < lines.Length; i++) {
        string s = lines[i] == null ? "" : lines[i].Trim();
        if (s.Length > 0) set.Add(s);
      }
    } catch {}
    return set;
  }
  /// <summary>
  /// The whole file is rewritten one id per line, and write errors are ignored.
  /// </summary>
  void SaveHeldGone(HashSet<string> set) {
    try {
      Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
      StringBuilder sb = new StringBuilder();
      foreach (string id in set) sb.AppendLine(id);
      File.WriteAllText(HeldGoneFile(), sb.ToString(), Encoding.UTF8);
    } catch {}
  }
  /// <summary>
  /// Only a numeric id immediately followed by a "created_at" key is matched, so a ticket with its
  /// keys in another order is not seen. Duplicate ids are kept once, in first-seen order.
  /// </summary>
  static List<string> HeldTicketIds(string json) {
    var ids = new List<string>();
    if (string.IsNullOrEmpty(json)) return ids;
    MatchCollection mc = Regex.Matches(json, "\"id\"\\s*:\\s*(\\d+)\\s*,\\s*\"created_at\"");
    for (int i = 0; i < mc.Count; i++) {
      string id = mc[i].Groups[1].Value;
      if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
    }
    return ids;
  }
  // 删掉 tickets 数组里 "id":唯一数字 的那一整对象
  static string RemoveHeldTicketObject(string json, string id) {
    // The compact form is tried first, then the form with one space after each colon and comma.
    // Only the first match is removed.
    if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(id)) return json;
    string needle = "\"id\":" + id + ",\"created_at\"";
    int ki = json.IndexOf(needle, StringComparison.Ordinal);
    if (ki < 0) {
      needle = "\"id\": " + id + ", \"created_at\"";
      ki = json.IndexOf(needle, StringComparison.Ordinal);
    }
    if (ki < 0) return json;
    // The nearest '{' before the match is taken as the start of the ticket object.
    int open = json.LastIndexOf('{', ki);
    if (open < 0) return json;
    // The match skips strings, so a brace inside a text value does not shift where the object is
    // taken to end.
    int close = MatchJsonSpan(json, open);
    if (close < 0) return json;
    int start = open, end = close + 1;
    while (start > 0 && (json[start - 1] == ' ' || json[start - 1] == '\n' || json[start - 1] == '\r' || json[start - 1] == '\t')) start--;
    if (start > 0 && json[start - 1] == ',') start--;
    else if (end < json.Length && json[end] == ',') end++;
    return json.Substring(0, start) + json.Substring(end);
  }
  /// <summary>
  /// Ids present on disk but missing from the incoming text are recorded as gone. Incoming ids that
  /// are gone and not on disk are then cut. For example, with disk {1,2} and incoming {1,3}, id 2
  /// is marked gone. A later payload {1,2,3} against disk {1,3} loses ticket 2.
  /// </summary>
  string DropReopenedHeldTickets(string incoming) {
    if (string.IsNullOrEmpty(incoming)) return incoming;
    var gone = LoadHeldGone();
    var disk = new List<string>();
    string fp;
    try {
      fp = HeldTicketsFile();
      if (File.Exists(fp)) disk = HeldTicketIds(File.ReadAllText(fp, Encoding.UTF8));
    } catch {}
    var incIds = HeldTicketIds(incoming);
    var incSet = new HashSet<string>(incIds, StringComparer.Ordinal);
    bool goneDirty = false;
    for (int i = 0; i < disk.Count; i++) {
      if (incSet.Contains(disk[i])) continue;
      if (gone.Add(disk[i])) goneDirty = true;
    }
    for (int g = 0; g < incIds.Count; g++) {
      if (!gone.Contains(incIds[g])) continue;
      bool onDisk = false;
      for (int d = 0; d < disk.Count; d++) { if (disk[d] == incIds[g]) { onDisk = true; break; } }
      // A gone id that is still present in the local file is kept in the incoming text.
      if (onDisk) continue;
      string cut = RemoveHeldTicketObject(incoming, incIds[g]);
      if (cut != incoming) incoming = cut;
    }
    // The gone file is rewritten only when new ids were added to it.
    if (goneDirty) SaveHeldGone(gone);
    return incoming;
  }
  // ---- 挂单备注：只记在本机文件里 ----------
  // 新写入的挂单对象没有自己的 note 时，沿用本机文件里同 id 挂单的备注。
  string PreserveHeldNotes(string incoming) {
    // Notes are read from the current file on disk. A missing file, an unreadable file or a file
    // without notes returns the incoming text unchanged.
    if (string.IsNullOrEmpty(incoming)) return incoming;
    string diskJson = "";
    try {
      string fp = HeldTicketsFile();
      if (!File.Exists(fp)) return incoming;
      diskJson = File.ReadAllText(fp, Encoding.UTF8);
    } catch { return incoming; }
    var notes = HeldNoteMap(diskJson);
    if (notes.Count == 0) return incoming;
    MatchCollection mc = Regex.Matches(incoming, "\"id\"\\s*:\\s*(\\d+)\\s*,\\s*\"created_at\"");
    if (mc.Count == 0) return incoming;
    var at = new List<int>();
    var adds = new List<string>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    for (int i = 0; i < mc.Count; i++) {
      string id = mc[i].Groups[1].Value;
      string note;
      // A ticket is skipped when its id repeats, when the disk has no non-empty note for it, or
      // when it already has a top-level note key, even an empty one.
      if (id.Length == 0 || !seen.Add(id) || !notes.TryGetValue(id, out note) || string.IsNullOrEmpty(note)) continue;
      int open = incoming.LastIndexOf('{', mc[i].Index);
      if (open < 0) continue;
      int end = MatchObjectEnd(incoming, open);
      if (end < 0 || HeldHasOwnNote(incoming, open, end)) continue;
      at.Add(end);
      // end is the index of the object's closing '}', so the note is inserted as the object's last
      // key.
      adds.Add(",\"note\":" + JsonQuote(note));
    }
    if (at.Count == 0) return incoming;
    var sb = new StringBuilder(incoming);
    // Insertions run from the last position to the first, so earlier offsets stay valid. For
    // example, with ends 40 and 90, inserting at 90 first leaves 40 unchanged.
    for (int n = at.Count - 1; n >= 0; n--) sb.Insert(at[n], adds[n]);
    return sb.ToString();
  }
  // id → 顶层 note（去空白，超长截断）
  static Dictionary<string, string> HeldNoteMap(string json) {
    // The first object with a given id wins. Notes are trimmed, notes left empty are dropped, and
    // notes longer than ProdCodeMaxLen characters are cut to that length.
    var map = new Dictionary<string, string>(StringComparer.Ordinal);
    if (string.IsNullOrEmpty(json)) return map;
    MatchCollection mc = Regex.Matches(json, "\"id\"\\s*:\\s*(\\d+)\\s*,\\s*\"created_at\"");
    for (int i = 0; i < mc.Count; i++) {
      string id = mc[i].Groups[1].Value;
      if (id.Length == 0 || map.ContainsKey(id)) continue;
      int open = json.LastIndexOf('{', mc[i].Index);
      if (open < 0) continue;
      int end = MatchObjectEnd(json, open);
      if (end < 0) continue;
      string note = HeldOwnNote(json, open, end);
      if (string.IsNullOrEmpty(note)) continue;
      note = note.Trim();
      if (note.Length == 0) continue;
      if (note.Length > ProdCodeMaxLen) note = note.Substring(0, ProdCodeMaxLen);
      map[id] = note;
    }
    return map;
  }
  // json[open] == '{'，返回配对的 '}' 下标；到头没配上返回 -1。
  // 字符串里的括号不算，"\"" 转义不截字符串。
  static int MatchObjectEnd(string json, int open) {
    // Only braces are counted; square brackets are ignored here. A stray '}' that pushes the depth
    // below zero returns -1.
    if (json == null || open < 0 || open >= json.Length || json[open] != '{') return -1;
    int depth = 0;
    bool inStr = false;
    for (int i = open; i < json.Length; i++) {
      char ch = json[i];
      if (inStr) {
        if (ch == '\\' && i + 1 < json.Length) { i++; continue; }
        if (ch == '"') inStr = false;
        continue;
      }
      if (ch == '"') inStr = true;
      else if (ch == '{') depth++;
      else if (ch == '}') { depth--; if (depth == 0) return i; if (depth < 0) return -1; }
    }
    return -1;
  }
  // 只看本对象**顶层**的 "note" 键：items[] 里每一行可能也有同名字段。
  static bool HeldHasOwnNote(string json, int open, int end) { return HeldOwnNote(json, open, end) != null; }
  // 顶层 "note" 的字符串值；没有 note 键返回 null；note:"" 返回 ""（有键但空）
  static string HeldOwnNote(string json, int open, int end) {
    // The depth counts both braces and brackets, starting at 0, so the object's own '{' gives
    // depth 1. Only a "note" key at depth 1 is returned. For {"id":1,"items":[{"note":"x"}]} the
    // result is null. For {"id":1,"note":5} the result is "", because a value that is not a string
    // still counts as a present key.
    if (json == null || open < 0 || end < open || end >= json.Length) return null;
    int depth = 0;
    for (int i = open; i <= end; i++) {
      char ch = json[i];
      if (ch == '"') {
        int q = i + 1;
        while (q <= end) {
          if (json[q] == '\\') { q += 2; continue; }
          if (json[q] == '"') break;
          q++;
        }
        // An unterminated string inside the span returns null.
        if (q > end || json[q] != '"') return null;
        string key = json.Substring(i + 1, q - i - 1);
        int p = q + 1;
        while (p <= end && (json[p] == ' ' || json[p] == '\t' || json[p] == '\n' || json[p] == '\r')) p++;
        // Strings are stepped over whole, and a string counts as a key only when a ':' follows it,
        // so a value that reads "note" is not mistaken for the key.
        if (depth == 1 && p <= end && json[p] == ':' && key == "note") {
          p++;
          while (p <= end && (json[p] == ' ' || json[p] == '\t' || json[p] == '\n' || json[p] == '\r')) p++;
          if (p <= end && json[p] == '"') return ReadJsonString(json, p, end) ?? "";
          return "";
        }
        i = q;
      } else if (ch == '{' || ch == '[') {
        depth++;
      } else if (ch == '}' || ch == ']') {
        depth--;
      }
    }
    return null;
  }
  // json[quote] == '"'，读到配对的字串值（含 \\ \" \n \r \t 转义）；末尾不是 " 返回 null。
  static string ReadJsonString(string json, int quote, int end) {
    // The escapes \n, \r and \t are translated. Any other escaped character is appended as itself,
    // so \" gives " and \\ gives \.
    if (json == null || quote < 0 || quote >= json.Length || json[quote] != '"') return null;
    var sb = new StringBuilder();
    for (int i = quote + 1; i <= end && i < json.Length; i++) {
      char ch = json[i];
      if (ch == '\\' && i + 1 < json.Length && i + 1 <= end) {
        char n = json[++i];
        if (n == 'n') sb.Append('\n');
        else if (n == 'r') sb.Append('\r');
        else if (n == 't') sb.Append('\t');
        else sb.Append(n);
      } else if (ch == '"') {
        return sb.ToString();
      } else {
        sb.Append(ch);
      }
    }
    return null;
  }
  // 收单正文里只取挂单部分（heldTickets）
  static string ExtractHeldTicketsJson(string raw) {
    // Occurrences of the heldTickets name that are not followed by ':' are skipped, and the search
    // continues after them. The first occurrence followed by ':' decides: its value is returned
    // only if it is an object or array span, and anything else returns "".
    if (string.IsNullOrEmpty(raw)) return "";
    for (int kpos = 0; kpos < raw.Length; kpos += "\"heldTickets\"".Length) {
      kpos = raw.IndexOf("\"heldTickets\"", kpos, StringComparison.Ordinal);
      if (kpos < 0) return "";
      int i = kpos + "\"heldTickets\"".Length;
      while (i < raw.Length && (raw[i] == ' ' || raw[i] == '\t' || raw[i] == '\n' || raw[i] == '\r')) i++;
      if (i >= raw.Length || raw[i] != ':') continue;
      i++;
      while (i < raw.Length && (raw[i] == ' ' || raw[i] == '\t' || raw[i] == '\n' || raw[i] == '\r')) i++;
      if (i >= raw.Length) return "";
      if (raw[i] != '{' && raw[i] != '[') return "";
      int close = MatchJsonSpan(raw, i);
      if (close < i) return "";
      return raw.Substring(i, close - i + 1);
    }
    return "";
  }
  /// <summary>
  /// Unlike MatchObjectEnd, this counts braces and brackets together, so it can close an array
  /// value as well as an object.
  /// </summary>
  static int MatchJsonSpan(string s, int open) {
    if (s == null || open < 0 || open >= s.Length) return -1;
    int depth = 0; bool inStr = false;
    for (int i = open; i < s.Length; i++) {
      char ch = s[i];
      if (inStr) {
        if (ch == '\\' && i + 1 < s.Length) { i++; continue; }
        if (ch == '"') inStr = false;
        continue;
      }
      if (ch == '"') inStr = true;
      else if (ch == '{' || ch == '[') depth++;
      else if (ch == '}' || ch == ']') { depth--; if (depth == 0) return i; if (depth < 0) return -1; }
    }
    return -1;
  }
/// <summary>
/// GET always answers 200, using {"tickets":[],"byUser":{}} when the file is absent or rejected.
/// POST bodies are limited to 8 &lt;&lt; 20 = 8,388,608 bytes.
/// </summary>
HttpRes HandleHeldTickets(string method, HttpReq req) {
    if (method == "GET") {
      string boot0 = HeldTicketsBootJson();
      if (string.IsNullOrEmpty(boot0)) boot0 = "{\"tickets\":[],\"byUser\":{}}";
      return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(boot0));
    }
    if (method == "POST") {
      byte[] b = req != null ? req.Body : null; if (b == null) b = new byte[0];
      if (b.Length > (8 << 20)) return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
      string one = BodyText(b);
      string o = one == null ? "" : one.Trim().TrimStart('\uFEFF');
      // Despite its name, this flag is true for any body that mentions "tickets" or "byUser", or
      // that starts with '['.
      bool array = o.Length > 0 && (o.IndexOf("\"tickets\"", StringComparison.Ordinal) >= 0 || o.IndexOf("\"byUser\"", StringComparison.Ordinal) >= 0 || o[0] == '[');
      if (!array) {   // 空或非挂单 JSON：已有文件则保留不动
        if (File.Exists(HeldTicketsFile())) return Json(200, "{\"ok\":true,\"kept\":true}");
        return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
      }
      bool okHeld = WriteHeldTicketsRaw(one);
      // A false result with a file already present is reported as kept. This covers both an
      // unchanged payload and a refused one.
      if (!okHeld && File.Exists(HeldTicketsFile())) return Json(200, "{\"ok\":true,\"kept\":true}");
      if (!okHeld) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
      return Json(200, "{\"ok\":true}");
    }
    return Json(405, "{\"ok\":false}");
  }
  // ---- 批发 ----------
  string WhInfoJsonPart() {
    // Returns a fragment with a leading comma for splicing into a JSON object. It is empty for
    // retail, for an unset industry or on error.
    try {
      string industry = HostLicense.Industry(_dataDir);
      if (string.IsNullOrEmpty(industry) || industry == "retail") return "";
      return ",\"industry\":" + JsonQuote(industry);
    } catch { return ""; }
  }
  /// <summary>
  /// Any exception from the license check counts as not wholesale.
  /// </summary>
  bool WhOn() {
    try { return HostLicense.IsWholesale(_dataDir); } catch { return false; }
  }
  HttpRes HandleWh(string path, string method, HttpReq req) {
    // Access is checked before the wholesale flag. Quote requests are answered before WhDebtWarm
    // runs, so only the other routes trigger it.
    if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
    if (!WhOn()) return Json(404, "{\"ok\":false,\"error\":\"not_wholesale\"}");
    if (path == "/api/wh-quotes") {
      if (method == "GET") return WhQuotesGet(req);
      if (method == "POST") return WhQuotesPost(req);
      return Json(405, "{\"ok\":false}");
    }
    WhDebtWarm();
    if (path == "/api/wh-debt") return HandleWhDebt(method, req);
    if (path == "/api/wh-share") {
      // op=alclaim is dispatched before the method is examined.
      if (QueryVal(req != null ? req.Path : "", "op") == "alclaim") return WhAlClaim(method, req);
      if (method == "GET") return WhShareGet(req);
      if (method == "POST") return WhSharePost(req);
      return Json(405, "{\"ok\":false}");
    }
    return Json(404, "{\"ok\":false}");
  }
  string WhQuotesFile() { return Path.Combine(StoreDir(), "wh-quotes.json"); }
  // 读报价单文件；读不到或内容有 uid 却解析不出条目时 bad=true、返回 null
  List<string> WhQuotesLoad(out long rev, out bool bad) {
    // A missing or empty file gives an empty list with rev 0. A read failure, or text containing
    // "uid" with no parsable items, gives null with bad set, which keeps a damaged file apart from
    // an empty one.
    rev = 0L;
    bad = false;
    var items = new List<string>();
    byte[] raw;
    if (!ReadStoreForWrite(WhQuotesFile(), out raw)) { bad = true; return null; }
    if (raw == null || raw.Length == 0) return items;
    string txt = Encoding.UTF8.GetString(raw);
    // If TryParse fails, rev is left at 0.
    long.TryParse(ShopTicketSync.JsonBare(txt, "rev"), NumberStyles.Integer, CultureInfo.InvariantCulture, out rev);
    items = ShopTicketSync.ObjectsInArray(raw, "items");
    if (items.Count == 0 && txt.IndexOf("\"uid\"", StringComparison.Ordinal) >= 0) { bad = true; return null; }
    return items;
  }
  static string WhQuoteUid(string q) { return (ShopTicketSync.JsonStr(q, "uid") ?? "").Trim(); }
  /// <summary>
  /// A missing or non-numeric updMs yields 0.
  /// </summary>
  static long WhQuoteUpd(string q) {
    long upd;
    long.TryParse(ShopTicketSync.JsonBare(q, "updMs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out upd);
    return upd;
  }
  /// <summary>
  /// Status is compared case-insensitively: converted ranks 2, void ranks 1, and any other value
  /// ranks 0.
  /// </summary>
  static int WhQuoteStatusRank(string q) {
    string status = (ShopTicketSync.JsonStr(q, "status") ?? "").Trim().ToLowerInvariant();
    if (status == "converted") return 2;
    if (status == "void") return 1;
    return 0;
  }
}
}

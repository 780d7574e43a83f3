/*
 * Serves two chain features between a head-office ("hq") host and its branches: stock lookup by
 * barcode and duplicate detection for branch-entered goods receipts. On hq, stock rows come
 * straight from local data. On a branch they come from a timed cache that is filled by sending
 * "stkq" requests to hq and storing the "stka" replies. Receipt records live in _csInb, are saved
 * to chain-inb.json and are linked by three fingerprints. Branches forward records marked Pending
 * to hq, and hq broadcasts any changes back. All shared state is guarded by _csLock; methods
 * ending in Locked assume the caller holds it and must load the list before touching it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds the stock reply for up to 60 comma-separated codes, each 1 to 64 characters after
        /// trimming; longer, empty or surplus codes are dropped. With no role or no usable code,
        /// "items" is empty and no request is sent to hq.
        /// </summary>
        private string CsStkJson(string bcsRaw)
        {
            string role = CsRole();
            var uniq = new List<string>();
            foreach (var c in (bcsRaw ?? "").Split(','))
            {
                var s = c.Trim();
                if (s.Length > 0 && s.Length <= 64 && uniq.Count < 60) uniq.Add(s);
            }
            var sb = new StringBuilder("{\"ok\":true,\"role\":" + JsonQuote(role) + ",\"me\":" + JsonQuote(role.Length > 0 ? ChainMyShop() : ""));
            if (role.Length == 0 || uniq.Count == 0) { sb.Append(",\"items\":{}}"); return sb.ToString(); }
            // A failure while loading sales is swallowed, so the rows are built from whatever
            // sales data is present.
            if (role == "hq" && _csSales == null) { try { CsStkLoadSales(); } catch { } }
            sb.Append(",\"items\":{");
            var ask = new List<string>(); bool pending = false;
            long now = ChainNowMs();
            for (int i = 0; i < uniq.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonQuote(uniq[i])).Append(':');
                if (role == "hq")
                    sb.Append(CsStkRowsHq(uniq[i]));             // 本地直查
                else
                {
                    bool has; KeyValuePair<long, string> kv; bool stale;
                    bool hit = false;
                    // A cached row is stale after 60 s, or when it has never been cached. A stale
                    // code is re-requested at most once every 15 s, so repeated polls within that
                    // window do not flood hq. For example, a row cached 70 s ago and asked for 10
                    // s ago is reported as pending but not asked again.
                    lock (_csLock) { has = _csStkCache.TryGetValue(uniq[i], out kv); stale = !has || now - kv.Key > 60000; if (stale) { long a; if (!_csStkAsked.TryGetValue(uniq[i], out a) || now - a > 15000) { ask.Add(uniq[i]); _csStkAsked[uniq[i]] = now; } } if (stale) pending = true; }
                    hit = has;
                    // A stale row is still returned, and an uncached one gives "[]". The caller
                    // learns from "pending" that fresher data may come.
                    sb.Append(hit ? kv.Value : "[]");
                }
            }
            sb.Append('}');
            if (role == "branch")
            {
                // Reads each code from the branch's own product master. It gives null for unknown
                // or gone products, so the page can tell zero stock apart from no product.
                sb.Append(",\"mine\":{");    // 本店自產品主檔查，不經總部
                for (int i = 0; i < uniq.Count; i++)
                {
                    double stk = 0; bool has = false;
                    lock (_prodIdxLock) { var p = FindProdLiteLocked(uniq[i], ""); if (p != null && !p.Gone) { stk = p.StockShop; has = true; } }
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuote(uniq[i])).Append(':').Append(has ? CsNum(stk) : "null");
                }
                sb.Append('}');
                sb.Append(",\"pending\":").Append(pending ? "true" : "false");
                // The request is queued on the thread pool so the HTTP reply does not wait on the
                // hq connection. A send failure is dropped, and the code becomes eligible again 15
                // s after it was asked.
                if (ask.Count > 0)
                {
                    var f = new StringBuilder(",\"bcs\":[");
                    for (int i = 0; i < ask.Count; i++) { if (i > 0) f.Append(','); f.Append(JsonQuote(ask[i])); }
                    f.Append(']');
                    string fields = f.ToString();
                    ThreadPool.QueueUserWorkItem(_ => { try { CsSendToHq("stkq", fields); } catch { } });
                }
            }
            sb.Append('}');
            return sb.ToString();
        }
        private void CsOnStkQuery(string shop, Dictionary<string, object> a)
        {
            // Queries whose timestamp is over 3 minutes old are ignored without a reply.
            if (ChainNowMs() - (long)WsNum(a, "ts") > 180000) return;
            if (_csSales == null) { try { CsStkLoadSales(); } catch { } }
            var rows = new StringBuilder(",\"rows\":{"); int n = 0;
            foreach (object o in WsArr(WsGet(a, "bcs"))) {
                string c = WsS(o).Trim();
                if (c.Length == 0 || c.Length > 64) continue;
                // The break after the 60th accepted code caps the reply size. Codes that are empty
                // or over 64 characters do not count toward the cap.
                if (n++ > 0) rows.Append(','); rows.Append(JsonQuote(c)).Append(':').Append(CsStkRowsHq(c)); if (n >= 60) break;
            }
            rows.Append('}');
            var msgs = new List<string[]>();
            msgs.Add(new[] { shop, "stka", rows.ToString() });
            // The reply goes only to the asking shop as a "stka" message, which is consumed by
            // CsOnStkAnswer on that branch.
            ThreadPool.QueueUserWorkItem(_ => { try { CsPushMsgs(msgs); } catch { } });
        }
        private void CsOnStkAnswer(Dictionary<string, object> p)
        {
            var rows = WsGet(p, "rows") as Dictionary<string, object>; if (rows == null) return;
            long now = ChainNowMs();
            lock (_csLock)
            {
                // Each row is re-serialised to JSON text and stamped with the arrival time.
                // CsStkJson then treats it as fresh for 60 s.
                foreach (var kv in rows) { var b = new StringBuilder(); WsWrite(b, kv.Value); _csStkCache[kv.Key] = new KeyValuePair<long, string>(now, b.ToString()); }
                // Pruning runs only above 5000 entries and removes only rows older than 10
                // minutes, so the cache can stay above 5000 while its rows are recent.
                if (_csStkCache.Count > 5000) {
                    var drop = new List<string>();
                    foreach (var kv in _csStkCache) if (now - kv.Value.Key > 600000) drop.Add(kv.Key);
                    foreach (var k in drop) _csStkCache.Remove(k);
                }
            }
        }
        // ---- 估驗簽收：分店填一筆進貨；總部比對「分店填的」跟「實際回來的」差多少 ----
        private string CsInbFile() { return Path.Combine(StoreDir(), "chain-inb.json"); }
        private void CsInbEnsureLoadedLocked()
        {
            // The flag is set only after the file has been read: a file that is there but cannot
            // be read now is read again on a later call, and CsInbSave leaves it alone meanwhile.
            // Callers must hold _csLock.
            if (_csInbLoaded) return;
            string f = CsInbFile(), text = null;
            try { if (File.Exists(f)) text = File.ReadAllText(f, Encoding.UTF8); } catch { return; }
            _csInbLoaded = true;
            Dictionary<string, object> doc = null;
            // A file that was read but does not parse still counts as loaded. The next save then
            // replaces it with the in-memory list.
            try { if (text != null) doc = MiniJson.Parse(text) as Dictionary<string, object>; } catch { }
            // Only records from the last 366 days are loaded; older ones fall away on the next
            // save. Records taken in before the read keep their place after the file's own.
            var min = ChainNowMs() - 366L * 24 * 3600 * 1000;
            // Ids already in memory are skipped, so a record taken in before the file was read is
            // not duplicated by the file's copy.
            var had = new HashSet<string>(StringComparer.Ordinal); foreach (var x in _csInb) had.Add(x.Id);
            var old = new List<CsInb>();
            foreach (var o in WsArr(WsGet(doc, "list"))) { var e = CsInbFrom(o as Dictionary<string, object>); if (e != null && e.At >= min && !had.Contains(e.Id)) old.Add(e); }
            _csInb.InsertRange(0, old);
        }
        /// <summary>
        /// Rebuilds a record from its short JSON keys. It returns null when the id is empty or when
        /// all three fingerprints are empty, because such a record could never match anything.
        /// </summary>
        private static CsInb CsInbFrom(Dictionary<string, object> o)
        {
            if (o == null) return null;
            var e = new CsInb { Id = WsStr(o, "id"), F = WsStr(o, "f"), N = WsStr(o, "n"), C = WsStr(o, "c"), Shop = WsStr(o, "shop"), ShopName = WsStr(o, "sn"), For = WsStr(o, "for"), Rec = WsStr(o, "rec"), By = WsStr(o, "by"), Sus = WsStr(o, "sus"), At = (long)WsNum(o, "at"), Q = WsNum(o, "q"), Over = WsBool(o, "over"), Pending = WsBool(o, "pend"), Done = WsBool(o, "done"), Undone = WsBool(o, "und"), UndoAsked = WsBool(o, "undAsk"), UndoErr = WsStr(o, "undErr") };
            if (e.Id.Length == 0 || (e.F.Length == 0 && e.N.Length == 0 && e.C.Length == 0)) return null;
            return e;
        }
        /// <summary>
        /// Optional fields are written only when set. "pend" is written only for the local file, so
        /// a record sent to another shop never arrives marked Pending.
        /// </summary>
        private static void CsInbJson(StringBuilder sb, CsInb e, bool local)
        {
            sb.Append("{\"id\":").Append(JsonQuote(e.Id)).Append(",\"f\":").Append(JsonQuote(e.F)).Append(",\"n\":").Append(JsonQuote(e.N)).Append(",\"c\":").Append(JsonQuote(e.C)).Append(",\"shop\":").Append(JsonQuote(e.Shop)).Append(",\"sn\":").Append(JsonQuote(e.ShopName)).Append(",\"for\":").Append(JsonQuote(e.For)).Append(",\"rec\":").Append(JsonQuote(e.Rec)).Append(",\"by\":").Append(JsonQuote(e.By)).Append(",\"at\":").Append(e.At.ToString(CultureInfo.InvariantCulture)).Append(",\"q\":").Append(CsNum(e.Q));
            if (e.Sus.Length > 0) sb.Append(",\"sus\":").Append(JsonQuote(e.Sus));
            if (e.Over) sb.Append(",\"over\":true");
            if (e.Done) sb.Append(",\"done\":true");
            if (e.Undone) sb.Append(",\"und\":true");
            if (e.UndoAsked) sb.Append(",\"undAsk\":true");
            if (e.UndoErr.Length > 0) sb.Append(",\"undErr\":").Append(JsonQuote(e.UndoErr));
            if (local && e.Pending) sb.Append(",\"pend\":true");
            sb.Append('}');
        }
        private void CsInbSave()
        {
            string json;
            lock (_csLock)
            {
                if (!_csInbDirty || !_csInbLoaded) return;
                // The dirty flag is cleared before the write. If the write then fails, it is not
                // retried until some later change sets the flag again.
                _csInbDirty = false;
                var sb = new StringBuilder(_csInb.Count * 220 + 32); sb.Append("{\"v\":1,\"list\":[");
                for (int i = 0; i < _csInb.Count; i++) { if (i > 0) sb.Append(','); CsInbJson(sb, _csInb[i], true); }
                sb.Append("]}"); json = sb.ToString();
            }
            // The write happens outside _csLock so disk I/O does not block other users of the
            // lock.
            try { WriteAtomic(CsInbFile(), Encoding.UTF8.GetBytes(json)); } catch { }
        }
        /// <summary>
        /// Returns the first 12 bytes of the SHA-256 of the UTF-8 text as 24 lowercase hex
        /// characters.
        /// </summary>
        private static string CsSha(string s)
        {
            using (var h = SHA256.Create())
            {
                var b = h.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder();
                var i = 0;
                while (i < 12) { sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture)); i++; }
                return sb.ToString();
            }
        }
        // 明細正規化後的三組鑑別：明細／發票號(+業者+日期)／檔案
        private static void CsInbFp(Dictionary<string, object> body, out string f, out string n, out string c, out double q)
        {
            // Each line is [code, amount, optional tax]. Lines with an empty code or a
            // non-positive amount are skipped. q sums the kept amounts, so lines of 2 and 1 give q
            // = 3.
            var parts = new List<string>();
            q = 0;
            foreach (var o in WsArr(WsGet(body, "lines")))
            {
                var row = o as List<object>;
                if (row == null || row.Count < 2) continue;
                var code = WsS(row[0]).Trim();
                var amt = CsD(row[1]);
                var tx = row.Count > 2 ? CsD(row[2]) : 0;
                if (code.Length == 0 || amt <= 0) continue;
                q += amt;
                parts.Add(code + "|" + CsNum(amt) + "|" + Math.Round(tx, 2).ToString("0.00", CultureInfo.InvariantCulture));
            }
            // Sorting makes the content fingerprint independent of line order. Tax is rounded to
            // two decimals, so 0.456 becomes "0.46".
            parts.Sort(StringComparer.Ordinal);
            // The content fingerprint exists only for two or more kept lines, since a single line
            // is too likely to recur in an unrelated receipt.
            c = parts.Count >= 2 ? "c" + CsSha(string.Join("\n", parts.ToArray())) : "";
            var inv = WsStr(body, "inv").Trim().ToUpperInvariant();
            var sup = WsStr(body, "sup").Trim().ToUpperInvariant();
            var date = WsStr(body, "date").Trim();
            // 沒送發票號：改從估驗單正文抽
            if (inv.Length < 3) CsInbDocNo(WsStr(body, "src"), out inv, out date);
            // The invoice fingerprint hashes supplier, invoice number and date together. When the
            // number came from the document text, the date also comes from there, even if it is
            // empty.
            n = inv.Length >= 3 ? "n" + CsSha(sup + "|" + inv + "|" + date) : "";
            var nm = WsStr(body, "src");
            // Source text of 40 or more characters is hashed. Otherwise a supplied file hash of at
            // least 16 characters is used, cut to its first 24, and anything else gives no file
            // fingerprint.
            f = nm.Length >= 40 ? "f" + CsSha(nm) : WsStr(body, "fsha").Length >= 16 ? "f" + WsStr(body, "fsha").Substring(0, Math.Min(24, WsStr(body, "fsha").Length)) : "";
        }
        // 正文抽發票號/日期
        private static void CsInbDocNo(string src, out string inv, out string date)
        {
            // Only the first 4000 characters are searched. The first regex match whose captured
            // text is at least 3 characters long and holds a digit wins.
            inv = ""; date = "";
            if (string.IsNullOrEmpty(src)) return;
            var doc = src.Length > 4000 ? src.Substring(0, 4000) : src;
            foreach (Match m in CsDocNoRx.Matches(doc))
            {
                var v = m.Groups[1].Value.Trim().ToUpperInvariant();
                var digit = false; foreach (var ch in v) if (ch >= '0' && ch <= '9') { digit = true; break; }
                if (!digit || v.Length < 3) continue;
                inv = v; break;
            }
            var g = CsDocDateRx.Match(doc);
            if (!g.Success) return;
            // Groups are read as day, month, year, and a two-digit year gets 2000 added. For
            // example, 5, 3 and 24 give "2024-03-05". Day and month are range-checked only, so 31
            // February passes.
            int d = int.Parse(g.Groups[1].Value), mo = int.Parse(g.Groups[2].Value), y = int.Parse(g.Groups[3].Value);
            if (y < 100) y += 2000;
            if (d >= 1 && d <= 31 && mo >= 1 && mo <= 12)
                date = y.ToString("0000") + "-" + mo.ToString("00") + "-" + d.ToString("00");
        }
        /// <summary>
        /// Scans newest first and returns the latest record sharing any non-empty fingerprint.
        /// Records already marked done, and the record being compared, are skipped.
        /// </summary>
        private CsInb CsInbHitLocked(string f, string n, string c, string exceptId)
        {
            CsInbEnsureLoadedLocked();
            for (int i = _csInb.Count - 1; i >= 0; i--) { var e = _csInb[i]; if (e.Id == exceptId || e.Done) continue; if ((f.Length > 0 && e.F == f) || (n.Length > 0 && e.N == n) || (c.Length > 0 && e.C == c)) return e; }
            return null;
        }
        private static string CsFpJson(string f, string n, string c) { return "{\"f\":" + JsonQuote(f) + ",\"n\":" + JsonQuote(n) + ",\"c\":" + JsonQuote(c) + "}"; }
        /// <summary>
        /// Without a role it only reports the fingerprints. Otherwise an owner override recorded
        /// for any fingerprint within the last 30 minutes skips the duplicate search.
        /// </summary>
        private HttpRes CsInbCheck(Dictionary<string, object> body)
        {
            string f, n, c; double q; CsInbFp(body, out f, out n, out c, out q);
            string role = CsRole();
            var sb = new StringBuilder("{\"ok\":true,\"role\":" + JsonQuote(role) + ",\"fp\":" + CsFpJson(f, n, c));
            if (role.Length > 0) { lock (_csLock) {
                long now = ChainNowMs(); long at;
                bool over = (c.Length > 0 && _csInbAllow.TryGetValue(c, out at) && now - at < 1800000) || (n.Length > 0 && _csInbAllow.TryGetValue(n, out at) && now - at < 1800000) || (f.Length > 0 && _csInbAllow.TryGetValue(f, out at) && now - at < 1800000);
                CsInb hit = over ? null : CsInbHitLocked(f, n, c, "");
                // The reply is rebuilt as an error. "match" names the first fingerprint kind that
                // agrees, checked in the order file, invoice, content.
                if (hit != null) { sb.Length = 0; sb.Append("{\"ok\":false,\"error\":\"dup\",\"role\":" + JsonQuote(role) + ",\"fp\":" + CsFpJson(f, n, c) + ",\"hit\":"); CsInbJson(sb, hit, false); sb.Append(",\"match\":" + JsonQuote(hit.F == f && f.Length > 0 ? "file" : (hit.N == n && n.Length > 0 ? "inv" : "content"))); }
            } }
            sb.Append('}'); return Json(200, sb.ToString());
        }
        /// <summary>
        /// Needs the owner password and returns 403 without it. It stamps every non-empty
        /// fingerprint as allowed, which CsInbCheck and CsInbRecord then read. A failure writing
        /// the audit log does not undo the allowance.
        /// </summary>
        private HttpRes CsInbOverride(Dictionary<string, object> body)
        {
            if (!ChainOwnerPasswordOk(WsStr(body, "password"))) return Json(403, "{\"ok\":false,\"error\":\"bad_password\"}");
            string f, n, c; double q; CsInbFp(body, out f, out n, out c, out q);
            lock (_csLock) { var now = ChainNowMs(); if (f.Length > 0) _csInbAllow[f] = now; if (n.Length > 0) _csInbAllow[n] = now; if (c.Length > 0) _csInbAllow[c] = now; }
            try { File.AppendAllText(Path.Combine(StoreDir(), "chain-inb-override.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + CsFpJson(f, n, c) + "\t" + WsStr(body, "byName") + "\r\n", Encoding.UTF8); } catch { }
            return Json(200, "{\"ok\":true,\"fp\":" + CsFpJson(f, n, c) + "}");
        }
        private HttpRes CsInbRecord(Dictionary<string, object> body)
        {
            var role = CsRole();
            if (role.Length == 0) return Json(200, "{\"ok\":true,\"skip\":true}");
            string f, n, c; double q; CsInbFp(body, out f, out n, out c, out q);
            // With no role, or when no fingerprint could be formed, nothing is recorded and the
            // caller still gets ok.
            if (f.Length == 0 && n.Length == 0 && c.Length == 0) return Json(200, "{\"ok\":true,\"skip\":true}");
            var e = new CsInb { F = f, N = n, C = c, Q = q };
            e.Shop = ChainMyShop() ?? ""; try { e.ShopName = ReadOfficeShopName(); } catch { }
            e.For = CsClip(WsStr(body, "for"), ProdCodeMaxLen); e.Rec = CsClip(WsStr(body, "rec"), 60); e.By = CsClip(WsStr(body, "byName"), 40);
            // The id is the shop code plus the current milliseconds. Other ends of the chain use
            // it to find the same record again.
            e.At = ChainNowMs(); e.Id = e.Shop + "-" + e.At.ToString(CultureInfo.InvariantCulture);
            // Here any stored allowance counts, whatever its age, unlike the 30-minute window in
            // CsInbCheck. All three allowances are then removed, so one override covers exactly
            // one record. Only a branch marks the record Pending for CsInbTick to forward.
            lock (_csLock) { long at; e.Over = (c.Length > 0 && _csInbAllow.TryGetValue(c, out at)) || (n.Length > 0 && _csInbAllow.TryGetValue(n, out at)) || (f.Length > 0 && _csInbAllow.TryGetValue(f, out at)); _csInbAllow.Remove(c); _csInbAllow.Remove(n); _csInbAllow.Remove(f); CsInbEnsureLoadedLocked(); e.Pending = role == "branch"; _csInb.Add(e); _csInbDirty = true; }
            // On hq the record is already in _csInb, so CsInbHqTake finds it by id and runs the
            // duplicate search on it.
            if (role == "hq") CsInbHqTake(e);     // 總部本機填的：直接比對並記下
            CsInbSave();
            _csWake.Set();
            return Json(200, "{\"ok\":true,\"id\":" + JsonQuote(e.Id) + "}");
        }
        // 總部收到一筆清單（分店填的或本機填的）→ 找同一份已填過的 → 兩端連動
        private void CsInbHqTake(CsInb e)
        {
            // Merges a record into hq's list by id, or adds it when new. Flags such as Done only
            // ever turn on.
            var changed = new List<CsInb>();
            lock (_csLock)
            {
                CsInbEnsureLoadedLocked();
                CsInb mine = null;
                foreach (var x in _csInb) if (x.Id == e.Id) mine = x;
                if (mine == null) { mine = e; _csInb.Add(e); }
                else { mine.Rec = e.Rec; mine.Q = e.Q; mine.For = e.For; mine.Over = e.Over; if (e.Done) mine.Done = true; if (e.Undone && !mine.Undone) { mine.Undone = true; mine.Done = true; mine.UndoErr = ""; foreach (var x in _csInb) if (x.Id == mine.Sus) { x.Done = true; changed.Add(x); } } else if (e.UndoErr.Length > 0) mine.UndoErr = e.UndoErr; }
                mine.Pending = false;
                // The duplicate search runs once per record and is skipped for overridden records.
                // The link is two-way, but an earlier record keeps its first partner.
                if (!mine.Over && mine.Sus.Length == 0) {
                    CsInb prev = CsInbHitLocked(mine.F, mine.N, mine.C, mine.Id);
                    if (prev != null) { mine.Sus = prev.Id; if (prev.Sus.Length == 0) prev.Sus = mine.Id; changed.Add(prev); }
                }
                changed.Add(mine); _csInbDirty = true;
            }
            // Broadcasting happens after the lock is released, to every member shop.
            CsInbBroadcast(changed, null);
        }
        private void CsInbBroadcast(List<CsInb> list, string onlyShop)
        {
            if (list.Count == 0) return;
            var msgs = new List<string[]>();
            foreach (var mb in CsMemberList())
            {
                if (onlyShop != null && mb[0] != onlyShop) continue;
                // 分批送，每包最多 500 筆
                for (int i = 0; i < list.Count; i += 500)
                {
                    // Each member gets the records in "inb" messages of up to 500. For example,
                    // 1200 records become messages of 500, 500 and 200.
                    var one = new StringBuilder(",\"list\":[");
                    for (int k = i; k < Math.Min(list.Count, i + 500); k++) { if (k > i) one.Append(','); CsInbJson(one, list[k], false); }
                    one.Append(']');
                    msgs.Add(new[] { mb[0], "inb", one.ToString() });
                }
            }
            CsPushMsgs(msgs);
        }
        /// <summary>
        /// Copies the list under the lock, then sends the whole copy to one shop without holding
        /// _csLock.
        /// </summary>
        private void CsInbSendAll(string shop)
        {
            List<CsInb> list;
            lock (_csLock) { CsInbEnsureLoadedLocked(); list = new List<CsInb>(_csInb); }
            CsInbBroadcast(list, shop);
        }
        private void CsOnInbFromBranch(string shop, Dictionary<string, object> a)
        {
            var e = CsInbFrom(WsGet(a, "e") as Dictionary<string, object>);
            // A record claiming to come from a different shop than its sender is dropped.
            if (e == null || e.Shop != shop) return;
            CsInbHqTake(e); CsInbSave();
        }
        private void CsOnInbList(Dictionary<string, object> p)
        {
            lock (_csLock)
            {
                CsInbEnsureLoadedLocked();
                var map = new Dictionary<string, CsInb>(StringComparer.Ordinal);
                foreach (var e in _csInb) map[e.Id] = e;
                foreach (object o in WsArr(WsGet(p, "list")))
                {
                    var e = CsInbFrom(o as Dictionary<string, object>); if (e == null) continue;
                    // hq's view overwrites the link, override, receiver and undo state. Done and
                    // Undone can only be turned on, and the local Pending flag is cleared.
                    CsInb mine; if (map.TryGetValue(e.Id, out mine)) { mine.Sus = e.Sus; mine.Done = e.Done || mine.Done; mine.Over = e.Over; mine.Pending = false; mine.Rec = e.Rec; mine.Undone = e.Undone || mine.Undone; mine.UndoAsked = e.UndoAsked; mine.UndoErr = e.UndoErr; }
                    else { e.Pending = false; _csInb.Add(e); map[e.Id] = e; }
                }
                _csInbDirty = true;
            }
            CsInbSave();
        }
        /// <summary>
        /// Only a branch forwards records; other roles just save.
        /// </summary>
        private void CsInbTick(string role)
        {
            if (role != "branch") { CsInbSave(); return; }
            var pend = new List<CsInb>();
            // Before the list has been loaded, there is nothing to forward and no save is
            // attempted.
            lock (_csLock) { if (!_csInbLoaded) return; foreach (var e in _csInb) if (e.Pending) pend.Add(e); }
            foreach (var e in pend)
            {
                var sb = new StringBuilder(",\"e\":"); CsInbJson(sb, e, false);
                // Records are sent in list order, and the first failed send stops the loop. Unsent
                // records stay Pending for a later tick.
                if (!CsSendToHq("inb", sb.ToString())) break;
                lock (_csLock) { e.Pending = false; _csInbDirty = true; }
            }
            CsInbSave();
        }
        // 疑似重覆的徽章數 + 清單。還沒被人管過的（done=false）才算
        private int CsInbSusCount()
        {
            // Counts records that have a suspected partner and are not yet done; this is the same
            // set that CsInbSusJson lists.
            lock (_csLock) { if (!_csInbLoaded) CsInbEnsureLoadedLocked(); int n = 0; foreach (var e in _csInb) if (e.Sus.Length > 0 && !e.Done) n++; return n; }
        }
        private string CsInbSusJson()
        {
            var sb = new StringBuilder("{\"ok\":true,\"list\":[");
            lock (_csLock)
            {
                CsInbEnsureLoadedLocked();
                int n = 0;
                foreach (var e in _csInb) if (e.Sus.Length > 0 && !e.Done) { if (n++ > 0) sb.Append(','); CsInbJson(sb, e, false); }
            }
            sb.Append("]}"); return sb.ToString();
        }
        /// <summary>
        /// Every action except "undo" closes the record and its partner. "notdup" also sets Over on
        /// both, so CsInbHqTake skips the duplicate search for them afterwards.
        /// </summary>
        private HttpRes CsInbSusSet(string id, string act)
        {
            if (act == "undo") return CsInbUndoLater(id);
            var changed = new List<CsInb>();
            lock (_csLock)
            {
                CsInbEnsureLoadedLocked();
                CsInb e = null; foreach (var x in _csInb) if (x.Id == id) e = x;
                if (e == null) return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                CsInb prev = null; foreach (var x in _csInb) if (x.Id == e.Sus) prev = x;
                e.Done = true; changed.Add(e);
                if (prev != null) { prev.Done = true; changed.Add(prev); }   // 兩筆都從徽章拿掉
                if (act == "notdup") { e.Over = true; if (prev != null) prev.Over = true; }   // 記下人工放行，重填後比對別再吃
                _csInbDirty = true;
            }
            // Only hq broadcasts the result. On a branch the change stays in the local file.
            if (CsRole() == "hq") CsInbBroadcast(changed, null);   // 總部的處理結果要即時送給分店
            CsInbSave();
            return Json(200, "{\"ok\":true}");
        }
        /// <summary>
        /// Returns the trimmed username of the first user flagged as owner, or an empty string when
        /// there is no file, no owner, or any read or parse error.
        /// </summary>
        private string CsOwnerName()
        {
            try
            {
                var f = UsersFile(); if (!File.Exists(f)) return "";
                var v = WsParse(File.ReadAllText(f, Encoding.UTF8));
                var root = v as Dictionary<string, object>;
                // The users file may be an object holding a "users" list or a bare list; both are
                // accepted.
                var users = root != null ? WsGet(root, "users") as System.Collections.Generic.List<object> : v as System.Collections.Generic.List<object>;
                if (users == null) return "";
                foreach (var o in users) { var u = o as Dictionary<string, object>; if (u != null && WsBool(u, "owner")) return (WsStr(u, "username") ?? "").Trim(); }
            }
            catch { }
            return "";
        }
    }
}

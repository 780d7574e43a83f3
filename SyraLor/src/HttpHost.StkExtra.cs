/*
 * Handles three groups of host requests: marking a missing-stock row as returned, the extra-row
 * store kept in stk-extra.json, and the helpers that read and write per-user UI settings.
 * StkMissBack holds _stkMissLock for its whole run and takes _prodIdxLock, _stkImportLock and
 * _stocktakeHistLock inside it. It applies the stock import first, then marks the row, then
 * appends a history record. The stk-extra and user-ui code each read the whole file, change it in
 * memory and write it back atomically while holding one lock. The "Locked" suffix marks methods
 * whose callers must already hold that lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace SyraLor
{
    // 内置 HTTP 服务。
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns 400 only for bad input. Every later outcome is a 200 whose "ok" flag carries the
        /// result, so clients must read the body.
        /// </summary>
        HttpRes StkMissBack(Dictionary<string, string> top, string dev, string kind)
        {
            string rawRow;
            if (!top.TryGetValue("row", out rawRow)) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            var row = StkMissParse(rawRow);
            if (row == null) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            double qty = StkMissNum(top, "qty");
            // Writing the test as !(qty > 0) also rejects NaN along with zero and negatives. For
            // example, qty 0 gives a 400 with error "qty", and 1000001 gives the same.
            if (!(qty > 0) || qty > 1000000) return Json(400, "{\"ok\":false,\"error\":\"qty\"}");
            string tok = StkMissStr(top, "tok", 100);
            string user = StkMissStr(top, "user", 100);
            // When the client sends no source, the route kind is used, so the history record
            // always gets some source string.
            string src = StkMissStr(top, "source", 20); if (src.Length == 0) src = kind ?? "";
            // Taken once, so a newly added row's At and its BackAt share the same millisecond
            // value.
            long atms = StkMissNowMs();
            lock (_stkMissLock)
            {
                var rows = StkMissRead();
                if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                var cur = StkMissFind(rows, row.Id);
                bool dirty = false;
                if (cur == null)
                {
                    // An unknown row is accepted only if it carries a positive missing count. Its
                    // state fields are reset no matter what the client posted.
                    if (!(row.N > 0)) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
                    cur = row; cur.St = "open"; cur.Back = 0; cur.Tok = ""; cur.BackHist = "";
                    if (cur.At <= 0) cur.At = atms;
                    if (cur.Dev.Length == 0) cur.Dev = dev ?? "";
                    if (cur.Src.Length == 0) cur.Src = kind ?? "";
                    // A new row exists only in memory until the failure path or the success write
                    // persists it.
                    rows.Add(cur); dirty = true;
                }
                // A cleared row can no longer be returned; the stored row is echoed so the client
                // can refresh.
                if (cur.St == "clear")
                    return Json(200, "{\"ok\":false,\"error\":\"cleared\",\"row\":" + StkMissJson(cur, false) + "}");
                // An earlier return of this row is reported as dup instead of being applied again.
                if (cur.St == "back")
                {
                    // An empty token never counts as mine, so a client that sends no token cannot
                    // claim the earlier return.
                    bool mine = tok.Length > 0 && string.Equals(tok, cur.Tok, StringComparison.Ordinal);
                    var sb = new StringBuilder();
                    sb.Append("{\"ok\":true,\"dup\":true,\"mine\":").Append(mine ? "true" : "false");
                    sb.Append(",\"back\":").Append(NumInv(cur.Back));
                    try
                    {
                        lock (_prodIdxLock)
                        {
                            // The product is looked up only if a product index is loaded. A
                            // non-positive Pid is passed as "" so the lookup relies on the
                            // barcode. Any failure just leaves "after" out of the reply.
                            ProdLite p = (_prodByBc != null || _prodById != null)
                                ? FindProdLiteLocked(cur.Bc, cur.Pid > 0 ? cur.Pid.ToString(CultureInfo.InvariantCulture) : "")
                                : null;
                            if (p != null) sb.Append(",\"after\":").Append(NumInv(p.StockShop));
                        }
                    }
                    catch { }
                    sb.Append(",\"row\":").Append(StkMissJson(cur, false));
                    if (mine)
                    {
                        // The earlier history record is only sent back to the client whose token
                        // made that return.
                        string rec = StkMissHistOne(cur.BackHist);
                        if (rec.Length > 0) sb.Append(",\"rec\":").Append(rec);
                    }
                    sb.Append('}');
                    return Json(200, sb.ToString());
                }
                // 先入库（保证账和柜一致），再登记「已返货」
                string imp = "smb-" + cur.Id;
                // Builds a one-item stocktake body. The id field is added only for a positive Pid.
                var itSb = new StringBuilder();
                itSb.Append("{\"barcode\":").Append(JsonQuote(cur.Bc));
                if (cur.Pid > 0) itSb.Append(",\"id\":").Append(cur.Pid.ToString(CultureInfo.InvariantCulture));
                itSb.Append(",\"arriveQty\":").Append(NumInv(qty)).Append('}');
                // For example, row Id "a1" gives importId "smb-a1". Every retry for that row
                // therefore reuses the same import key.
                string body = "{\"importId\":" + JsonQuote(imp) + ",\"items\":[" + itSb.ToString() + "]}";
                string rep = null;
                bool stockDup = false;
                // The remembered-reply check and the apply run under one lock, so two concurrent
                // returns of the same row cannot both add stock.
                lock (_stkImportLock)
                {
                    string had = StkImportDoneLocked(imp);
                    if (had != null)
                    {
                        rep = had; stockDup = true;
                    }
                    else
                    {
                        byte[] bb = Encoding.UTF8.GetBytes(body);
                        var items = ShopTicketSync.ObjectsInArray(bb, "items");
                        var rr = HandleStocktakeApply(body, items);
                        if (rr != null && rr.Body != null) rep = Encoding.UTF8.GetString(rr.Body);
                        // Only a 200 reply containing "ok":true is remembered. A failed import is
                        // not cached, so the same importId can be retried.
                        if (rr != null && rr.Code == 200 && rep != null && rep.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                            StkImportRememberLocked(imp, rep);
                    }
                }
                // Success is detected by a substring match on the reply text, not by parsing it.
                if (rep == null || rep.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    // A row added above is saved even though the stock step failed, so a retry
                    // finds it. Write errors are ignored here.
                    if (dirty) { try { StkMissWrite(rows); } catch { } }
                    // The error code comes from the reply's "error" field when present, otherwise
                    // "stock".
                    string errc = "stock"; if (rep != null) { string e2 = PrinterBridge.JsonStr(rep, "error"); if (!string.IsNullOrEmpty(e2)) errc = e2; }
                    return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(errc) + ",\"row\":" + StkMissJson(cur, false) + "}");
                }
                // The before and after counts are read from the first entry of the reply's "rows".
                // They are used only if both numbers are present.
                double before = 0, after = 0; bool haveNums = false;
                try
                {
                    var rsR = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(rep), "rows");
                    if (rsR.Count > 0)
                    {
                        string bef = JsonNumber(rsR[0], "before"), afs = JsonNumber(rsR[0], "after");
                        if (bef.Length > 0 && afs.Length > 0)
                        {
                            before = ParseStocktakeNum(bef); after = ParseStocktakeNum(afs); haveNums = true;
                        }
                    }
                }
                catch { }
                // StkMomentTake is called whether or not the reply had numbers. Its values are
                // used only as a fallback.
                if (StkMomentTake(cur.Bc, qty, out double mBef, out double mAft))
                {
                    if (!haveNums) { before = mBef; after = mAft; haveNums = true; }
                }
                cur.St = "back"; cur.Back = qty; cur.BackAt = atms; cur.Tok = tok; cur.User = user;
                // The history uid is derived from the row id, so appending the same return twice
                // is reported as a duplicate instead of a second record.
                cur.BackHist = "stkb-" + cur.Id;
                // The save result is only reported as "saved". A failed write does not turn the
                // reply into an error, because stock has already been added.
                bool stkSaved = StkMissWrite(rows);
                string histRec = StkMissHistRecord(cur, qty, before, after, haveNums, user, src);
                bool histSaved = false;
                try
                {
                    var hb = Encoding.UTF8.GetBytes(histRec);
                    bool hDup;
                    lock (_stocktakeHistLock)
                    {
                        histSaved = StocktakeHist.Append(StocktakeHistoryFile(), hb, cur.BackHist, out hDup);
                        // The note hook runs only for a newly appended record, not for a duplicate
                        // uid.
                        if (histSaved && !hDup) { try { QxStkNote(hb); } catch { } }
                    }
                }
                catch { histSaved = false; }
                var res = new StringBuilder();
                res.Append("{\"ok\":true,\"applied\":true");
                if (stockDup) res.Append(",\"stockDup\":true");
                res.Append(",\"add\":").Append(NumInv(qty));
                if (haveNums) { res.Append(",\"before\":").Append(NumInv(before)); res.Append(",\"after\":").Append(NumInv(after)); }
                // "over" means the returned quantity exceeds the missing count, with 1e-6
                // tolerance. For example, N=2 with qty 3 gives true, and qty 2 gives false.
                res.Append(",\"over\":").Append(qty > cur.N + 1e-6 ? "true" : "false");
                res.Append(",\"saved\":").Append(stkSaved ? "true" : "false");
                res.Append(",\"histSaved\":").Append(histSaved ? "true" : "false");
                res.Append(",\"row\":").Append(StkMissJson(cur, false));
                res.Append(",\"rec\":").Append(histRec);
                res.Append('}');
                return Json(200, res.ToString());
            }
        }
        /// <summary>
        /// Builds the history record as one JSON object with a single item. "at" is local time with
        /// offset and "atMs" comes from StkMissNowMs; both are taken now, not the request's atms.
        /// The item name falls back to NameZh when Name is empty.
        /// </summary>
        string StkMissHistRecord(StkMissRow r, double qty, double before, double after, bool haveNums, string user, string source)
        {
            string at = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
            var items = new StringBuilder();
            items.Append("{\"barcode\":").Append(JsonQuote(r.Bc));
            items.Append(",\"name\":").Append(JsonQuote(r.Name.Length > 0 ? r.Name : r.NameZh));
            items.Append(",\"nameZh\":").Append(JsonQuote(r.NameZh));
            if (r.Pid > 0) items.Append(",\"productId\":").Append(r.Pid.ToString(CultureInfo.InvariantCulture));
            // hostMoment is written only when before/after were found, marking the record as
            // carrying counts.
            if (haveNums) { items.Append(",\"before\":").Append(NumInv(before)); items.Append(",\"after\":").Append(NumInv(after)); items.Append(",\"hostMoment\":1"); }
            items.Append(",\"add\":").Append(NumInv(qty));
            items.Append(",\"arriveQty\":").Append(NumInv(qty));
            items.Append(",\"counted\":true");
            items.Append(",\"refill\":true");
            items.Append(",\"missN\":").Append(NumInv(r.N));
            items.Append(",\"refillOf\":").Append(JsonQuote(r.Hist));
            items.Append(",\"refillAt\":").Append(r.At.ToString(CultureInfo.InvariantCulture));
            items.Append('}');
            var sb = new StringBuilder();
            sb.Append("{\"uid\":").Append(JsonQuote(r.BackHist));
            sb.Append(",\"at\":").Append(JsonQuote(at));
            sb.Append(",\"atMs\":").Append(StkMissNowMs().ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"source\":").Append(JsonQuote(source ?? ""));
            sb.Append(",\"user\":").Append(JsonQuote(user ?? ""));
            sb.Append(",\"count\":1");
            sb.Append(",\"refill\":true");
            sb.Append(",\"refillOf\":").Append(JsonQuote(r.Hist));
            sb.Append(",\"refillAt\":").Append(r.At.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"refillPo\":").Append(JsonQuote(r.Po));
            sb.Append(",\"supCode\":").Append(JsonQuote(r.SupCode));
            sb.Append(",\"supName\":").Append(JsonQuote(r.SupName));
            sb.Append(",\"arriveSum\":").Append(NumInv(qty));
            sb.Append(",\"qtyAdd\":").Append(NumInv(qty));
            sb.Append(",\"items\":[").Append(items.ToString()).Append("]}");
            return sb.ToString();
        }
        /// <summary>
        /// Returns the stored record text only when StocktakeHist.One reports code 1 with a body. A
        /// missing uid, any other code or an exception all give "".
        /// </summary>
        string StkMissHistOne(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return "";
            try
            {
                int code; byte[] body;
                lock (_stocktakeHistLock) { body = StocktakeHist.One(StocktakeHistoryFile(), uid, out code); }
                if (code == 1 && body != null) return Encoding.UTF8.GetString(body);
                return "";
            }
            catch { return ""; }
        }
        string StkExtraFile()
        {
            return Path.Combine(StoreDir(), "stk-extra.json");
        }
        /// <summary>
        /// Accepts 1 to 70 ASCII letters, digits, '-' or '_'. For example, "ab-1_X" passes, and "a
        /// b" or "é1" fail.
        /// </summary>
        static bool StkExtraIdOk(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 70) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char ch = id[i];
                bool ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '-' || ch == '_';
                if (!ok) return false;
            }
            return true;
        }
        /// <summary>
        /// A missing file gives an empty list. After five failed attempts (read error, bad JSON or
        /// no "rows" array), about 100 ms apart, it returns null, which callers report as
        /// store_read.
        /// </summary>
        List<object> StkExtraReadLocked()
        {
            string path = StkExtraFile();
            if (!File.Exists(path)) return new List<object>();
            for (int tries = 0; tries < 5; tries++)
            {
                try
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    Dictionary<string, object> root = WsParse(text) as Dictionary<string, object>;
                    List<object> rows = root != null ? WsGet(root, "rows") as List<object> : null;
                    if (rows != null) return rows;
                }
                catch { }
                Thread.Sleep(100);
            }
            return null;
        }
        bool StkExtraWriteLocked(List<object> rows)
        {
            // Pruning keeps every pending row. A decided row is dropped only when its decAt parses
            // as UTC and is older than 120 days; rows with unparsable dates stay. Non-object
            // entries are discarded.
            DateTime cut = DateTime.UtcNow.AddDays(-120);
            var keep = new List<object>();
            for (int i = 0; i < rows.Count; i++) {
                var rw = rows[i] as Dictionary<string, object>;
                if (rw == null) continue;
                string stz = WsStr(rw, "st") ?? "pend";
                if (stz != "pend") {
                    DateTime da;
                    if (DateTime.TryParse((WsStr(rw, "decAt") ?? ""), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out da)) {
                        if (da < cut) continue;
                    }
                }
                keep.Add(rw);
            }
            while (keep.Count > 5000) keep.RemoveAt(0);
            var root = new Dictionary<string, object>();
            root["v"] = 1.0;
            root["rows"] = keep;
            return WriteAtomicOk(StkExtraFile(), new UTF8Encoding(false).GetBytes(KbJson(root)), true);
        }
        /// <summary>
        /// Splits on commas, trims each part, and drops empty or over-long codes. For example, "a,
        /// b,,a" gives {a, b}.
        /// </summary>
        static HashSet<string> StkExtraSet(string csv)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            var parts = (csv ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++) {
                var s = parts[i].Trim();
                if (s.Length > 0 && s.Length <= ProdCodeMaxLen) set.Add(s);
            }
            return set;
        }
        /// <summary>
        /// GET lists rows and POST changes them. Both read the whole store under _stkExtraLock.
        /// </summary>
        HttpRes HandleStkExtra(string method, HttpReq req, string user, string device)
        {
            if (method == "GET") {
                string hcsv = QueryVal(req.Path, "hist") ?? "";
                string pcsv = QueryVal(req.Path, "po") ?? "";
                var qh = StkExtraSet(hcsv);
                var qp = StkExtraSet(pcsv);
                var sb = new StringBuilder("{\"ok\":true,\"rows\":[");
                int n = 0;
                lock (_stkExtraLock) {
                    var rows = StkExtraReadLocked();
                    if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"store_read\"}");
                    // Scans newest first and stops at 500 matches. With hist or po filters, a row
                    // matches on either field whatever its state. Without filters, only pending
                    // rows are listed.
                    for (int i = rows.Count - 1; i >= 0; i--) {
                        var rw = rows[i] as Dictionary<string, object>;
                        if (rw == null) continue;
                        bool hit;
                        if (qh.Count > 0 || qp.Count > 0) hit = qh.Contains(WsStr(rw, "hist") ?? "") || qp.Contains(WsStr(rw, "po") ?? "");
                        else hit = (WsStr(rw, "st") ?? "pend") == "pend";
                        if (!hit) continue;
                        if (n > 0) sb.Append(',');
                        sb.Append(KbJson(rw));
                        if (++n >= 500) break;
                    }
                }
                sb.Append("]}");
                return Json(200, sb.ToString());
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string txt = BodyText(req != null ? req.Body : null);
            // The limit is counted in characters of the decoded text, not in bytes.
            if (txt.Length > 4 * 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"big\"}");
            var body = WsParse(txt) as Dictionary<string, object>;
            if (body == null) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            string op = (WsStr(body, "op") ?? "").Trim();
            DateTime ut = DateTime.UtcNow;
            string nowStr = ut.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The request's own user name takes precedence over the user argument when it is set.
            string actor = (req != null && !string.IsNullOrEmpty(req.UserName)) ? req.UserName : (user ?? "");
            lock (_stkExtraLock) {
                var rows = StkExtraReadLocked();
                if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"store_read\"}");
                // Rows without an id are left out of the index. If ids repeat in the file, the
                // last row wins.
                var byId = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                for (int i = 0; i < rows.Count; i++) {
                    var rw = rows[i] as Dictionary<string, object>;
                    string sid = rw == null ? "" : (WsStr(rw, "id") ?? "");
                    if (sid.Length > 0) byId[sid] = rw;
                }
                int added = 0, dup = 0, touched = 0;
                if (op == "add") {
                    var list = WsGet(body, "rows") as List<object>;
                    if (list == null || list.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"empty\"}");
                    // Only these string fields and numeric fields are copied from the client.
                    // Strings are cut to 200 characters. Numbers may arrive as JSON numbers or
                    // numeric strings; anything else is dropped.
                    string[] cs = new[] { "hist", "po", "barcode", "name", "nameZh", "costSrc", "supCode", "supName", "wrongOf", "wrongBc" };
                    string[] nm = new[] { "productId", "n", "cost", "wrongExcel" };
                    // Handles at most 2000 entries. Entries with an invalid id are skipped
                    // silently. Because byId is updated as rows are added, a repeated id within
                    // one request also counts as dup.
                    for (int i = 0; i < list.Count && i < 2000; i++) {
                        var rq = list[i] as Dictionary<string, object>;
                        if (rq == null) continue;
                        string id = (WsStr(rq, "id") ?? "").Trim();
                        if (!StkExtraIdOk(id)) continue;
                        if (byId.ContainsKey(id)) { dup++; continue; }
                        var row = new Dictionary<string, object>();
                        row["id"] = id;
                        for (int k = 0; k < cs.Length; k++) {
                            string sv = WsStr(rq, cs[k]);
                            if (!string.IsNullOrEmpty(sv)) row[cs[k]] = sv.Length > 200 ? sv.Substring(0, 200) : sv;
                        }
                        for (int k = 0; k < nm.Length; k++) {
                            object vv = WsGet(rq, nm[k]);
                            if (vv is double || vv is long || vv is int) row[nm[k]] = WsD(vv);
                            else if (vv is string) { double dv; if (double.TryParse((string)vv, NumberStyles.Any, CultureInfo.InvariantCulture, out dv)) row[nm[k]] = dv; }
                        }
                        object nop = WsGet(rq, "noProd");
                        if (nop is bool && (bool)nop) row["noProd"] = true;
                        row["st"] = "pend";
                        row["at"] = nowStr;
                        row["by"] = actor;
                        row["dev"] = device ?? "";
                        rows.Add(row);
                        byId[id] = row;
                        added++;
                    }
                } else if (op == "keep" || op == "ret") {
                    var idl = WsGet(body, "ids") as List<object>;
                    if (idl == null || idl.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"empty\"}");
                    string retUid = (WsStr(body, "retUid") ?? "").Trim();
                    string retNo = (WsStr(body, "retNo") ?? "").Trim();
                    for (int i = 0; i < idl.Count; i++) {
                        string id = (idl[i] as string) ?? "";
                        Dictionary<string, object> row;
                        if (!byId.TryGetValue(id, out row)) continue;
                        if ((WsStr(row, "st") ?? "pend") != "pend") { dup++; continue; }
                        row["st"] = op;
                        row["decAt"] = nowStr;
                        row["decBy"] = actor;
                        if (op == "ret") {
                            if (retUid.Length > 0) row["retUid"] = retUid;
                            if (retNo.Length > 0) row["retNo"] = retNo;
                        }
                        touched++;
                    }
                } else {
                    return Json(200, "{\"ok\":false,\"error\":\"op\"}");
                }
                // The file is rewritten only if something changed, so a request made of only
                // duplicates does no write.
                if (added > 0 || touched > 0) {
                    if (!StkExtraWriteLocked(rows)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // dup is true only when nothing was added or changed and at least one duplicate
                // was seen. For example, re-adding two existing ids gives added 0 and dup true.
                return Json(200, "{\"ok\":true,\"added\":" + added.ToString(CultureInfo.InvariantCulture) + ",\"changed\":" + touched.ToString(CultureInfo.InvariantCulture) + ",\"dup\":" + (dup > 0 && added == 0 && touched == 0 ? "true" : "false") + "}");
            }
        }
        string UserUiFile()
        {
            return Path.Combine(StoreDir(), "user-ui.json");
        }
        /// <summary>
        /// An unknown or empty value falls back to allowed[0], so every allowed list must have at
        /// least one entry.
        /// </summary>
        static string UiPick(string v, string[] allowed)
        {
            v = (v ?? "").Trim();
            for (int i = 0; i < allowed.Length; i++) {
                if (string.Equals(allowed[i], v, StringComparison.Ordinal)) return v;
            }
            return allowed[0];
        }
        /// <summary>
        /// Rejects the whole name, rather than trimming it, when it is empty, too long, or contains
        /// a control character or DEL.
        /// </summary>
        static string UiUserClean(string u)
        {
            u = (u ?? "").Trim();
            if (u.Length == 0 || u.Length > ProdCodeMaxLen) return "";
            for (int i = 0; i < u.Length; i++) {
                if (u[i] < 32 || u[i] == 127) return "";
            }
            return u;
        }
        /// <summary>
        /// A missing file gives an empty map with ok true. Five failed attempts give null with ok
        /// false, and the name "skip write" in the log signals that callers should not overwrite
        /// the file. A file without "users" still yields an empty map with ok true.
        /// </summary>
        Dictionary<string, object> UserUiLoadLocked(out bool ok)
        {
            ok = true;
            string path = UserUiFile();
            if (!File.Exists(path)) return new Dictionary<string, object>(StringComparer.Ordinal);
            for (int tries = 0; tries < 5; tries++) {
                try {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    Dictionary<string, object> root = WsParse(text) as Dictionary<string, object>;
                    if (root != null) {
                        Dictionary<string, object> users = WsGet(root, "users") as Dictionary<string, object>;
                        return users ?? new Dictionary<string, object>(StringComparer.Ordinal);
                    }
                } catch { }
                Thread.Sleep(100);
            }
            ok = false;
            try { BootLog.Mark("user-ui.json unreadable, skip write"); } catch { }
            return null;
        }
        /// <summary>
        /// Builds a new map holding only the four known keys, each forced into its allowed list.
        /// Any extra keys from the input are dropped.
        /// </summary>
        static Dictionary<string, object> UiNormalize(Dictionary<string, object> ui)
        {
            var n = new Dictionary<string, object>(StringComparer.Ordinal);
            n["theme"] = UiPick(WsStr(ui, "theme"), UiThemes);
            n["font"] = UiPick(WsStr(ui, "font"), UiFonts);
            n["accent"] = UiPick(WsStr(ui, "accent"), UiAccents);
            n["density"] = UiPick(WsStr(ui, "density"), UiDensities);
            return n;
        }
        /// <summary>
        /// Default means exactly these literals, with an empty accent.
        /// </summary>
        static bool UiIsDefault(Dictionary<string, object> n)
        {
            return WsStr(n, "theme") == "default" && WsStr(n, "font") == "std"
                && WsStr(n, "accent") == "" && WsStr(n, "density") == "comfy";
        }
        /// <summary>
        /// A row is legacy when UI fields sit directly on the user entry instead of under a
        /// device-kind sub-object.
        /// </summary>
        static bool UiHasLegacy(Dictionary<string, object> row)
        {
            if (row == null) return false;
            for (int i = 0; i < UiFields.Length; i++) {
                if (row.ContainsKey(UiFields[i])) return true;
            }
            return false;
        }
        static bool UiSameRaw(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            for (int i = 0; i < UiFields.Length; i++) {
                if (WsStr(a, UiFields[i]) != WsStr(b, UiFields[i])) return false;
            }
            return true;
        }
        static string UiNowStr()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
        static string UiKindClean(string k)
        {
            k = (k ?? "").Trim();
            // Only "pc" and "phone" are kept; anything else becomes "", meaning no device kind.
            return (k == "pc" || k == "phone") ? k : "";
        }
        static string UiReply(string u, Dictionary<string, object> ui, string kind)
        {
            var sb = new StringBuilder(160);
            sb.Append("{\"ok\":true,\"u\":").Append(JsonQuote(u)).Append(",\"ui\":");
            WsWrite(sb, ui);
            // "dk" is written only when a device kind was given.
            if (!string.IsNullOrEmpty(kind)) sb.Append(",\"dk\":").Append(JsonQuote(kind));
            sb.Append(",\"themes\":[");
            for (int i = 0; i < UiThemes.Length; i++) sb.Append(i == 0 ? "" : ",").Append(JsonQuote(UiThemes[i]));
            sb.Append("]}");
            return sb.ToString();
        }
        /// <summary>
        /// Prefers the sub-object for the device kind. It falls back to the flat user entry only if
        /// that entry has legacy UI fields, and otherwise returns null. An empty kind skips the
        /// sub-object lookup.
        /// </summary>
        static Dictionary<string, object> UiPickRow(Dictionary<string, object> row, string kind)
        {
            if (row == null) return null;
            var sub = kind.Length > 0 ? (WsGet(row, kind) as Dictionary<string, object>) : null;
            if (sub != null) return sub;
            if (!UiHasLegacy(row)) return null;
            return row;
        }
        /// <summary>
        /// Wraps the users map in a root with schema 1. It creates the store directory first
        /// because the write goes straight to user-ui.json, and writes UTF-8 without a BOM.
        /// </summary>
        bool UserUiWriteLocked(Dictionary<string, object> users)
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            root["schema"] = 1.0;
            root["users"] = users;
            var json = new StringBuilder(256);
            WsWrite(json, root);
            try { Directory.CreateDirectory(StoreDir()); } catch { }
            return WriteAtomicOk(UserUiFile(), new UTF8Encoding(false).GetBytes(json.ToString()), true);
        }
    }
}

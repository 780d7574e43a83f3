/*
 * Turns imported customer point balances into loyalty adjustments, works out which product ids and
 * codes count as one product for sold-item reports, builds sold-item metadata, serves the
 * report-stats endpoint, and scans raw sales JSON at the byte level. The loyalty import filters
 * input outside `_loyLock`, then changes customers, the request map and the request order together
 * under that lock, saves once, and undoes everything if the save fails. Sold-item rules read the
 * merge log through a cached from-id to into-id map and the product indexes guarded by
 * `_prodIdxLock`. Report requests are serialized on `_rptGate`, and the byte helpers let sales be
 * read without parsing the whole file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Bohao import: each customer's imported points become one idempotent
        // loyalty adjustment; all of them are applied under one lock and saved
        // once, and rolled back together when the save fails.
        private void BhPointsFast(List<Dictionary<string, object>> custs, BhState st, BhOpts o, string pkg)
        {
            // Each entry is {customer id, points, request id, name}; filtering happens here,
            // before the loyalty lock is taken.
            var todo = new List<object[]>();
            foreach (Dictionary<string, object> cust in custs)
            {
                // Math.Round with no mode argument rounds halves to even, so 2.5 becomes 2 and 3.5
                // becomes 4.
                int pts = (int)Math.Round(BhD(cust, "points"));
                string mapped;
                // Customers with zero or negative points, or whose "bid" has no entry in st.Cust,
                // are dropped without a skip record.
                if (pts <= 0 || !st.Cust.TryGetValue(BhS(cust, "bid"), out mapped)) continue;
                int cid;
                // The mapped value is '|'-separated and its first field must be a positive
                // integer, so "42|x" gives customer 42 while "0|x" or "abc" is ignored.
                if (!int.TryParse(mapped.Split('|')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) || cid <= 0) continue;
                var safe = new StringBuilder();
                // Only ASCII letters and digits of the bid are kept, so "A-7 b" contributes "A7b"
                // to the request id.
                foreach (char ch in BhS(cust, "bid"))
                {
                    if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
                        safe.Append(ch);
                }
                // The request id depends only on the package and bid, so importing the same
                // package again yields the same key and hits the `_loyReqDone` check below instead
                // of adding points twice.
                string reqId = "bhp-" + pkg + "-" + safe.ToString();
                if (reqId.Length > 64) reqId = reqId.Substring(0, 64);
                // Amounts above 1,000,000 and request ids rejected by LoyReqIdOk are recorded as
                // skipped with "args".
                if (pts > 1000000 || !LoyReqIdOk(reqId))
                    st.Skip("cust", "points", BhS(cust, "name") + " " + pts + " args");
                else
                    todo.Add(new object[] { cid, pts, reqId, BhS(cust, "name") });
            }
            // When nothing survived filtering, no password check or lock is taken.
            if (todo.Count == 0) return;

            string note = "博浩导入 / Importado de Bohao";
            // The owner is trimmed and capped at 64 characters; it is both checked against the
            // password and written as "by" in each log line.
            string by = (o.Owner ?? "").Trim();
            if (by.Length > 64) by = by.Substring(0, 64);
            // A failed owner/password check skips every pending entry with an auth error and
            // changes no state.
            if (!LoyOwnerPassOk(by, o.Pass))
            {
                foreach (object[] t in todo)
                    st.Skip("cust", "points", (string)t[3] + " " + t[1] + " {\"ok\":false,\"error\":\"auth\"}");
                return;
            }

            var log = new StringBuilder();
            int done = 0;
            lock (_loyLock)
            {
                // Loading and expiring run inside the lock, before any lookup, so the checks below
                // see current data.
                LoyEnsureLoaded();
                LoyExpireLocked();
                var applied = new List<object[]>();
                foreach (object[] t in todo)
                {
                    int cid = (int)t[0];
                    int pts = (int)t[1];
                    string key = "adj-" + (string)t[2];
                    // A key that is already recorded comes from an earlier run; it counts as
                    // successful but its points are not added again.
                    if (_loyReqDone.ContainsKey(key)) { done++; continue; }
                    // Whether the customer existed is captured before LoyCustGet(cid, true), so a
                    // rollback can remove only customers this call created.
                    bool created = !_loyCust.ContainsKey(cid);
                    LoyCust cust = LoyCustGet(cid, true);
                    // A null result is reported as "neg" and nothing is recorded for rollback.
                    if (cust == null)
                    {
                        st.Skip("cust", "points", (string)t[3] + " " + pts + " {\"ok\":false,\"error\":\"neg\"}");
                        continue;
                    }
                    int before = cust.Points;
                    // The snapshot {customer, old points, old PtsAt, created flag, key, cid} is
                    // taken before mutation so the save-failure path can restore it exactly.
                    applied.Add(new object[] { cust, before, cust.PtsAt, created, key, cid });
                    cust.Points = before + pts;
                    cust.PtsAt = LoyNow();
                    _loyRev++;
                    var res = new StringBuilder();
                    // The result string stored under the key has the same shape as a successful
                    // adjustment response, including the new balance and revision.
                    res.Append("{\"ok\":true,\"pts\":").Append(pts).Append(",\"bal\":").Append(cust.Points)
                       .Append(",\"rev\":").Append(_loyRev).Append(",\"customer\":");
                    LoyCustJson(res, cust);
                    res.Append('}');
                    _loyReqDone[key] = res.ToString();
                    _loyReqOrder.Add(key);
                    // Log lines are only buffered here; they reach the log file only after the
                    // save succeeds.
                    log.Append("{\"time\":").Append(JsonQuote(LoyNow())).Append(",\"cid\":").Append(cid)
                       .Append(",\"kind\":\"adjust\",\"pts\":").Append(pts).Append(",\"bonus\":0,\"amt\":").Append(LoyNum(0.0))
                       .Append(",\"tno\":\"\",\"bal\":").Append(cust.Points).Append(",\"note\":").Append(JsonQuote(note));
                    if (by.Length > 0) log.Append(",\"by\":").Append(JsonQuote(by));
                    log.Append("}\n");
                }
                // When every entry was a duplicate or rejected, nothing changed, so no save is
                // attempted.
                if (applied.Count == 0)
                {
                    if (done > 0) st.Add("pts.ok", done);
                    return;
                }
                // The oldest request keys are trimmed to LoyReqCap, but their `_loyReqDone`
                // entries stay until the save succeeds so a rollback can put them back.
                var evicted = new List<string>();
                while (_loyReqOrder.Count > LoyReqCap)
                {
                    evicted.Add(_loyReqOrder[0]);
                    _loyReqOrder.RemoveAt(0);
                }
                if (!LoySaveLockedOk())
                {
                    // Undo runs newest first, so when a customer appears twice the earliest
                    // snapshot is restored last; for example, 10 points +5 then +3 gives snapshots
                    // 10 and 15, restored as 15 and then 10.
                    for (int i = applied.Count - 1; i >= 0; i--)
                    {
                        object[] z = applied[i];
                        var cust = (LoyCust)z[0];
                        cust.Points = (int)z[1];
                        cust.PtsAt = (string)z[2];
                        // Only customers added by this call are removed; existing ones keep their
                        // record with restored values. `_loyRev` is not rolled back.
                        if ((bool)z[3]) _loyCust.Remove((int)z[5]);
                        _loyReqDone.Remove((string)z[4]);
                        _loyReqOrder.Remove((string)z[4]);
                    }
                    // Evicted keys go back to the front in reverse, which restores their original
                    // order; keys whose entries are already gone are not reinserted.
                    for (int i = evicted.Count - 1; i >= 0; i--)
                    {
                        if (_loyReqDone.ContainsKey(evicted[i])) _loyReqOrder.Insert(0, evicted[i]);
                    }
                    // Every applied entry is reported as a write failure by customer id, while
                    // duplicates found earlier still count as successful.
                    foreach (object[] z in applied)
                        st.Skip("cust", "points", ((LoyCust)z[0]).Id + " {\"ok\":false,\"error\":\"write\"}");
                    if (done > 0) st.Add("pts.ok", done);
                    return;
                }
                // Evicted keys leave the request map only now that the trimmed state is saved.
                foreach (string key in evicted) _loyReqDone.Remove(key);
                done += applied.Count;
                // Appending to the log is best effort: any failure is swallowed because the saved
                // state is already final, and Flush(true) asks the OS to write the bytes to disk.
                try
                {
                    Directory.CreateDirectory(StoreDir());
                    byte[] bytes = Encoding.UTF8.GetBytes(log.ToString());
                    using (var fs = new FileStream(LoyLogFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush(true);
                    }
                }
                catch { }
            }
            // The count includes both re-seen duplicates and newly applied adjustments.
            st.Add("pts.ok", done);
            LoyWebTouch();
        }

        // from-id -> into-id of every product merge, cached until the merge log changes.
        private Dictionary<string, string> SoldMergeMap()
        {
            string path = ProdMergeLogFile();
            // The stamp mixes last-write ticks with twice the length, so rewriting or appending to
            // the file changes it; 0 means the file is missing or could not be read.
            long stamp = 0L;
            try
            {
                if (File.Exists(path))
                {
                    var fi = new FileInfo(path);
                    stamp = fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 1);
                }
            }
            catch { stamp = 0L; }
            lock (_soldMergeLock)
            {
                // The map is rebuilt only when the stamp differs; a missing file keeps returning
                // the cached empty map.
                if (_soldMergeMap != null && stamp == _soldMergeStamp) return _soldMergeMap;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (stamp != 0L)
                    {
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            if (string.IsNullOrEmpty(line) || line[0] != '{') continue;
                            string intoId = ShopTicketSync.JsonBare(line, "intoId").Trim().Trim('"');
                            string fromId = ShopTicketSync.JsonBare(line, "fromId").Trim().Trim('"');
                            // Empty ids, "0" and self-links are ignored; a later line with the
                            // same fromId overrides an earlier one.
                            if (intoId.Length == 0 || fromId.Length == 0 || intoId == "0" || fromId == "0" || intoId == fromId) continue;
                            map[fromId] = intoId;
                        }
                    }
                }
                catch { }
                // After a read error, the partly filled map is still cached under this stamp.
                _soldMergeMap = map;
                _soldMergeStamp = stamp;
                return map;
            }
        }

        // Follows merge links to the surviving id (at most 16 hops).
        private static string SoldMergeResolve(Dictionary<string, string> m, string id)
        {
            string cur = id;
            // The 16-hop cap ends a cycle such as a→b→a; with a→b and b→c, resolving a returns c.
            for (int hop = 0; hop < 16 && m != null && m.Count > 0; hop++)
            {
                string next;
                if (!m.TryGetValue(cur, out next) || next == cur) break;
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// Builds the set of ids and codes that count as one product when matching sold items, plus
        /// two callbacks that check other products at call time.
        /// </summary>
        internal SoldRule SoldRuleFor(string id, string bc)
        {
            id = (id ?? "").Trim();
            // An id of "0" means no id, the same as an empty one.
            if (id == "0") id = "";
            bc = (bc ?? "").Trim();
            Dictionary<string, string> merges = SoldMergeMap();
            if (id.Length > 0) id = SoldMergeResolve(merges, id);
            var rule = new SoldRule();
            ProdLite prod = null;
            lock (_prodIdxLock)
            {
                if (id.Length > 0 && _prodById != null) _prodById.TryGetValue(id, out prod);
            }
            if (prod == null && bc.Length > 0)
            {
                // The barcode lookup is only a fallback; an exception counts as not found.
                try { prod = FindProdLite(bc, id); }
                catch { prod = null; }
                // When an id was given, a barcode hit that belongs to a different product is
                // discarded.
                if (prod != null && id.Length > 0 && prod.Id.ToString(CultureInfo.InvariantCulture) != id) prod = null;
            }
            // Removed (Gone) products are treated as unknown, so the resolved id and the raw
            // barcode drive the rule.
            if (prod != null && prod.Gone) prod = null;
            string mine = prod != null && prod.Id > 0 ? prod.Id.ToString(CultureInfo.InvariantCulture) : id;
            if (mine.Length > 0)
            {
                rule.Ids.Add(mine);
                // Every id whose merge chain ends at mine is added; with x→y and y→mine, both x
                // and y join the rule.
                foreach (KeyValuePair<string, string> kv in merges)
                {
                    if (SoldMergeResolve(merges, kv.Key) == mine) rule.Ids.Add(kv.Key);
                }
            }
            if (prod == null)
            {
                // Without a product, the barcode is used only when there is no id or the barcode
                // is not shared by several products.
                if (bc.Length > 0 && (id.Length <= 0 || !IsDupBarcode(bc))) rule.Codes.Add(bc);
            }
            else
            {
                string main = (prod.Barcode ?? "").Trim();
                // A duplicated main barcode is left out, but extra codes are added unless they
                // equal the main barcode.
                if (main.Length > 0 && !IsDupBarcode(main)) rule.Codes.Add(main);
                if (prod.Codes != null)
                {
                    for (int i = 0; i < prod.Codes.Length; i++)
                    {
                        string code = (prod.Codes[i] ?? "").Trim();
                        if (code.Length > 0 && !SameCode(code, main)) rule.Codes.Add(code);
                    }
                }
                string sc = (prod.ShortCode ?? "").Trim();
                // The short code is kept separately only when it differs from the main barcode and
                // is not already a rule code.
                if (sc.Length > 0 && !SameCode(sc, main) && !rule.Codes.Contains(sc)) rule.ShortCode = sc;
            }
            SoldSplitCuts(mine, rule);

            HashSet<string> ids = rule.Ids;
            // Returns true when a sold pid belongs to another product: either it merges into a
            // root outside ids, or it is a live catalogue product that is not one of ours. It uses
            // the merge map captured now but reads the product index at call time.
            rule.PidElsewhere = pid =>
            {
                string root = SoldMergeResolve(merges, pid);
                if (ids.Contains(root)) return false;
                if (root != pid) return true;
                lock (_prodIdxLock)
                {
                    ProdLite p;
                    if (_prodById == null || !_prodById.TryGetValue(pid, out p)) return false;
                    return p != null && !p.Gone;
                }
            };
            string mineSc = rule.ShortCode;
            // Returns true when this short code is also used by another live product: as its main
            // barcode, as the code owner, or in the sharers list.
            rule.ShortShared = () =>
            {
                if (mineSc.Length == 0) return false;
                lock (_prodIdxLock)
                {
                    ProdLite hit;
                    if (_prodByBc != null && _prodByBc.TryGetValue(mineSc, out hit) && hit != null && !hit.Gone
                        && SameCode(hit.Barcode, mineSc) && !ids.Contains(hit.Id.ToString(CultureInfo.InvariantCulture)))
                        return true;
                    ProdLite owner = CodeOwnerLocked(mineSc);
                    if (owner != null && !owner.Gone && !ids.Contains(owner.Id.ToString(CultureInfo.InvariantCulture)))
                        return true;
                    List<ProdLite> sharers = ShortSharersLocked(mineSc);
                    for (int i = 0; i < sharers.Count; i++)
                    {
                        if (sharers[i] != null && !ids.Contains(sharers[i].Id.ToString(CultureInfo.InvariantCulture)))
                            return true;
                    }
                }
                return false;
            };
            return rule;
        }

        // Sold-items meta: ids no longer in the catalogue, short codes shared by
        // several products, duplicate barcodes, and each product's extra codes.
        private string SoldMetaJsonPart()
        {
            // Before the sold aggregate exists, a background rescan is started and only a
            // not-ready flag is returned. The leading comma lets the fragment be appended to an
            // outer JSON object.
            if (_soldAll == null)
            {
                try { SoldRescanInBackground(); }
                catch { }
                return ",\"soldReady\":false";
            }
            var soldIds = new HashSet<string>(StringComparer.Ordinal);
            // Ids compare exactly but codes ignore case, so "ab1" and "AB1" count as one sold
            // code.
            var soldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys are copied under `_soldAllLock` first, so that lock and `_prodIdxLock` are
            // never held together here.
            lock (_soldAllLock)
            {
                ShopTicketSync.SupSalesAgg agg = _soldAll;
                if (agg != null)
                {
                    for (int i = 0; i < agg.KeyId.Count; i++)
                    {
                        string kid = (agg.KeyId[i] ?? "").Trim();
                        string kbc = (agg.KeyBc[i] ?? "").Trim();
                        if (kid.Length > 0 && kid != "0") soldIds.Add(kid);
                        if (kbc.Length > 0) soldCodes.Add(kbc);
                    }
                }
            }
            var dead = new List<string>();
            var users = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            var own = new StringBuilder();
            int ownCount = 0;
            lock (_prodIdxLock)
            {
                if (_prodById == null || _prodList == null) return ",\"soldReady\":false";
                foreach (string sid in soldIds)
                {
                    ProdLite p;
                    // A sold id is dead when the catalogue lacks it or marks it Gone.
                    if (!_prodById.TryGetValue(sid, out p) || p == null || p.Gone) dead.Add(sid);
                }
                for (int i = 0; i < _prodList.Count; i++)
                {
                    ProdLite p = _prodList[i];
                    if (p == null || p.Gone) continue;
                    string sc = (p.ShortCode ?? "").Trim();
                    // A short code counts only when it was sold and differs from the product's own
                    // barcode, since the barcode is counted on its own.
                    bool scSold = sc.Length > 0 && soldCodes.Contains(sc) && !SameCode(sc, p.Barcode);
                    if (scSold) SoldMetaUse(users, sc, p.Id);
                    string main = (p.Barcode ?? "").Trim();
                    // `users` maps each sold code to the product ids using it; codes with more
                    // than one id become sharedSc.
                    if (main.Length > 0 && soldCodes.Contains(main)) SoldMetaUse(users, main, p.Id);
                    StringBuilder extra = null;
                    if (p.Codes != null)
                    {
                        for (int k = 0; k < p.Codes.Length; k++)
                        {
                            string code = (p.Codes[k] ?? "").Trim();
                            if (code.Length == 0 || !soldCodes.Contains(code)) continue;
                            SoldMetaUse(users, code, p.Id);
                            if (extra == null) extra = new StringBuilder();
                            else extra.Append(',');
                            extra.Append(JsonQuoteStr(code));
                        }
                    }
                    // Adds an entry id→{"c":[sold extra codes],"s":sold short code or ""}; a
                    // product whose extra code "A1" sold and with no sold short code gives
                    // "12":{"c":["A1"],"s":""}.
                    if ((scSold || extra != null) && p.Id > 0)
                    {
                        if (ownCount++ > 0) own.Append(',');
                        own.Append('"').Append(p.Id.ToString(CultureInfo.InvariantCulture)).Append("\":{\"c\":[")
                           .Append(extra != null ? extra.ToString() : "").Append("],\"s\":")
                           .Append(JsonQuoteStr(scSold ? sc : "")).Append('}');
                    }
                }
            }
            var sb = new StringBuilder(64 + dead.Count * 8);
            sb.Append(",\"soldReady\":true,\"dead\":[");
            for (int i = 0; i < dead.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonQuoteStr(dead[i]));
            }
            sb.Append("],\"sharedSc\":[");
            int n = 0;
            foreach (KeyValuePair<string, HashSet<int>> kv in users)
            {
                // Only codes used by at least two products are listed, in lower case.
                if (kv.Value.Count <= 1) continue;
                if (n++ > 0) sb.Append(',');
                sb.Append(JsonQuoteStr(kv.Key.ToLowerInvariant()));
            }
            sb.Append("],\"dupBc\":[");
            n = 0;
            foreach (string code in soldCodes)
            {
                if (!IsDupBarcode(code)) continue;
                if (n++ > 0) sb.Append(',');
                sb.Append(JsonQuoteStr(code.ToLowerInvariant()));
            }
            sb.Append("],\"own\":{").Append(own.ToString()).Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Adds id to the set for code, creating the set on first use; adding the same id twice has
        /// no effect.
        /// </summary>
        private static void SoldMetaUse(Dictionary<string, HashSet<int>> m, string code, int id)
        {
            HashSet<int> set;
            if (!m.TryGetValue(code, out set))
            {
                set = new HashSet<int>();
                m[code] = set;
            }
            set.Add(id);
        }

        private string RptCacheFile()
        {
            return Path.Combine(_dataDir, "report-days.cache");
        }

        private HttpRes HandleReportStats(HttpReq req)
        {
            string path = req != null ? req.Path : "";
            // YmdQuery results are compared against length 10, so anything shorter is treated as
            // an absent date.
            string fromYmd = YmdQuery(QueryVal(path, "from"));
            string toYmd = YmdQuery(QueryVal(path, "to"));
            string pfrom = YmdQuery(QueryVal(path, "pfrom"));
            string pto = YmdQuery(QueryVal(path, "pto"));
            string costArg = QueryVal(path, "cost");
            bool cost = costArg == "1" || string.Equals(costArg, "true", StringComparison.OrdinalIgnoreCase);
            // A one-sided range becomes a single day, and reversed bounds are swapped; ordinal
            // comparison works because the dates are zero-padded.
            if (fromYmd.Length == 10 && toYmd.Length != 10) toYmd = fromYmd;
            if (toYmd.Length == 10 && fromYmd.Length != 10) fromYmd = toYmd;
            if (fromYmd.Length == 10 && string.CompareOrdinal(fromYmd, toYmd) > 0)
            {
                string tmp = fromYmd;
                fromYmd = toYmd;
                toYmd = tmp;
            }
            // For the comparison period, a missing pto takes pfrom, but a missing pfrom clears
            // both, which turns the comparison off.
            if (pfrom.Length == 10 && pto.Length != 10) pto = pfrom;
            if (pfrom.Length != 10 || pto.Length != 10)
            {
                pfrom = "";
                pto = "";
            }
            if (pfrom.Length == 10 && string.CompareOrdinal(pfrom, pto) > 0)
            {
                string tmp = pfrom;
                pfrom = pto;
                pto = tmp;
            }
            // A non-empty list selects the paged list output instead of the summary JSON.
            string list = (QueryVal(path, "list") ?? "").Trim().ToLowerInvariant();
            int off = 0;
            int count = 50;
            // A failed parse leaves off at 0. The count defaults to 50 when missing or below 1 and
            // is capped at 200, so n=500 gives 200 and n=0 gives 50.
            int.TryParse(QueryVal(path, "off") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out off);
            if (!int.TryParse(QueryVal(path, "n") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) count = 50;
            if (off < 0) off = 0;
            if (count < 1) count = 50;
            if (count > 200) count = 200;

            // The thread runs at lower priority while the report is built; the finally block
            // restores the saved priority even on error.
            ThreadPriority prio = ThreadPriority.Normal;
            try
            {
                prio = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }
            catch { }
            try
            {
                // `_rptGate` lets only one refresh-and-build run at a time.
                lock (_rptGate)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    int scanned;
                    bool fresh = RptRefreshDays(out scanned);
                    long refreshMs = sw.ElapsedMilliseconds;
                    // A failed refresh still serves the previously cached days; an error is
                    // returned only when no cache exists.
                    if (!fresh && _rptDays == null) return Json(200, "{\"ok\":false,\"error\":\"sales_read\"}");
                    Dictionary<string, RptDay> live = RptLiveOverlay();
                    string body = list.Length > 0
                        ? RptBuildList(list, fromYmd, toYmd, cost, off, count, live, sw)
                        : RptBuildJson(fromYmd, toYmd, pfrom, pto, cost, live, scanned, refreshMs, sw);
                    return Json(200, body);
                }
            }
            catch (Exception ex)
            {
                // Exceptions still return HTTP 200, with ok false and the exception type and
                // message.
                return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name + ": " + ex.Message) + "}");
            }
            finally
            {
                try { Thread.CurrentThread.Priority = prio; }
                catch { }
            }
        }

        // Report streaming scanner. Hands every `{...}` object opened at depth 3
        // of the sales stream to `fn`, following string/escape/depth rules
        // (numbers are never tracked, so an object starts on the 2 -> 3
        // transition and is emitted on the 3 -> 2 transition). Returns false on
        // depth underflow, an object over 64 MB, or an unterminated object.
        private static bool RptStreamObjects(Stream fs, RptObjFn fn)
        {
            // Reads 1 MiB pages; the object buffer starts at 64 KiB and doubles as needed.
            byte[] page = new byte[1048576];
            byte[] obj = new byte[65536];
            int objLen = 0;
            int depth = 0;
            bool inStr = false;
            bool esc = false;
            bool inObj = false;
            long objStart = 0L;
            long pageStart = 0L;
            int read;
            while ((read = fs.Read(page, 0, page.Length)) > 0)
            {
                for (int k = 0; k < read; k++)
                {
                    byte c = page[k];
                    // Bytes are copied before the state is updated, so the opening and closing
                    // braces are both part of the captured object.
                    if (inObj)
                    {
                        if (objLen == obj.Length)
                        {
                            if (obj.Length >= 67108864) return false;
                            Array.Resize(ref obj, obj.Length * 2);
                        }
                        obj[objLen++] = c;
                    }
                    // Inside a string, a backslash causes the next byte to be ignored, so \" does
                    // not end the string, and braces inside strings never change depth.
                    if (inStr)
                    {
                        if (esc) esc = false;
                        else if (c == 92) esc = true;                   // '\\'
                        else if (c == 34) inStr = false;                // '"'
                    }
                    else if (c == 34)
                    {
                        inStr = true;
                    }
                    else if (c == 123 || c == 91)                       // '{' '['
                    {
                        depth++;
                        // Objects nested deeper are copied as part of the depth-3 object but are
                        // never emitted on their own.
                        if (depth == 3 && c == 123 && !inObj)
                        {
                            inObj = true;
                            // objStart is an absolute offset in the stream, built from the running
                            // page offset.
                            objStart = pageStart + k;
                            obj[0] = c;
                            objLen = 1;
                        }
                    }
                    else if (c == 125 || c == 93)                       // '}' ']'
                    {
                        depth--;
                        if (depth < 0) return false;
                        if (inObj && depth == 2)
                        {
                            inObj = false;
                            // The same buffer is reused for the next object, so the callback must
                            // copy any bytes it keeps.
                            fn(objStart, obj, objLen);
                        }
                    }
                }
                pageStart += read;
            }
            // Success requires balanced nesting at end of stream and no object left open.
            return depth == 0 && !inObj;
        }

        // First occurrence of pat in b[0,len); -1 if absent.
        static int RptIndexOf(byte[] b, int len, byte[] pat)
        {
            // A plain byte-by-byte search; when pat is longer than len, last is negative and -1 is
            // returned.
            int last = len - pat.Length;
            byte p0 = pat[0];
            for (int i = 0; i <= last; i++)
            {
                if (b[i] != p0) continue;
                int k = 1;
                for (; k < pat.Length && b[i + k] == pat[k]; k++) { }
                if (k == pat.Length) return i;
            }
            return -1;
        }

        // "YYYY-MM-DD" at the created_at value, or "" when the object has none
        // or the value is malformed.
        static string RptYmdOf(byte[] b, int len)
        {
            // The first key pattern is tried first and the alternate only when it is absent.
            int p = RptIndexOf(b, len, RptPatCreated);
            int plen = RptPatCreated.Length;
            if (p < 0) { p = RptIndexOf(b, len, RptPatCreated2); plen = RptPatCreated2.Length; }
            if (p < 0) return "";
            p += plen;
            // The scan skips to the colon after the key, then any spaces or tabs, and requires an
            // opening quote.
            for (; p < len && b[p] != 58; p++) { }                      // ':'
            p++;
            for (; p < len && (b[p] == 32 || b[p] == 9); p++) { }
            if (p >= len || b[p] != 34) return "";                      // '"'
            p++;
            if (p + 10 > len) return "";
            // The ten characters must be digits with '-' at positions 4 and 7; month and day
            // values are not range-checked.
            for (int i = 0; i < 10; i++)
            {
                byte c = b[p + i];
                if (i == 4 || i == 7) { if (c != 45) return ""; }
                else if (c < 48 || c > 57) return "";
            }
            return Encoding.ASCII.GetString(b, p, 10);
        }

        // FNV-1a 64-bit, the content key of a sale.
        static ulong RptHash(byte[] b, int start, int len)
        {
            // The hash starts from the FNV-1a 64-bit offset basis, and each byte is XORed in
            // before multiplying by the FNV prime; the multiplication wraps modulo 2^64 in
            // unchecked arithmetic, and equal byte ranges always give equal keys.
            ulong h = 14695981039346656037UL;
            int end = start + len;
            for (int i = start; i < end; i++)
            {
                h ^= b[i];
                h *= 1099511628211UL;
            }
            return h;
        }
    }
}

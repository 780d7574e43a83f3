/*
 * Serves several file-backed HTTP operations under the store directory: stocktake history (list,
 * fetch one row, append), a per-day scan log posted by devices, per-device "setpw" clear flags,
 * and per-supplier Excel column maps. The stocktake history GET and POST handlers first dispatch
 * on the "op" query value to the scan log and setpw handlers. The scan log fields _scanLogDay,
 * _scanLogUids and _scanLogBy form an in-memory index of today's jsonl file; they are rebuilt when
 * the local date changes and are read and written only under _scanLogLock. Rows added to
 * _stkMoment by StkMomentNote are consumed by StkMomentTake when a history object is appended,
 * which rewrites the matching items' before and after values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Marks each matching inbox entry of this shop that is not yet Undone; Rec matches key, a
        /// non-empty id, or the text after a "po-id-" prefix, so key "po-id-42" also matches Rec
        /// "42". Matched entries get Undone set, so a repeated call finds nothing and sends
        /// nothing.
        /// </summary>
        private void PvChainMark(string key, string id)
        {
            string role = CsRole();
            // An empty role stops the method before any inbox entry is touched.
            if (role.Length == 0) return;
            // A null shop becomes "", which then matches only entries whose Shop is "".
            string shop = ChainMyShop() ?? "";
            List<CsInb> hits = new List<CsInb>();
            // The scan and the dirty flag are updated under _csLock; saving and sending happen
            // after the lock is released.
            lock (_csLock)
            {
                CsInbEnsureLoadedLocked();
                foreach (CsInb e in _csInb)
                {
                    if (e.Shop != shop || e.Undone) continue;
                    if (e.Rec == key || (id.Length > 0 && e.Rec == id)
                        || (key.StartsWith("po-id-", StringComparison.Ordinal) && e.Rec == key.Substring(6)))
                    {
                        e.Undone = true;
                        e.Done = true;
                        e.UndoErr = "";
                        hits.Add(e);
                    }
                }
                // The dirty flag is raised only when at least one entry changed.
                if (hits.Count > 0) _csInbDirty = true;
            }
            if (hits.Count == 0) return;
            CsInbSave();
            // The "hq" role broadcasts all hits in one call; any other role sends each entry to hq
            // as its own "inb" message.
            if (role == "hq")
            {
                CsInbBroadcast(hits, null);
                return;
            }
            foreach (CsInb e in hits)
            {
                // The payload is a fragment that begins with ,"e": rather than a complete JSON
                // object.
                StringBuilder sb = new StringBuilder(",\"e\":");
                CsInbJson(sb, e, false);
                CsSendToHq("inb", sb.ToString());
            }
        }

        private string StocktakeHistoryFile()
        {
            return Path.Combine(StoreDir(), "stocktake-history.json");
        }

        /// <summary>
        /// Handles GET requests. With a uid it returns one stored row wrapped as
        /// {"ok":true,"row":...}; without a uid it returns every row plus the count n.
        /// </summary>
        private HttpRes HandleStocktakeHistoryGet(HttpReq req)
        {
            string u = req != null ? req.Path : "";
            string op = QueryVal(u, "op");
            if (op == "scanlog") return HandleScanLogGet(req);
            if (op == "setpw" || op == "setpw-list") return HandleSetPw(req, op);
            string uid = QueryVal(u, "uid");
            string file = StocktakeHistoryFile();
            if (uid.Length > 0)
            {
                int st;
                byte[] row;
                // The read runs under _stocktakeHistLock, the same lock that guards Append. A
                // status of 2 is reported as a read error.
                lock (_stocktakeHistLock) { row = StocktakeHist.One(file, uid, out st); }
                if (st == 2) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                // A row shorter than 2 bytes cannot hold a JSON value, so it is reported as
                // missing.
                if (row == null || row.Length < 2) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
                byte[] head = Encoding.UTF8.GetBytes("{\"ok\":true,\"row\":");
                // The bytes are spliced together rather than decoded: a 17-byte head, the row, and
                // '}'. A 100-byte row gives a 118-byte buffer with '}' at index 117.
                byte[] ob = new byte[head.Length + row.Length + 1];
                Buffer.BlockCopy(head, 0, ob, 0, head.Length);
                Buffer.BlockCopy(row, 0, ob, head.Length, row.Length);
                ob[ob.Length - 1] = (byte)'}';
                return new HttpRes(200, "application/json; charset=utf-8", ob);
            }
            int ls;
            List<string> rows;
            lock (_stocktakeHistLock) { rows = StocktakeHist.List(file, out ls); }
            if (ls == 2) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            if (rows == null) rows = new List<string>();
            // Any failure while decorating is swallowed, so the listing still returns with
            // undecorated rows.
            try { MermaHistDecorate(rows, req); }
            catch { }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"n\":").Append(rows.Count).Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Rows are appended verbatim as JSON text, separated by commas.
                sb.Append(rows[i]);
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Handles POST requests. Outside the dispatched ops it slices one object and its key from
        /// the body, skips objects with no items, applies moment values, and appends under the
        /// history lock with duplicate detection by key.
        /// </summary>
        private HttpRes HandleStocktakeHistory(HttpReq req)
        {
            string op = QueryVal(req != null ? req.Path : "", "op");
            if (op == "scanlog") return HandleScanLogPost(req);
            if (op == "setpw-clear" || op == "setpw-done") return HandleSetPw(req, op);
            string key;
            byte[] obj = StocktakeHist.SliceObject(req != null ? req.Body : null, out key);
            if (obj == null) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            // An object with zero items is answered with ok and "skipped", and nothing is written.
            if (StocktakeHist.ItemCount(obj) == 0) return Json(200, "{\"ok\":true,\"skipped\":\"empty\"}");
            // On failure the original object is kept. Moment rows taken during the fix stay marked
            // used even if the append below fails or reports a duplicate.
            try { obj = StkHistFixMoment(obj); }
            catch { }
            bool dup = false;
            bool ok;
            lock (_stocktakeHistLock)
            {
                // QxStkNote runs only for a newly written object. It runs inside the lock, so
                // notes follow append order.
                ok = StocktakeHist.Append(StocktakeHistoryFile(), obj, key, out dup);
                if (ok && !dup)
                {
                    try { QxStkNote(obj); }
                    catch { }
                }
            }
            if (!ok) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
            if (dup) return Json(200, "{\"ok\":true,\"dup\":true}");
            return Json(200, "{\"ok\":true}");
        }

        private string ScanLogDir()
        {
            return Path.Combine(StoreDir(), "stk-scanlog");
        }

        // 識別子だけ通す（制御文字・JSON片の混入防止）
        private static string ScanLogClean(string s, int max)
        {
            // A value that is empty, longer than max, or contains any character outside
            // [0-9A-Za-z-_.:+/] becomes "". Such values are rejected, not truncated: "AB-1"
            // passes, while "A B" returns "".
            s = (s ?? "").Trim();
            if (s.Length == 0 || s.Length > max) return "";
            foreach (char ch in s)
            {
                bool ok = ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z'
                    || ch == '-' || ch == '_' || ch == '.' || ch == ':' || ch == '+' || ch == '/';
                if (!ok) return "";
            }
            return s;
        }

        // 今日の <day>.jsonl を再読して uid 一意化/参照索引を構築（ロック内）
        private void ScanLogEnsureDay()
        {
            // The day uses local time, so the log file rolls over at local midnight. The index is
            // rebuilt only when the day changes or has never been built.
            string day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (day == _scanLogDay && _scanLogBy != null) return;
            _scanLogDay = day;
            // State is reset before the file is read, so a missing or unreadable file leaves an
            // empty index for the day.
            _scanLogUids = new HashSet<string>(StringComparer.Ordinal);
            _scanLogBy = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            string f = Path.Combine(ScanLogDir(), day + ".jsonl");
            try
            {
                if (!File.Exists(f)) return;
                // The share flags let other readers and writers keep the file open during the
                // rebuild; the text is read as UTF-8 without a BOM.
                using (StreamReader r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)))
                {
                    string ln;
                    while ((ln = r.ReadLine()) != null) ScanLogIndex(ln.Trim());
                }
            }
            catch { }
        }

        /// <summary>
        /// The first line seen for a uid wins, and later lines with that uid are ignored. A line is
        /// filed under both its id key and its bc key, so pid 5 with bc "X1" lands in the buckets
        /// "id:5" and "bc:x1". This must run under _scanLogLock after ScanLogEnsureDay.
        /// </summary>
        private void ScanLogIndex(string line)
        {
            // Blank lines and lines that do not start with '{' are skipped.
            if (line.Length < 2 || line[0] != '{') return;
            string uid = ShopTicketSync.JsonStr(line, "uid");
            if (uid.Length == 0 || !_scanLogUids.Add(uid)) return;
            string bc = ShopTicketSync.JsonStr(line, "bc");
            // The pid is read raw with quotes trimmed, so both 5 and "5" give "id:5".
            string idKey = ScanLogKey("", ShopTicketSync.JsonBare(line, "pid").Trim().Trim('"'));
            string bcKey = ScanLogKey(bc, "");
            string[] keys = new string[] { idKey, bcKey };
            foreach (string key in keys)
            {
                if (key.Length == 0) continue;
                List<string> g;
                if (!_scanLogBy.TryGetValue(key, out g))
                {
                    g = new List<string>();
                    _scanLogBy[key] = g;
                }
                g.Add(line);
            }
        }

        /// <summary>
        /// A positive pid takes precedence over the barcode, and barcodes are lowercased.
        /// ("ABC","12") gives "id:12", ("ABC","0") gives "bc:abc", and two empty inputs give "".
        /// </summary>
        private static string ScanLogKey(string bc, string pid)
        {
            long id;
            if (long.TryParse(pid ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                return "id:" + id.ToString(CultureInfo.InvariantCulture);
            bc = (bc ?? "").Trim().ToLowerInvariant();
            if (bc.Length <= 0) return "";
            return "bc:" + bc;
        }

        // POST ?op=scanlog&d=<端末>  Body {"rows":[{uid,bc,pid,q,t,dev}…]}
        private HttpRes HandleScanLogPost(HttpReq req)
        {
            // Entries are found by scanning for braces after "rows": each entry runs from a '{' to
            // the next '}', so only flat objects parse as whole entries.
            string body = req != null && req.Body != null ? Encoding.UTF8.GetString(req.Body) : "";
            // The device named in the "d" query value is used for rows that carry no valid "dev"
            // field of their own.
            string dev = ScanLogClean(QueryVal(req != null ? req.Path : "", "d"), ProdCodeMaxLen);
            int i0 = body.IndexOf("\"rows\"", StringComparison.Ordinal);
            if (i0 < 0) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            i0 = body.IndexOf('[', i0);
            if (i0 < 0) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            List<string> rows = new List<string>();
            // Milliseconds since the Unix epoch in UTC. This is the default for a missing t and is
            // stored as "at", the receive time, on every row.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            int p = i0 + 1;
            // At most 200 rows are accepted per request; rejected entries do not count toward the
            // limit.
            while (p < body.Length && rows.Count < 200)
            {
                int a = body.IndexOf('{', p);
                if (a < 0) break;
                int b = body.IndexOf('}', a);
                if (b < 0) break;
                string e = body.Substring(a, b - a + 1);
                p = b + 1;
                string uid = ScanLogClean(ShopTicketSync.JsonStr(e, "uid"), ProdCodeMaxLen);
                string bc = ScanLogClean(ShopTicketSync.JsonStr(e, "bc"), 64);
                long pid;
                if (!long.TryParse(ShopTicketSync.JsonBare(e, "pid").Trim().Trim('"'),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || pid < 0) pid = 0;
                double q;
                // The q field is required: a value that is missing, NaN, infinite, or larger than
                // 10,000,000 in magnitude drops the entry.
                if (!double.TryParse(ShopTicketSync.JsonBare(e, "q").Trim().Trim('"'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out q)
                        || double.IsNaN(q) || double.IsInfinity(q) || Math.Abs(q) > 10000000) continue;
                long t;
                if (!long.TryParse(ShopTicketSync.JsonBare(e, "t").Trim().Trim('"'),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out t) || t <= 0) t = now;
                string row = ScanLogClean(ShopTicketSync.JsonStr(e, "dev"), ProdCodeMaxLen);
                if (row.Length == 0) row = dev;
                // A row needs a uid plus either a barcode or a positive pid.
                if (uid.Length == 0 || (bc.Length == 0 && pid == 0)) continue;
                // Each row is rebuilt only from the cleaned fields. q keeps at most three
                // decimals, so 1.23456 is stored as 1.235.
                rows.Add("{\"uid\":\"" + uid + "\",\"bc\":\"" + bc + "\",\"pid\":"
                    + pid.ToString(CultureInfo.InvariantCulture) + ",\"q\":"
                    + q.ToString("0.###", CultureInfo.InvariantCulture) + ",\"t\":"
                    + t.ToString(CultureInfo.InvariantCulture) + ",\"at\":"
                    + now.ToString(CultureInfo.InvariantCulture) + ",\"dev\":\"" + row + "\"}");
            }
            int added = 0;
            lock (_scanLogLock)
            {
                ScanLogEnsureDay();
                StringBuilder sb = new StringBuilder();
                List<string> fresh = new List<string>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                for (int k = 0; k < rows.Count; k++)
                {
                    string uid = ShopTicketSync.JsonStr(rows[k], "uid");
                    // A uid is skipped if it is already in today's file or repeats within this
                    // request.
                    if (_scanLogUids.Contains(uid) || !seen.Add(uid)) continue;
                    fresh.Add(rows[k]);
                    sb.Append(rows[k]).Append('\n');
                }
                if (fresh.Count > 0)
                {
                    try
                    {
                        // The whole batch is written in one append to today's file.
                        Directory.CreateDirectory(ScanLogDir());
                        byte[] ob = new UTF8Encoding(false).GetBytes(sb.ToString());
                        using (FileStream fs = new FileStream(
                            Path.Combine(ScanLogDir(), _scanLogDay + ".jsonl"), FileMode.Append,
                            FileAccess.Write, FileShare.Read))
                        {
                            fs.Write(ob, 0, ob.Length);
                        }
                    }
                    catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                    // The index is updated only after a successful write, so after a failed write
                    // a retry with the same uids is still accepted.
                    for (int k = 0; k < fresh.Count; k++) ScanLogIndex(fresh[k]);
                    added = fresh.Count;
                }
            }
            // n counts only newly stored rows, so resending the same batch returns n 0.
            return Json(200, "{\"ok\":true,\"n\":" + added.ToString(CultureInfo.InvariantCulture) + "}");
        }

        // GET ?op=scanlog&bc=<商品コード>[&pid=]  → その商品を見た履歴（直近500件）
        private HttpRes HandleScanLogGet(HttpReq req)
        {
            string u = req != null ? req.Path : "";
            string bc = QueryVal(u, "bc").Trim();
            string pid = QueryVal(u, "pid").Trim();
            List<string> hits = new List<string>();
            string day;
            lock (_scanLogLock)
            {
                ScanLogEnsureDay();
                day = _scanLogDay;
                List<string> g;
                // With pid=5 and bc=X1, a line {pid:5,bc:X1} comes from the id bucket only. A line
                // with pid 0 and bc X1 is added from the bc bucket, while one with pid 7 and bc X1
                // is excluded.
                string k1 = ScanLogKey("", pid);
                if (k1.Length > 0 && _scanLogBy.TryGetValue(k1, out g)) hits.AddRange(g);
                string k2 = ScanLogKey(bc, "");
                if (k2.Length > 0 && _scanLogBy.TryGetValue(k2, out g))
                    for (int i = 0; i < g.Count; i++)
                        if (k1.Length == 0 || ScanLogNum(g[i], "pid") <= 0) hits.Add(g[i]);
            }
            // Rows are sorted ascending by the device time t, with ties broken by the receive time
            // at.
            hits.Sort(delegate(string x, string y)
            {
                int c = ScanLogNum(x, "t").CompareTo(ScanLogNum(y, "t"));
                return c != 0 ? c : ScanLogNum(x, "at").CompareTo(ScanLogNum(y, "at"));
            });
            // Only the newest 500 rows are returned, while n reports the total. With 620 hits,
            // from is 120 and rows 120 to 619 are sent.
            const int CAP = 500;
            int from = Math.Max(0, hits.Count - CAP);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"day\":\"").Append(day)
              .Append("\",\"n\":").Append(hits.Count).Append(",\"rows\":[");
            for (int i = from; i < hits.Count; i++)
            {
                if (i > from) sb.Append(',');
                sb.Append(hits[i]);
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// A missing or non-numeric field yields 0, because TryParse sets v to 0 on failure.
        /// </summary>
        private static long ScanLogNum(string line, string key)
        {
            long v;
            long.TryParse(ShopTicketSync.JsonBare(line, key).Trim().Trim('"'),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            return v;
        }

        private string SetPwFile() { return Path.Combine(StoreDir(), "setpw-clear.txt"); }

        /// <summary>
        /// Reads lines of the form key&lt;TAB&gt;value. A line without a tab becomes a key with an
        /// empty value, and a later duplicate key overwrites an earlier one. A read failure yields
        /// an empty map.
        /// </summary>
        private Dictionary<string, string> SetPwRead()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string fn = SetPwFile();
                if (!File.Exists(fn)) return m;
                foreach (string ln in File.ReadAllLines(fn, new UTF8Encoding(false)))
                {
                    int tab = ln.IndexOf('\t');
                    string k = (tab > 0 ? ln.Substring(0, tab) : ln).Trim();
                    if (k.Length > 0) m[k] = tab > 0 ? ln.Substring(tab + 1).Trim() : "";
                }
            }
            catch { }
            return m;
        }

        /// <summary>
        /// Writes to a .tmp file, then replaces or moves it over the real file so the file is
        /// swapped whole. Returns false on any exception. The callers in this code hold _setPwLock.
        /// </summary>
        private bool SetPwWrite(Dictionary<string, string> m)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in m) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                string fn = SetPwFile(), tmp = fn + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(fn)) File.Replace(tmp, fn, null); else File.Move(tmp, fn);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The ops are: "setpw-list" returns every flagged device, "setpw-clear" (owner only) flags
        /// the device named in the body, "setpw" reports whether device d is flagged, and
        /// "setpw-done" removes the flag for d.
        /// </summary>
        private HttpRes HandleSetPw(HttpReq req, string op)
        {
            string u = req != null ? req.Path : "";
            if (op == "setpw-list")
            {
                Dictionary<string, string> ml;
                lock (_setPwLock) { ml = SetPwRead(); }
                StringBuilder o = new StringBuilder("{\"ok\":true,\"devs\":[");
                bool first = true;
                // Keys are cleaned again on output, so a stored key that fails ScanLogClean is
                // listed as "".
                foreach (string k in ml.Keys) { if (!first) o.Append(','); first = false; o.Append('"').Append(ScanLogClean(k, ProdCodeMaxLen)).Append('"'); }
                return Json(200, o.Append("]}").ToString());
            }
            if (op == "setpw-clear")
            {
                if (!KbOwnerOk(KbReqUser(req))) return Json(403, "{\"ok\":false,\"error\":\"owner\"}");
                string body = req != null && req.Body != null ? Encoding.UTF8.GetString(req.Body) : "";
                string dev = ScanLogClean(ShopTicketSync.JsonStr(body, "dev"), ProdCodeMaxLen);
                if (dev.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
                bool ok;
                lock (_setPwLock)
                {
                    Dictionary<string, string> m = SetPwRead();
                    // The flag value is a UTC millisecond timestamp; flagging a device again
                    // overwrites its earlier timestamp.
                    m[dev] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                        .TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                    ok = SetPwWrite(m);
                }
                return Json(200, ok ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"write\"}");
            }
            // Both "setpw" and "setpw-done" need a d value that passes ScanLogClean.
            string d = ScanLogClean(QueryVal(u, "d"), ProdCodeMaxLen);
            if (d.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            if (op == "setpw")
            {
                bool clr; lock (_setPwLock) { clr = SetPwRead().ContainsKey(d); }
                return Json(200, clr ? "{\"ok\":true,\"clear\":true}" : "{\"ok\":true,\"clear\":false}");
            }
            if (op == "setpw-done")
            {
                // The file is rewritten only when a flag was actually removed. The response is ok
                // even if that write fails.
                lock (_setPwLock) { Dictionary<string, string> m = SetPwRead(); if (m.Remove(d)) SetPwWrite(m); }
                return Json(200, "{\"ok\":true}");
            }
            return Json(200, "{\"ok\":false,\"error\":\"op\"}");
        }

        /// <summary>
        /// Before appending, rows are dropped from the front while the oldest has aged past
        /// StkMomentKeep or the list still holds StkMomentCap or more rows. This leaves at most
        /// StkMomentCap rows after the add, because rows are appended in time order.
        /// </summary>
        private void StkMomentNote(string bc, double before, double add, double after)
        {
            bc = (bc ?? "").Trim();
            if (bc.Length == 0) return;
            DateTime now = DateTime.UtcNow;
            lock (_stkMomentLock)
            {
                int drop = 0;
                while (drop < _stkMoment.Count
                    && (now - _stkMoment[drop].At > StkMomentKeep || _stkMoment.Count - drop >= StkMomentCap))
                    drop++;
                if (drop > 0) _stkMoment.RemoveRange(0, drop);
                StkMomentRow row = new StkMomentRow();
                row.Bc = bc;
                row.Before = before;
                row.Add = add;
                row.After = after;
                row.At = now;
                _stkMoment.Add(row);
            }
        }

        /// <summary>
        /// Returns the first unused, unexpired row with the same barcode (ignoring case) and an add
        /// within 1e-6. The row is marked Used so it matches only one item. Used rows are not
        /// removed here; they age out in StkMomentNote. With no match it returns false with before
        /// and after set to 0.
        /// </summary>
        private bool StkMomentTake(string bc, double add, out double before, out double after)
        {
            before = 0d;
            after = 0d;
            bc = (bc ?? "").Trim();
            if (bc.Length == 0) return false;
            DateTime now = DateTime.UtcNow;
            lock (_stkMomentLock)
            {
                for (int i = 0; i < _stkMoment.Count; i++)
                {
                    StkMomentRow row = _stkMoment[i];
                    if (row.Used || now - row.At > StkMomentKeep || Math.Abs(row.Add - add) > 1e-06
                        || !string.Equals(row.Bc, bc, StringComparison.OrdinalIgnoreCase)) continue;
                    row.Used = true;
                    before = row.Before;
                    after = row.After;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A comma is added first whenever sb already has content, so sb should hold only rows. The
        /// id is omitted when it is 0 or less.
        /// </summary>
        private static void StkMomentRowJson(StringBuilder sb, string bc, long id, double before, double add, double after)
        {
            if (sb.Length > 0) sb.Append(',');
            sb.Append("{\"barcode\":").Append(PrinterBridge.JsonQuote(bc ?? ""));
            if (id > 0) sb.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"before\":").Append(NumInv(before));
            sb.Append(",\"add\":").Append(NumInv(add));
            sb.Append(",\"after\":").Append(NumInv(after)).Append('}');
        }

        /// <summary>
        /// Rewrites "items" entries that have a barcode and a numeric add, setting before, after
        /// and hostMoment=1 from a matching moment. Untouched byte ranges are copied through, and
        /// the original array is returned when nothing changed.
        /// </summary>
        private byte[] StkHistFixMoment(byte[] obj)
        {
            if (obj == null || obj.Length < 2) return obj;
            List<int> starts = new List<int>();
            List<int> ends = new List<int>();
            List<string> items;
            try { items = ShopTicketSync.ObjectsInArrayWithPos(obj, "items", starts, ends); }
            catch { return obj; }
            // Positions must pair one-to-one with the items; otherwise the object is returned
            // unchanged.
            if (items == null || items.Count == 0 || starts.Count != items.Count) return obj;
            MemoryStream ms = new MemoryStream(obj.Length + 64);
            int copied = 0;
            bool changed = false;
            for (int i = 0; i < items.Count; i++)
            {
                string item = items[i];
                string bc = PrinterBridge.JsonStr(item, "barcode").Trim();
                string addText = JsonNumber(item, "add");
                double add, before, after;
                if (bc.Length == 0 || addText.Length == 0
                    || !double.TryParse(addText, NumberStyles.Float, CultureInfo.InvariantCulture, out add)) continue;
                // An item with counted false and no excelQty is left as is and does not consume a
                // moment.
                if (ShopTicketSync.JsonBare(item, "counted") == "false" && JsonNumber(item, "excelQty").Length == 0) continue;
                if (!StkMomentTake(bc, add, out before, out after)) continue;
                string fixedItem = PutJsonNumber(PutJsonNumber(item, "before", NumInv(before)), "after", NumInv(after));
                fixedItem = PutJsonNumber(fixedItem, "hostMoment", "1");
                // Copies the bytes between the previous item and this item's start; ends[i] is
                // inclusive. For an item at 10 to 29 with copied 0, bytes 0 to 9 are written and
                // copied becomes 30.
                ms.Write(obj, copied, starts[i] - copied);
                byte[] nb = Encoding.UTF8.GetBytes(fixedItem);
                ms.Write(nb, 0, nb.Length);
                copied = ends[i] + 1;
                changed = true;
            }
            if (!changed) return obj;
            // Writes the bytes after the last rewritten item.
            ms.Write(obj, copied, obj.Length - copied);
            return ms.ToArray();
        }

        /// <summary>
        /// A key must be 1 to 40 characters drawn from [0-9A-Za-z-_], so it cannot contain dots or
        /// path separators. Any other value gives "" and the caller answers 400.
        /// </summary>
        private static string ExcelColmapKey(string sup)
        {
            if (sup == null) return "";
            sup = sup.Trim();
            if (sup.Length == 0 || sup.Length > 40) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in sup)
            {
                bool ok = ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z'
                    || ch == '-' || ch == '_';
                if (!ok) return "";
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private string ExcelColmapFile(string key)
        {
            return Path.Combine(Path.Combine(StoreDir(), "excel-colmap"), key + ".json");
        }

        /// <summary>
        /// GET returns the stored file as "entry", falling back to KbColmapEntryJson or null. POST
        /// checks the body, writes it atomically, and then notes it in the kb.
        /// </summary>
        private HttpRes HandleExcelColmap(HttpReq req, string method)
        {
            string key = ExcelColmapKey(QueryVal(req != null ? req.Path : "", "sup"));
            if (key.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"sup\"}");
            string file = ExcelColmapFile(key);
            if (method == "GET")
            {
                byte[] data = null;
                lock (ExcelColmapLock)
                {
                    try
                    {
                        if (File.Exists(file)) data = File.ReadAllBytes(file);
                    }
                    catch { return Json(200, "{\"ok\":false,\"error\":\"read\"}"); }
                }
                // A missing file, or one shorter than 2 bytes, uses the fallback; a failure in the
                // fallback gives null.
                if (data == null || data.Length < 2)
                {
                    string entry = null;
                    try { entry = KbColmapEntryJson(key); }
                    catch { entry = null; }
                    return Json(200, "{\"ok\":true,\"entry\":" + (entry ?? "null") + "}");
                }
                byte[] head = Encoding.UTF8.GetBytes("{\"ok\":true,\"entry\":");
                byte[] ob = new byte[head.Length + data.Length + 1];
                Buffer.BlockCopy(head, 0, ob, 0, head.Length);
                Buffer.BlockCopy(data, 0, ob, head.Length, data.Length);
                ob[ob.Length - 1] = (byte)'}';
                return new HttpRes(200, "application/json; charset=utf-8", ob);
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length < 2) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // Bodies over 16384 bytes are refused before any decoding.
            if (body.Length > 16384) return Json(400, "{\"ok\":false,\"error\":\"large\"}");
            string text;
            try { text = Encoding.UTF8.GetString(body).Trim(); }
            catch { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            // This check is shallow: the trimmed text must begin with '{', end with '}', and
            // contain "map".
            if (text.Length < 2 || text[0] != '{' || text[text.Length - 1] != '}'
                || text.IndexOf("\"map\"", StringComparison.Ordinal) < 0)
                return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            lock (ExcelColmapLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    WriteAtomic(file, Encoding.UTF8.GetBytes(text));
                }
                catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
            }
            // The file is already written by this point, so failures while noting it are ignored.
            try { KbNoteColmap(key, text); }
            catch { }
            return Json(200, "{\"ok\":true}");
        }

        /// <summary>
        /// The kb snapshot, journal and fix files all live in a "kb" folder under the store
        /// directory.
        /// </summary>
        private string KbDir()
        {
            return Path.Combine(StoreDir(), "kb");
        }

        private string KbSnapFile()
        {
            return Path.Combine(KbDir(), "kb.json");
        }

        private string KbJournalFile()
        {
            return Path.Combine(KbDir(), "kb-journal.jsonl");
        }

        private string KbFixFile()
        {
            return Path.Combine(KbDir(), "fix.jsonl");
        }
    }
}

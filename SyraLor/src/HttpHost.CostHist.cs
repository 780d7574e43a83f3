/*
 * Compares supplier purchase prices per barcode and switches products to a cheaper supplier.
 * _chIdx holds the latest price of each supplier for each lower-case barcode and is filled by
 * ChEnsureLoading. ChRowsJson and ChList read it to show a barcode's history or to rank products
 * whose current supplier is undercut. A switch or an undo is stored by sending importUpsert rows
 * through HandleIngest as a loopback request. Only after that succeeds is it appended to
 * cost-switch-log.jsonl and to _chLog. The methods shown take _prodIdxLock and _chLock one after
 * the other and never hold both at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>Supplier cost compare: purchase price history and supplier switches.</summary>
    public sealed partial class HttpHost
    {
        /// <summary>Latest purchase price of one barcode from one supplier.</summary>
        sealed class ChEntry
        {
            /// <summary>
            /// The price; ChList ignores entries whose cost is not above zero.
            /// </summary>
            public double Cost;
            public string At = "", Src = "";
            /// <summary>
            /// Ticks orders entries newest first and decides whether an entry is older than the
            /// configured months.
            /// </summary>
            public long Ticks;
        }
        /// <summary>
        /// suppliers.json seen through ChSupKey: key → name / code, lower-case name or alias →
        /// key. Ticks and Len are the file stamp the map was built from.
        /// </summary>
        sealed class ChSupMap
        {
            /// <summary>
            /// Ticks and Len identify the suppliers.json state the map was built from.
            /// </summary>
            public long Ticks, Len;
            public Dictionary<string, string> NameByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> CodeByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// KeyByName maps a lower-case name or alias to the supplier key.
            /// </summary>
            public Dictionary<string, string> KeyByName = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Guards _chIdx and _chLog in the methods shown here.
        /// </summary>
        private readonly object _chLock = new object();
        /// <summary>Lower-case barcode → supplier key → latest entry.</summary>
        private readonly Dictionary<string, Dictionary<string, ChEntry>> _chIdx =
            new Dictionary<string, Dictionary<string, ChEntry>>(StringComparer.Ordinal);
        /// <summary>Import ids (aid) already recorded, so a repeated import is written once.</summary>
        private readonly HashSet<string> _chAids = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _chWriteQ = new Queue<string>();
        /// <summary>Months of history that count as a current price (cost-compare.cfg months=).</summary>
        private int _chMonths = 6;
        /// <summary>
        /// The supplier map is replaced as a whole object. It is volatile so that readers on other
        /// threads see the newest reference and each reader works on a single map.
        /// </summary>
        private volatile ChSupMap _chSup = new ChSupMap();
        /// <summary>cost-switch-log.jsonl, oldest first, at most ChLogKeep entries.</summary>
        private readonly List<Dictionary<string, object>> _chLog = new List<Dictionary<string, object>>();

        // Footprint of one barcode: the latest price of each supplier, newest first.
        private string ChRowsJson(string bc, int n)
        {
            // The barcode is trimmed and lower-cased to match the keys of _chIdx.
            string art = (bc ?? "").Trim().ToLowerInvariant();
            if (art.Length == 0) return "[]";
            // Loading is only started here; until it finishes the index may be empty and the reply
            // is "[]".
            ChEnsureLoading();
            List<KeyValuePair<string, ChEntry>> rows = new List<KeyValuePair<string, ChEntry>>();
            lock (_chLock)
            {
                Dictionary<string, ChEntry> bySup;
                // The entries are copied under the lock so that sorting and formatting run without
                // holding it.
                if (_chIdx.TryGetValue(art, out bySup)) rows.AddRange(bySup);
            }
            if (rows.Count == 0) return "[]";
            // Sorting by Ticks, descending, puts the newest price first.
            rows.Sort(delegate (KeyValuePair<string, ChEntry> a, KeyValuePair<string, ChEntry> b) { return b.Value.Ticks.CompareTo(a.Value.Ticks); });
            ChSupMap map = ChSuppliers();
            long since = ChSinceTicks();
            StringBuilder sb = new StringBuilder("[");
            // n caps the rows, so an n of zero or less gives "[]".
            for (int i = 0; i < rows.Count && i < n; i++)
            {
                ChEntry e = rows[i].Value;
                if (i > 0) sb.Append(',');
                sb.Append("{\"sup\":").Append(JsonQuote(ChSupCode(map, rows[i].Key)))
                  .Append(",\"name\":").Append(JsonQuote(ChSupName(map, rows[i].Key, "")))
                  .Append(",\"cost\":").Append(PaNum(e.Cost))
                  .Append(",\"at\":").Append(JsonQuote(e.At))
                  .Append(",\"src\":").Append(JsonQuote(e.Src));
                // An entry older than the configured months no longer counts as a current price.
                if (e.Ticks < since) sb.Append(",\"old\":true");
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        // Products whose current supplier costs more than another supplier in the history.
        private HttpRes ChList(HttpReq req)
        {
            int lim = 200;
            // A failed parse sets lim to 0, which the next line turns into 200, as does any value
            // above 2000. For example, n=abc and n=5000 both give 200.
            int.TryParse(QueryVal(req.Path, "n") ?? "200", NumberStyles.Integer, CultureInfo.InvariantCulture, out lim);
            if (lim <= 0 || lim > 2000) lim = 200;
            int months = ChMonths();
            ChEnsureLoading();
            // While the history is still loading, the reply is an empty list with loading:true
            // instead of an error.
            if (!_chReady) return Json(200, "{\"ok\":true,\"loading\":true,\"months\":" + months + ",\"total\":0,\"rows\":[]}");
            // The product index is built once on demand; an exception is swallowed and leads to
            // the 503 below.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            List<ProdLite> prods = new List<ProdLite>();
            // The products are snapshotted under the index lock. Gone products, products with no
            // barcode and products whose supplier counts as unassigned are left out.
            lock (_prodIdxLock)
            {
                if (_prodList != null)
                    foreach (ProdLite p in _prodList)
                        if (p != null && !p.Gone && !string.IsNullOrEmpty(p.Barcode) && !IsUnassignedSupplierToken(p.Supplier)) prods.Add(p);
            }
            ChSupMap map = ChSuppliers();
            long since = ChSinceTicks();
            List<KeyValuePair<double, string>> found = new List<KeyValuePair<double, string>>();
            lock (_chLock)
            {
                foreach (ProdLite p in prods)
                {
                    Dictionary<string, ChEntry> bySup;
                    if (!_chIdx.TryGetValue(p.Barcode.Trim().ToLowerInvariant(), out bySup)) continue;
                    // A product whose supplier maps to no key cannot be compared and is skipped.
                    string aKey = ChProdSupKey(map, p.Supplier);
                    if (aKey.Length == 0) continue;
                    double aCost; string aAt, aFrom;
                    // The product has to have a current price from its own supplier; otherwise
                    // there is nothing to compare against.
                    if (!ChCurPrice(bySup, aKey, p.Cost, since, out aCost, out aAt, out aFrom)) continue;
                    string bKey = ""; ChEntry best = null;
                    foreach (KeyValuePair<string, ChEntry> kv in bySup)
                    {
                        // Only other suppliers with a price inside the window and a cost above
                        // zero compete. The negated test also rejects NaN.
                        if (kv.Key == aKey || kv.Value.Ticks < since || !(kv.Value.Cost > 0)) continue;
                        // The cheapest competing supplier wins, and on a tie the first one met is
                        // kept.
                        if (best == null || kv.Value.Cost < best.Cost) { best = kv.Value; bKey = kv.Key; }
                    }
                    // Only a saving of more than 0.00001 is listed, the same margin as ChCompare.
                    if (best == null || !(best.Cost < aCost - 1e-5)) continue;
                    StringBuilder sb = new StringBuilder(320);
                    sb.Append("{\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"bc\":").Append(JsonQuote(p.Barcode.Trim()))
                      .Append(",\"name\":").Append(JsonQuote(p.NameEs.Length > 0 ? p.NameEs : p.Name))
                      .Append(",\"nameZh\":").Append(JsonQuote(p.NameZh ?? ""))
                      .Append(",\"aSup\":").Append(JsonQuote(ChSupCode(map, aKey)))
                      .Append(",\"aName\":").Append(JsonQuote(ChSupName(map, aKey, p.Supplier)))
                      .Append(",\"aCost\":").Append(PaNum(aCost))
                      .Append(",\"aAt\":").Append(JsonQuote(aAt))
                      .Append(",\"aFrom\":").Append(JsonQuote(aFrom))
                      .Append(",\"bSup\":").Append(JsonQuote(ChSupCode(map, bKey)))
                      .Append(",\"bName\":").Append(JsonQuote(ChSupName(map, bKey, "")))
                      .Append(",\"bCost\":").Append(PaNum(best.Cost))
                      .Append(",\"bAt\":").Append(JsonQuote(best.At))
                      .Append(",\"pct\":").Append(ChPct(best.Cost, aCost))
                      .Append('}');
                    // Rows are ranked by the saving per unit.
                    found.Add(new KeyValuePair<double, string>(aCost - best.Cost, sb.ToString()));
                }
            }
            // Rows are sorted by saving, largest first. total counts every match, while rows holds
            // at most lim of them.
            found.Sort(delegate (KeyValuePair<double, string> a, KeyValuePair<double, string> b) { return b.Key.CompareTo(a.Key); });
            StringBuilder o = new StringBuilder();
            o.Append("{\"ok\":true,\"months\":").Append(months).Append(",\"total\":").Append(found.Count).Append(",\"rows\":[");
            for (int i = 0; i < found.Count && i < lim; i++) { if (i > 0) o.Append(','); o.Append(found[i].Value); }
            o.Append("]}");
            return Json(200, o.ToString());
        }

        // Reads cost-switch-log.jsonl once; an {"undo":sid} line marks that switch undone.
        private void ChEnsureLogLocked()
        {
            // The flag is set before reading, so a read that fails part-way is not retried and
            // _chLog keeps whatever was read.
            if (_chLogLoaded) return;
            _chLogLoaded = true;
            try
            {
                string f = ChLogFile();
                if (!File.Exists(f)) return;
                Dictionary<string, Dictionary<string, object>> bySid = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Blank lines and lines that are not JSON objects are skipped.
                    if (line.Length < 2 || line[0] != '{') continue;
                    Dictionary<string, object> e = WsParse(line) as Dictionary<string, object>;
                    if (e == null) continue;
                    string undo = WsStr(e, "undo");
                    if (undo.Length > 0)
                    {
                        Dictionary<string, object> t;
                        // An undo line only affects a switch read earlier in the file; an undo for
                        // an unknown sid is dropped.
                        if (bySid.TryGetValue(undo, out t)) { t["undone"] = true; t["undoAt"] = WsStr(e, "at"); t["undoBy"] = WsStr(e, "by"); }
                        continue;
                    }
                    string sid = WsStr(e, "sid");
                    // Entries with no sid are ignored, and for a repeated sid the first entry is
                    // kept.
                    if (sid.Length == 0 || bySid.ContainsKey(sid)) continue;
                    bySid[sid] = e;
                    _chLog.Add(e);
                }
                // Only the newest ChLogKeep entries stay in memory.
                if (_chLog.Count > ChLogKeep) _chLog.RemoveRange(0, _chLog.Count - ChLogKeep);
            }
            catch { }
        }

        /// <summary>
        /// Serialises one log entry with WsWrite; the same text is used as the file line and as the
        /// reply row.
        /// </summary>
        private static string ChSwitchJson(Dictionary<string, object> e)
        {
            StringBuilder sb = new StringBuilder(256);
            WsWrite(sb, e);
            return sb.ToString();
        }

        // Switches the ticked products to another supplier and cost: {"sup":..,"rows":[{bc,id,cost,sup?}]}.
        private HttpRes ChSwitchOp(string body, HttpReq req)
        {
            // The top-level sup is the default for every row that names no supplier of its own.
            string supAll = PaGet(body, "sup").Trim();
            List<string> rows = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(body ?? ""), "rows");
            if (rows == null || rows.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"rows\"}");
            // More than 2000 rows is rejected outright instead of being cut short.
            if (rows.Count > 2000) return Json(400, "{\"ok\":false,\"error\":\"rows\"}");
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            ChSupMap map = ChSuppliers();
            string by = req != null ? (req.UserName ?? "").Trim() : "";
            string at = ChNowIso();
            string nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            List<string> ups = new List<string>();
            List<Dictionary<string, object>> made = new List<Dictionary<string, object>>();
            long seq = DateTime.Now.Ticks;
            lock (_prodIdxLock)
            {
                foreach (string row in rows)
                {
                    string sup = PaGet(row, "sup").Trim();
                    if (sup.Length == 0) sup = supAll;
                    string toKey = ChSupKey(sup);
                    double cost = PaParse(PaGet(row, "cost"));
                    // A row is skipped silently when its supplier has no key or its cost is zero,
                    // negative, NaN or infinite.
                    if (toKey.Length == 0 || !(cost > 0) || double.IsInfinity(cost)) continue;
                    // An id of "0" counts as no id, so the lookup uses the barcode alone.
                    string idRaw = PaGet(row, "id"); if (idRaw == "0") idRaw = "";
                    ProdLite p = FindProdLiteLocked(PaGet(row, "bc").Trim(), idRaw);
                    if (p == null || p.Gone) continue;
                    string fromKey = ChProdSupKey(map, p.Supplier);
                    // A product already at this supplier and cost needs no switch.
                    if (fromKey == toKey && Math.Abs(p.Cost - cost) < 0.00005) continue;
                    string toCode = ChSupCode(map, toKey);
                    // When the map has no code for the key, the supplier text from the request is
                    // stored as given.
                    if (toCode.Length == 0) toCode = sup;
                    StringBuilder u = new StringBuilder(200);
                    u.Append("{\"importUpsert\":true,\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture))
                     .Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? ""));
                    if (!string.IsNullOrEmpty(p.Uid)) u.Append(",\"uid\":").Append(JsonQuote(p.Uid));
                    u.Append(",\"supplier\":").Append(JsonQuote(toCode))
                     .Append(",\"cost\":").Append(PaNum(cost))
                     .Append(",\"updatedAt\":").Append(JsonQuote(nowUtc)).Append('}');
                    ups.Add(u.ToString());
                    Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Each sid is the local clock ticks taken once per call plus the row's
                    // position, e.g. sw-(seq+0) and sw-(seq+1), so the rows of one call never
                    // share a sid.
                    e["sid"] = "sw-" + (seq + made.Count).ToString(CultureInfo.InvariantCulture);
                    e["at"] = at;
                    e["id"] = p.Id.ToString(CultureInfo.InvariantCulture);
                    e["bc"] = p.Barcode ?? "";
                    e["name"] = p.Name ?? "";
                    e["fromSup"] = p.Supplier ?? "";
                    e["fromName"] = fromKey.Length > 0 ? ChSupName(map, fromKey, p.Supplier) : "";
                    // fromSup and fromCost are what ChUndoOp restores later.
                    e["fromCost"] = p.Cost;
                    e["toSup"] = toCode;
                    e["toName"] = ChSupName(map, toKey, "");
                    e["toCost"] = cost;
                    e["by"] = by;
                    e["undone"] = false;
                    made.Add(e);
                }
            }
            // When every row was skipped, the reply is a success with n:0 and nothing is ingested
            // or logged.
            if (made.Count == 0) return Json(200, "{\"ok\":true,\"n\":0,\"rows\":[]}");
            // The products are ingested before anything is logged, so a failed ingest leaves no
            // log entry.
            if (!ChIngest(ups)) return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");
            StringBuilder lines = new StringBuilder();
            StringBuilder outRows = new StringBuilder();
            foreach (Dictionary<string, object> e in made)
            {
                string j = ChSwitchJson(e);
                lines.Append(j).Append('\n');
                if (outRows.Length > 0) outRows.Append(',');
                outRows.Append(j);
            }
            // The log is loaded before appending. Otherwise a later lazy load would read these new
            // lines back from the file on top of the AddRange and list them twice.
            lock (_chLock)
            {
                ChEnsureLogLocked();
                ChLogAppendLocked(lines.ToString());
                _chLog.AddRange(made);
                if (_chLog.Count > ChLogKeep) _chLog.RemoveRange(0, _chLog.Count - ChLogKeep);
            }
            return Json(200, "{\"ok\":true,\"n\":" + made.Count + ",\"rows\":[" + outRows + "]}");
        }

        // Undoes a switch: back to the previous supplier and cost unless someone changed it since.
        private HttpRes ChUndoOp(string body, HttpReq req)
        {
            string sid = PaGet(body, "sid").Trim();
            if (sid.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"sid\"}");
            Dictionary<string, object> e = null;
            lock (_chLock)
            {
                ChEnsureLogLocked();
                // The loop does not stop at the first match, so with several matching sids the
                // last one in the list is used.
                foreach (Dictionary<string, object> x in _chLog) if (WsStr(x, "sid") == sid) e = x;
                if (e == null) return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                // An undo that was already applied is answered as a success with already:true.
                if (WsBool(e, "undone")) return Json(200, "{\"ok\":true,\"already\":true}");
            }
            // The log lock is released here. e stays referenced and is marked undone only after
            // the ingest below succeeds.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            string up;
            lock (_prodIdxLock)
            {
                ProdLite p = FindProdLiteLocked(WsStr(e, "bc"), WsStr(e, "id"));
                if (p == null || p.Gone) return Json(404, "{\"ok\":false,\"error\":\"product\"}");
                // Undo only while the product still carries the supplier the switch set; a later
                // change wins.
                if (ChSupKey(p.Supplier) != ChSupKey(WsStr(e, "toSup"))) return Json(409, "{\"ok\":false,\"error\":\"changed\"}");
                string fromSup = WsStr(e, "fromSup");
                StringBuilder u = new StringBuilder(200);
                u.Append("{\"importUpsert\":true,\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture))
                 .Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? ""));
                if (!string.IsNullOrEmpty(p.Uid)) u.Append(",\"uid\":").Append(JsonQuote(p.Uid));
                // An empty fromSup is written as the literal "00".
                u.Append(",\"supplier\":").Append(JsonQuote(fromSup.Length > 0 ? fromSup : "00"));
                // The cost is restored only when the recorded fromCost is above zero; otherwise
                // the upsert leaves the cost alone.
                if (WsNum(e, "fromCost") > 0) u.Append(",\"cost\":").Append(PaNum(WsNum(e, "fromCost")));
                u.Append(",\"updatedAt\":").Append(JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))).Append('}');
                up = u.ToString();
            }
            List<string> ups = new List<string>(); ups.Add(up);
            if (!ChIngest(ups)) return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");
            string at = ChNowIso();
            string by = req != null ? (req.UserName ?? "").Trim() : "";
            lock (_chLock)
            {
                // The entry is marked undone in memory, and an {"undo":sid} line in the form
                // ChEnsureLogLocked reads back is appended.
                e["undone"] = true; e["undoAt"] = at; e["undoBy"] = by;
                ChLogAppendLocked("{\"undo\":" + JsonQuote(sid) + ",\"at\":" + JsonQuote(at) + ",\"by\":" + JsonQuote(by) + "}\n");
                return Json(200, "{\"ok\":true,\"row\":" + ChSwitchJson(e) + "}");
            }
        }

        private void ChLogAppendLocked(string lines)
        {
            try
            {
                // The store folder is created if it is missing, before the log file is opened for
                // append.
                Directory.CreateDirectory(StoreDir());
                using (FileStream fs = new FileStream(ChLogFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    byte[] b = new UTF8Encoding(false).GetBytes(lines);
                    fs.Write(b, 0, b.Length);
                    // Flush(true) asks for the bytes to be written through to disk before the file
                    // is closed.
                    fs.Flush(true);
                }
            }
            catch (Exception ex) { try { BootLog.Mark("[host] cost-switch log append failed: " + ex.Message); } catch { } }
        }

        // Supplier switches are stored through /api/ingest, like an edit made at the till.
        private bool ChIngest(List<string> rows)
        {
            // A loopback POST to /api/ingest is built so that supplier changes go through the same
            // path as a product edit.
            HttpReq r = new HttpReq();
            r.Method = "POST";
            r.Path = "/api/ingest";
            r.Body = Encoding.UTF8.GetBytes("{\"importUpsert\":true,\"products\":[" + string.Join(",", rows.ToArray()) + "]}");
            r.RemoteIp = IPAddress.Loopback;
            HttpRes res;
            // An exception from HandleIngest counts as failure, and only a 200 reply counts as
            // success.
            try { res = HandleIngest(r); } catch { res = null; }
            return res != null && res.Code == 200;
        }
    }
}

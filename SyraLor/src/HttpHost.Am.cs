using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>A product the pass will set: its robust weekly rate.</summary>
        struct AmCand
        {
            public ProdLite P;
            public double Week;
        }
        /// <summary>A spike card (auto-minmax-spike-yyyyMM.jsonl "sug" line) and its verdict.</summary>
        sealed class AmSpk
        {
            public string Uid = "", Day = "", At = "", Bc = "", Name = "", Why = "";
            public int Id, Pack;
            public double Today, Base, Stock, Min, Max, Pace, TempMax, Buy;
            public bool HasMax, Hand;
            public string Verdict = "", VAt = "", By = "";
        }

        private readonly object _amLock = new object();
        private AmCfg _amCfg = new AmCfg();
        /// <summary>Product id → time it was set by hand; the pass leaves these alone.</summary>
        private readonly Dictionary<string, string> _amHand = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<AmRun> _amRuns = new List<AmRun>();
        private volatile string _amState = "";
        private readonly object _amRepLock = new object();
        private readonly object _amSpkLock = new object();
        private string _amSpkLastAt = "";
        /// <summary>Wakes AmLoop, the agent of the older version; HaiLoop runs the pass now.</summary>
        private readonly AutoResetEvent _amWake = new AutoResetEvent(false);
        private bool _amHandFixed;

        /// <summary>The latest report (auto-minmax-rep-*.txt), read once and kept until the next pass closes its report.</summary>
        private AmRepCache AmRepGet()
        {
            lock (_amRepLock)
            {
                if (_amRep != null) return _amRep;
                string f = null;
                try
                {
                    string[] reps = Directory.GetFiles(StoreDir(), "auto-minmax-rep-*.txt");
                    // Run ids are yyyyMMddHHmmss, so the last name is the newest report.
                    Array.Sort(reps, StringComparer.OrdinalIgnoreCase);
                    if (reps.Length > 0) f = reps[reps.Length - 1];
                }
                catch { }
                if (f == null) return null;
                AmRepCache c = new AmRepCache();
                try
                {
                    using (StreamReader r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8))
                    {
                        string line = r.ReadLine();
                        if (line == null || !line.StartsWith("#TORRELOR auto-minmax report", StringComparison.Ordinal)) return null;
                        // Header columns as AmRepOpen writes them.
                        string[] h = line.Split('\t');
                        if (h.Length >= 9)
                        {
                            c.RunId = h[1]; c.MinW = AmParse(h[2], 0); c.MaxW = AmParse(h[3], 0);
                            c.LwFrom = h[4]; c.LwTo = h[5]; c.LmFrom = h[6]; c.LmTo = h[7]; c.At = h[8];
                        }
                        while ((line = r.ReadLine()) != null)
                        {
                            AmRepRow row = AmRepParse(line);
                            if (row == null) continue;
                            c.Rows.Add(row);
                            c.ById[row.Id] = row;
                        }
                    }
                }
                catch { return null; }
                _amRep = c;
                return c;
            }
        }

        // op=rep: the rows of the latest report, paged (off, n) and filtered by status (st) and
        // by name or barcode (q); the counts per status cover the whole report.
        private string AmRepJson(string qp)
        {
            AmRepCache rep = AmRepGet();
            if (rep == null) return "{\"ok\":true,\"run\":\"\",\"total\":0,\"rows\":[]}";
            string st = (QueryVal(qp, "st") ?? "").Trim().ToLowerInvariant();
            string q = (QueryVal(qp, "q") ?? "").Trim().ToLowerInvariant();
            int off = InsInt(QueryVal(qp, "off"), 0, 0, int.MaxValue);
            int n = InsInt(QueryVal(qp, "n"), 100, 1, 2000);
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<AmRepRow> hit = new List<AmRepRow>();
            for (int i = 0; i < rep.Rows.Count; i++)
            {
                AmRepRow r = rep.Rows[i];
                int c; counts.TryGetValue(r.St, out c); counts[r.St] = c + 1;
                if (st.Length > 0 && r.St != st) continue;
                if (q.Length > 0 && r.Name.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0
                    && r.Bc.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;
                hit.Add(r);
            }
            StringBuilder sb = new StringBuilder(16384);
            sb.Append("{\"ok\":true,\"run\":").Append(JsonQuote(rep.RunId)).Append(",\"at\":").Append(JsonQuote(rep.At))
              .Append(",\"minW\":").Append(AmNum(rep.MinW)).Append(",\"maxW\":").Append(AmNum(rep.MaxW))
              .Append(",\"lw\":{\"from\":").Append(JsonQuote(rep.LwFrom)).Append(",\"to\":").Append(JsonQuote(rep.LwTo)).Append('}')
              .Append(",\"lm\":{\"from\":").Append(JsonQuote(rep.LmFrom)).Append(",\"to\":").Append(JsonQuote(rep.LmTo)).Append('}')
              .Append(",\"counts\":{");
            int k = 0;
            foreach (KeyValuePair<string, int> kv in counts)
            {
                if (k++ > 0) sb.Append(',');
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value);
            }
            sb.Append("},\"total\":").Append(hit.Count).Append(",\"off\":").Append(off).Append(",\"rows\":[");
            int end = (int)Math.Min((long)hit.Count, (long)off + n);
            for (int i = off; i < end; i++)
            {
                AmRepRow r = hit[i];
                if (i > off) sb.Append(',');
                sb.Append("{\"id\":").Append(r.Id).Append(",\"bc\":").Append(JsonQuote(r.Bc)).Append(",\"name\":").Append(JsonQuote(r.Name))
                  .Append(",\"st\":").Append(JsonQuote(r.St)).Append(",\"c1\":").Append(JsonQuote(r.C1)).Append(",\"c2\":").Append(JsonQuote(r.C2))
                  .Append(",\"lw\":").Append(AmF(r.Lw)).Append(",\"lm\":").Append(AmF(r.Lm)).Append(",\"week\":").Append(AmF(r.Week))
                  .Append(",\"w1\":").Append(AmF(r.W1)).Append(",\"w0\":").Append(AmF(r.W0)).Append(",\"trend\":").Append(AmF(Math.Round(r.Trend)))
                  .Append(",\"min\":").Append(AmNum(r.CMin)).Append(",\"max\":").Append(r.CHas ? AmNum(r.CMax) : "null")
                  .Append(",\"sMin\":").Append(r.SMin < 0 ? "null" : AmNum(r.SMin)).Append(",\"sMax\":").Append(r.SMax < 0 ? "null" : AmNum(r.SMax));
                if (r.Pack > 1) sb.Append(",\"pack\":").Append(r.Pack);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Weekly rate of the product in the latest report; -1 when there is none.</summary>
        private double AmWeekFor(ProdLite p)
        {
            if (p == null || p.Id <= 0) return -1;
            AmRepCache rep = AmRepGet();
            AmRepRow r;
            if (rep == null || !rep.ById.TryGetValue(p.Id, out r)) return -1;
            return r.Week;
        }

        /// <summary>Adds p to the list (created on first use); called under _prodIdxLock, so it takes no lock.</summary>
        private static List<ProdLite> AmHandAdd(List<ProdLite> list, ProdLite p)
        {
            if (p == null) return list;
            if (list == null) list = new List<ProdLite>();
            if (!list.Contains(p)) list.Add(p);
            return list;
        }

        /// <summary>
        /// Marks products whose min/max was set by hand (stocktake, undo, edits), so the pass
        /// leaves them alone. An earlier mark keeps its time, as with op=hand.
        /// </summary>
        private void AmMarkHandList(List<ProdLite> list, string why)
        {
            if (list == null || list.Count == 0) return;
            int n = 0;
            bool ok = true;
            lock (_amLock)
            {
                AmEnsureLoadedLocked();
                string now = AmNow();
                for (int i = 0; i < list.Count; i++)
                {
                    ProdLite p = list[i];
                    if (p == null || p.Id <= 0) continue;
                    string key = p.Id.ToString(CultureInfo.InvariantCulture);
                    if (_amHand.ContainsKey(key)) continue;
                    _amHand[key] = now;
                    n++;
                }
                // A failed write keeps the marks in memory, so this process still honours them.
                if (n > 0) ok = AmSaveHandLocked();
            }
            if (n > 0) { try { BootLog.Mark("[host] auto-minmax hand +" + n + " " + why + (ok ? "" : " write-failed")); } catch { } }
        }

        private void AmMarkHand(ProdLite p)
        {
            List<ProdLite> one = AmHandAdd(null, p);
            AmMarkHandList(one, "mm");
        }

        /// <summary>
        /// Product or stock rows coming in from a device that change a product's min or max mark
        /// it as set by hand. Called before the rows are applied, so the index still holds the
        /// old values; rows that repeat the current values (such as the pass's own lines echoed
        /// back) change nothing.
        /// </summary>
        private void AmNoteIngestMinMax(List<string> products, List<string> stocks, bool imp)
        {
            if (HubKind() == "slave" || !_prodIdxReady) return;
            List<ProdLite> hand = null;
            for (int l = 0; l < 2; l++)
            {
                List<string> rows = l == 0 ? products : stocks;
                if (rows == null) continue;
                for (int i = 0; i < rows.Count; i++)
                {
                    string row = rows[i];
                    if (row == null || row.IndexOf("Stock\"", StringComparison.Ordinal) < 0) continue;
                    string mn = ShopTicketSync.JsonBare(row, "minStock").Trim().Trim('"');
                    string mx = ShopTicketSync.JsonBare(row, "maxStock").Trim().Trim('"');
                    if (mn.Length == 0 && mx.Length == 0) continue;
                    string id = ShopTicketSync.JsonBare(row, "id").Trim().Trim('"');
                    string bc = ShopTicketSync.JsonStr(row, "barcode").Trim();
                    lock (_prodIdxLock)
                    {
                        ProdLite p = null;
                        try { p = FindProdLiteLocked(bc, id); } catch { p = null; }
                        if (p == null || p.Gone || p.Id <= 0) continue;
                        bool changed = false;
                        if (mn.Length > 0 && mn != "null" && Math.Abs(p.MinStock - AmParse(mn, p.MinStock)) > 1e-9) changed = true;
                        if (mx == "null") { if (p.HasMaxStock) changed = true; }
                        else if (mx.Length > 0 && (!p.HasMaxStock || Math.Abs(p.MaxStock - AmParse(mx, p.MaxStock)) > 1e-9)) changed = true;
                        if (changed) hand = AmHandAdd(hand, p);
                    }
                }
            }
            if (hand != null) AmMarkHandList(hand, imp ? "import" : "ingest");
        }

        /// <summary>
        /// Once per process: hand marks kept under a barcode or a key that is no longer a product
        /// id move to the product id the pass compares against.
        /// </summary>
        private void AmHandFixOnce()
        {
            if (_amHandFixed || !_prodIdxReady || _prodById == null) return;
            List<string> keys;
            lock (_amLock) { AmEnsureLoadedLocked(); keys = new List<string>(_amHand.Keys); }
            Dictionary<string, string> moved = new Dictionary<string, string>(StringComparer.Ordinal);
            lock (_prodIdxLock)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    ProdLite p;
                    if (_prodById.TryGetValue(keys[i], out p) && p != null && !p.Gone) continue;
                    p = null;
                    try { p = FindProdLiteLocked(keys[i], ""); } catch { p = null; }
                    if (p != null && !p.Gone && p.Id > 0) moved[keys[i]] = p.Id.ToString(CultureInfo.InvariantCulture);
                }
            }
            lock (_amLock)
            {
                bool changed = false;
                foreach (KeyValuePair<string, string> kv in moved)
                {
                    string at;
                    if (!_amHand.TryGetValue(kv.Key, out at)) continue;
                    _amHand.Remove(kv.Key);
                    if (!_amHand.ContainsKey(kv.Value)) _amHand[kv.Value] = at;
                    changed = true;
                }
                // A failed write leaves the flag down, so the next pass tries again.
                if (changed && !AmSaveHandLocked()) return;
            }
            _amHandFixed = true;
        }

        /// <summary>
        /// op=useai: one product leaves the hand list and takes the range the pass would give it
        /// now (weekly rate of the latest report times minW/maxW), without waiting for the night.
        /// </summary>
        private HttpRes AmUseAi(HttpReq req, string b)
        {
            string id = ShopTicketSync.JsonBare(b, "id").Trim().Trim('"'), bc = (ShopTicketSync.JsonStr(b, "barcode") ?? "").Trim();
            string key = AmKeyOf(id, bc);
            if (key.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"product\"}");
            ProdLite p = FindProdLite(bc, key);
            if (p == null || p.Gone || p.Id <= 0) return Json(200, "{\"ok\":false,\"error\":\"product\"}");
            double minW, maxW;
            lock (_amLock) { AmEnsureLoadedLocked(); minW = _amCfg.MinW; maxW = _amCfg.MaxW; }
            double week = AmWeekFor(p);
            if (!(week > 0)) return Json(200, "{\"ok\":false,\"error\":\"week\"}");
            if (Interlocked.CompareExchange(ref _amBusy, 1, 0) != 0) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
            try
            {
                int pack = p.PackQty > 1 ? p.PackQty : 0;
                AmRow r = new AmRow();
                r.Id = p.Id; r.Bc = p.Barcode ?? ""; r.Name = (p.Name ?? "").Length > 0 ? p.Name : (p.NameZh ?? "");
                r.Week = week; r.Pack = pack;
                r.NMin = AmRound(week * minW, pack); r.NMax = AmRound(week * maxW, pack);
                if (r.NMax < r.NMin) r.NMax = r.NMin;
                lock (_amLock)
                {
                    string oldAt;
                    if (_amHand.TryGetValue(key, out oldAt))
                    {
                        _amHand.Remove(key);
                        if (!AmSaveHandLocked()) { _amHand[key] = oldAt; return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                    }
                }
                List<AmRow> rows = new List<AmRow>(1);
                rows.Add(r);
                List<string> group = new List<string>();
                int n = AmApplyBatch(rows, false, null, null, group);
                AmFlushGroup(group);
                try { ScheduleLiveMerge(true); } catch { }
                KbNoteAi("minmax", "ok", p.Barcode ?? "", req);
                return Json(200, "{\"ok\":true,\"id\":" + JsonQuote(key) + ",\"min\":" + AmNum(r.NMin) + ",\"max\":" + AmNum(r.NMax)
                    + ",\"week\":" + AmF(week) + ",\"changed\":" + (n > 0 ? "true" : "false") + ",\"hand\":false}");
            }
            finally { Interlocked.Exchange(ref _amBusy, 0); }
        }
    }
}

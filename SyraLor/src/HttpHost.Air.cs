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
        /// <summary>Restock settings (ai-restock-settings.json); the defaults are those of AirLoadSet.</summary>
        sealed class AirSet
        {
            public bool On = true;
            public int MinDays = 20, StaleDays = 30, StockDays = 7, Lead = 7, Safety = 7;
        }
        /// <summary>Receipts of one barcode, sorted by day number; Cost is NaN where unknown.</summary>
        sealed class AirIn
        {
            public List<int> Day = new List<int>();
            public List<double> Qty = new List<double>();
            public List<double> Cost = new List<double>();
        }
        /// <summary>A saved order list: day number, supplier key and barcodes.</summary>
        sealed class AirOrder
        {
            public int Dn;
            public string Sup = "";
            public List<string> Bcs = new List<string>();
        }
        /// <summary>Daily sales of one product over the AirLong days before today.</summary>
        sealed class AirSer
        {
            public ProdLite P;
            public string Name = "";
            public double[] Y;
            public double Today;
            /// <summary>-1 until the first day with a sale.</summary>
            public int FirstIdx = -1;
            public double LyBefore, LyAfter;
            public int LyOpenBefore, LyOpenAfter;
        }
        /// <summary>One forecast row of AirCompute.</summary>
        sealed class AirRow
        {
            public ProdLite P;
            public string Name = "";
            public double[] Cum;
            public double Avg30, Week4, Daily, Season = 1, PeakPct, StockAt;
            public int Score, Lead, LeadN, Safety;
            /// <summary>Weekday with most sales, 7 for the weekend, -1 for none.</summary>
            public int Peak = -1;
            public bool Fallback, LastInIsCreated;
            public string SeasonTag = "", LeadSrc = "", SupKey = "", SupName = "", SupCode = "", LastIn = "";
            public double LastInQty;
            public int BtN;
            public double BtAi, BtRule, BtAct;
        }
        sealed class AirRes
        {
            public AirSet Set;
            public string Day = "", At = "";
            public long AtTicks, Ms;
            public int Seen, Cand;
            public List<AirRow> Rows = new List<AirRow>();
            /// <summary>Lead per supplier key: {days, samples, source}.</summary>
            public Dictionary<string, int[]> Leads = new Dictionary<string, int[]>(StringComparer.Ordinal);
            public int BtN;
            public double BtAiAbs, BtRuleAbs, BtAct;
        }
        /// <summary>A forecast row as it stands now (AirLiveRows).</summary>
        sealed class AirLive
        {
            public AirRow R;
            public double Stock, Left, Target, Raw, Sug;
            /// <summary>Days since the last receipt; -1 when unknown.</summary>
            public int SinceIn = -1;
            public int Packs;
            public bool Soon, Stale, Cycle, ByLimit, Capped;
        }
        private delegate void AirItemFn(string item);
        private delegate void AirRecFn(string rec);

        private readonly object _airLock = new object();
        private readonly Dictionary<string, long> _airNoteAt = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly AutoResetEvent _airWake = new AutoResetEvent(false);

        /// <summary>
        /// Seeds the receipt history once from the purchases already in the store, so the lead
        /// times and buy cycles start from real deliveries. A scan that fails is tried again on
        /// the next run; the "backfill" state marks it done.
        /// </summary>
        void AirBackfill()
        {
            if (AirStateGet("backfill").Length > 0) return;
            string pf = PurchasesStoreFile();
            List<string[]> items = new List<string[]>();
            List<string[]> rows = new List<string[]>();
            bool ok = true;
            try
            {
                if (File.Exists(pf))
                {
                    AirItemFn onItem = delegate(string it)
                    {
                        double q = LoyDbl(it, "qty", double.NaN);
                        if (double.IsNaN(q)) q = LoyDbl(it, "quantity", 0);
                        string bc = ShopTicketSync.JsonStr(it, "barcode").Trim().ToLowerInvariant();
                        if (!(q > 0) || bc.Length == 0) return;
                        double c = LoyDbl(it, "cost", double.NaN);
                        items.Add(new string[] { bc, q.ToString("R", CultureInfo.InvariantCulture), c > 0 ? c.ToString("R", CultureInfo.InvariantCulture) : "" });
                    };
                    AirRecFn onRec = delegate(string rec)
                    {
                        string at = ShopTicketSync.JsonStr(rec, "created_at");
                        if (at.Length < 10) at = ShopTicketSync.JsonStr(rec, "createdAt");
                        long ms;
                        // Without a readable time the numeric id is taken as epoch milliseconds,
                        // as the purchase index does.
                        if (AirDnOf(at) < 0 && long.TryParse(ShopTicketSync.JsonBare(rec, "id").Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) && ms > 1000000000000L && ms < 9000000000000L)
                            at = RptYmd(AirEpoch.AddMilliseconds(ms).ToLocalTime());
                        string ymd = AirDnOf(at) >= 0 ? at.Substring(0, 10) : "";
                        // The items of a record without a date are dropped with it.
                        if (ymd.Length > 0)
                            for (int i = 0; i < items.Count; i++) rows.Add(new string[] { ymd, items[i][0], items[i][1], items[i][2] });
                        items.Clear();
                    };
                    using (FileStream fs = new FileStream(pf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                        ok = AirStreamRecords(fs, onItem, onRec);
                }
            }
            catch { ok = false; }
            if (!ok) return;
            lock (_airLock)
            {
                AirInLoadLocked();
                // The receipts noted live so far: AirNoteIntake dates each one the day its
                // purchase was posted, on or after the purchase's own date.
                Dictionary<string, AirIn> live = new Dictionary<string, AirIn>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, AirIn> kv in _airIn)
                {
                    AirIn c = new AirIn();
                    c.Day.AddRange(kv.Value.Day);
                    c.Qty.AddRange(kv.Value.Qty);
                    live[kv.Key] = c;
                }
                // Newest purchases first, so each takes the receipt posted closest after it.
                rows.Sort(delegate(string[] a, string[] b) { return string.CompareOrdinal(b[0], a[0]); });
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < rows.Count; i++)
                {
                    string bc = rows[i][1];
                    // Same barcode rules as AirNoteIntake, so every line reads back.
                    if (bc.Length > 64 || bc.IndexOf('\t') >= 0 || bc.IndexOf('\n') >= 0) continue;
                    double q = double.Parse(rows[i][2], CultureInfo.InvariantCulture);
                    double cost = rows[i][3].Length > 0 ? double.Parse(rows[i][3], CultureInfo.InvariantCulture) : double.NaN;
                    int dn = AirDnOf(rows[i][0]), k = -1;
                    // Receipts already noted live are refused here, so nothing is counted twice: a
                    // purchase uses up the first live receipt of its barcode and quantity on or
                    // after its date instead of being added again.
                    AirIn lv;
                    if (live.TryGetValue(bc, out lv))
                        for (int j = 0; j < lv.Day.Count && k < 0; j++) if (lv.Day[j] >= dn && Math.Abs(lv.Qty[j] - q) < 1e-6) k = j;
                    if (k >= 0) { lv.Day.RemoveAt(k); lv.Qty.RemoveAt(k); continue; }
                    if (!AirInAddLocked(bc, dn, q, cost)) continue;
                    sb.Append(rows[i][0]).Append('\t').Append(bc).Append('\t').Append(q.ToString("0.###", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(double.IsNaN(cost) ? "" : cost.ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
                }
                if (sb.Length > 0)
                {
                    try { Directory.CreateDirectory(StoreDir()); File.AppendAllText(AirFile("ai-restock-intake.txt"), sb.ToString(), new UTF8Encoding(false)); }
                    catch { return; }
                }
            }
            AirStateSet("backfill", RptYmd(DateTime.Now));
        }

        /// <summary>
        /// Scores the suggestions logged by AirWriteLog once the 7 days after them have closed:
        /// next to each "a" line goes an "o" line with the forecast, the 30-day rule and what
        /// really sold. "lastOutcome" holds the newest day already scored.
        /// </summary>
        void AirOutcomes(string day)
        {
            int today = AirDnOf(day);
            string logF = AirFile("ai-restock-log.jsonl");
            if (today < 0 || !File.Exists(logF)) return;
            int done = AirDnOf(AirStateGet("lastOutcome")), newest = done;
            List<string> rows = new List<string>();
            using (StreamReader r = new StreamReader(new FileStream(logF, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.IndexOf("\"t\":\"a\"", StringComparison.Ordinal) < 0) continue;
                    int dn = AirDnOf(ShopTicketSync.JsonStr(line, "day"));
                    // A day is scored once, and only when its 7 days are all before today.
                    if (dn < 0 || dn <= done || dn + 7 > today) continue;
                    rows.Add(line);
                    if (dn > newest) newest = dn;
                }
            }
            if (rows.Count == 0) return;
            // Units sold per day, keyed "b:" + barcode and "#" + id.
            Dictionary<int, Dictionary<string, double>> sold = new Dictionary<int, Dictionary<string, double>>();
            for (int i = 0; i < rows.Count; i++)
            {
                int dn = AirDnOf(ShopTicketSync.JsonStr(rows[i], "day"));
                for (int d = dn; d < dn + 7; d++) if (!sold.ContainsKey(d)) sold[d] = null;
            }
            lock (_insGate)
            {
                int lastTk;
                if (!InsRefreshDays(out lastTk) && _insDays == null) return;
                List<InsDay> days = new List<InsDay>(2);
                foreach (int dn in new List<int>(sold.Keys))
                {
                    Dictionary<string, double> m = new Dictionary<string, double>(StringComparer.Ordinal);
                    AirDaysOf(AirYmd(dn), null, days);
                    for (int k = 0; k < days.Count; k++)
                        foreach (KeyValuePair<string, InsProd> kv in days[k].Prods)
                        {
                            InsProd v = kv.Value;
                            if (v.SoldQty <= 0) continue;
                            string bk = (v.Bc ?? "").Trim().ToLowerInvariant();
                            double c;
                            if (bk.Length > 0) { m.TryGetValue("b:" + bk, out c); m["b:" + bk] = c + v.SoldQty; }
                            if ((v.Id ?? "").Length > 0) { m.TryGetValue("#" + v.Id, out c); m["#" + v.Id] = c + v.SoldQty; }
                        }
                    sold[dn] = m;
                }
            }
            string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            StringBuilder a = new StringBuilder(rows.Count * 160);
            for (int i = 0; i < rows.Count; i++)
            {
                string ln = rows[i];
                string ymd = ShopTicketSync.JsonStr(ln, "day"), id = ShopTicketSync.JsonStr(ln, "id");
                string bc = ShopTicketSync.JsonStr(ln, "bc").Trim().ToLowerInvariant();
                // The barcode decides when the row has one; the id only stands in without it.
                string key = bc.Length > 0 ? "b:" + bc : "#" + id;
                int dn = AirDnOf(ymd);
                double act = 0, c;
                for (int d = dn; d < dn + 7; d++) if (sold[d].TryGetValue(key, out c)) act += c;
                double fc7 = LoyDbl(ln, "fc7", 0), rule7 = LoyDbl(ln, "rule7", 0);
                a.Append("{\"t\":\"o\",\"day\":").Append(JsonQuote(ymd)).Append(",\"at\":").Append(JsonQuote(at));
                a.Append(",\"id\":").Append(JsonQuote(id)).Append(",\"bc\":").Append(JsonQuote(bc));
                a.Append(",\"sup\":").Append(JsonQuote(ShopTicketSync.JsonStr(ln, "sup")));
                a.Append(",\"fc7\":").Append(RptQ(fc7)).Append(",\"rule7\":").Append(RptQ(rule7)).Append(",\"act7\":").Append(RptQ(act));
                a.Append(",\"errAi\":").Append(RptQ(Math.Round(Math.Abs(fc7 - act), 2))).Append(",\"errRule\":").Append(RptQ(Math.Round(Math.Abs(rule7 - act), 2)));
                a.Append("}\n");
            }
            lock (_airLock) File.AppendAllText(logF, a.ToString(), new UTF8Encoding(false));
            AirStateSet("lastOutcome", AirYmd(newest));
        }
    }
}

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
        // ---- Report days (report-days.cache): per-day sales totals read from sales.json ----

        /// <summary>Hands one object of the sales stream to the caller: its file offset, bytes and length.</summary>
        delegate void RptObjFn(long off, byte[] buf, int len);

        /// <summary>Position of one sale object in the sales file, with its content hash.</summary>
        sealed class RptPos
        {
            public long Off;
            public int Len;
            public ulong Hash;
        }

        /// <summary>
        /// One calendar day of sales. N, Turnover, NReturn and ReturnAmt follow the day-cash rules
        /// (AddSalePayParts); TkN, TkAmt and the hour slots count sale tickets only, without returns
        /// and voucher sales. Prods is keyed "id|barcode" (or "~name") with net quantity and amount,
        /// returns negative.
        /// </summary>
        sealed class RptDay
        {
            public string Ymd = "";
            /// <summary>Index signature and object count of the day in the sales file; a change re-reads the day.</summary>
            public ulong Sig;
            public int ObjN;
            public int N;
            public double Turnover;
            public int NReturn;
            public double ReturnAmt;
            public int TkN;
            public double TkAmt;
            public int[] HourN = new int[24];
            public double[] HourAmt = new double[24];
            public Dictionary<string, RptProd> Prods = new Dictionary<string, RptProd>(StringComparer.Ordinal);
        }

        /// <summary>Totals of several days; Days, CostAmt and CovAmt are filled by the caller.</summary>
        sealed class RptAgg
        {
            public int N;
            public double Turnover;
            public int TkN;
            public double TkAmt;
            public double Qty;
            public double ReturnAmt;
            public int Days;
            public double CostAmt;
            public double CovAmt;
        }

        /// <summary>A category or supplier bucket of a report.</summary>
        sealed class RptGroup
        {
            public string Key = "", Name = "";
            public double Amt, Qty, CostAmt, CovAmt;
        }

        /// <summary>One sold key of a report, resolved to its product when the index knows it.</summary>
        sealed class RptItem
        {
            public string Key = "", Id = "", Bc = "", Name = "";
            public ProdLite P;
            public double Qty, Amt;
        }

        private readonly object _rptGate = new object();
        /// <summary>Size of sales.json at the last index pass; -1 until one ran or when the file is missing.</summary>
        private long _rptStampBytes = -1;

        private static string RptYmd(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>A yyyy-MM-dd day; today when the text is no valid date.</summary>
        private static DateTime RptDate(string ymd)
        {
            DateTime d;
            if (ymd != null && ymd.Length >= 10
                && DateTime.TryParseExact(ymd.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return DateTime.Today;
        }

        /// <summary>A JSON number, bare or quoted; 0 when missing, unreadable, NaN or infinite.</summary>
        private static double RptNum(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double v;
            if (!double.TryParse(s.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            return v;
        }

        /// <summary>Full precision, round-trip form (the cache relies on it).</summary>
        private static string RptD(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Money: 2 decimals.</summary>
        private static string RptM(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Quantity: 3 decimals.</summary>
        private static string RptQ(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>One field of a tab-separated cache line: no tabs or line breaks.</summary>
        private static string RptClean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>Shown name of a sold key: the product's name when it is known, else the name on the sale.</summary>
        private static string RptProdName(ProdLite p, string fallback)
        {
            if (p != null)
            {
                if (!string.IsNullOrEmpty(p.Name)) return p.Name;
                if (!string.IsNullOrEmpty(p.NameEs)) return p.NameEs;
                if (!string.IsNullOrEmpty(p.NameZh)) return p.NameZh;
            }
            return fallback ?? "";
        }

        /// <summary>Identity of a sale for de-duplication: uid, else ticket number, else id; "" when none.</summary>
        private static string RptSaleKey(string one)
        {
            if (string.IsNullOrEmpty(one)) return "";
            string uid = ShopTicketSync.JsonStr(one, "uid").Trim();
            if (uid.Length > 0) return uid;
            string tn = ShopTicketSync.JsonStr(one, "ticket_number").Trim();
            if (tn.Length > 0) return "t:" + tn;
            string id = ShopTicketSync.JsonBare(one, "id").Trim().Trim('"');
            if (id.Length > 0 && id != "0" && id != "null") return "i:" + id;
            return "";
        }

        /// <summary>
        /// The sale's top-level fields without its "items" array, so later field lookups neither
        /// scan the lines nor hit a line's keys. itemsStart/itemsEnd span the array in full ([ to
        /// after ]), -1 when there is none. A sale with "vf_split" keeps its items (the mixed
        /// sale/return split reads them). Unreadable text comes back unchanged.
        /// </summary>
        private static string RptCompactSale(string full, out int itemsStart, out int itemsEnd)
        {
            itemsStart = -1;
            itemsEnd = -1;
            if (string.IsNullOrEmpty(full)) return full;
            int open = full.IndexOf('{');
            if (open < 0) return full;
            bool keepItems = full.IndexOf("\"vf_split\"", StringComparison.Ordinal) >= 0;
            int n = full.Length;
            StringBuilder sb = new StringBuilder(Math.Min(n, 4096));
            sb.Append('{');
            int members = 0, i = open + 1, s0 = -1, e0 = -1;
            while (true)
            {
                while (i < n && (full[i] == ',' || char.IsWhiteSpace(full[i]))) i++;
                if (i >= n) { itemsStart = -1; itemsEnd = -1; return full; }
                if (full[i] == '}') break;
                if (full[i] != '"') { itemsStart = -1; itemsEnd = -1; return full; }
                int start = i;
                int keyEnd = SkipJsonValueAt(full, i);
                if (keyEnd <= i || keyEnd > n) { itemsStart = -1; itemsEnd = -1; return full; }
                string key = full.Substring(i + 1, keyEnd - i - 2);
                int c = keyEnd;
                while (c < n && char.IsWhiteSpace(full[c])) c++;
                if (c >= n || full[c] != ':') { itemsStart = -1; itemsEnd = -1; return full; }
                c++;
                while (c < n && char.IsWhiteSpace(full[c])) c++;
                int ve = SkipJsonValueAt(full, c);
                if (c >= n || ve <= c || ve > n) { itemsStart = -1; itemsEnd = -1; return full; }
                bool items = key == "items" && full[c] == '[';
                if (items && s0 < 0) { s0 = c; e0 = ve; }
                if (!items || keepItems)
                {
                    if (members++ > 0) sb.Append(',');
                    sb.Append(full, start, ve - start);
                }
                i = ve;
            }
            sb.Append('}');
            itemsStart = s0;
            itemsEnd = e0;
            return sb.ToString();
        }

        /// <summary>
        /// Brings _rptDays up to date with sales.json. An index pass (RptIndexScan) finds every
        /// sale object and its day; only days whose signature or object count changed are read
        /// again. Returns false when the file cannot be read whole; the previous days then stay.
        /// dirty = days rebuilt plus days removed. The caller holds _rptGate.
        /// </summary>
        private bool RptRefreshDays(out int dirty)
        {
            dirty = 0;
            if (_rptDays == null)
            {
                _rptDays = new Dictionary<string, RptDay>(StringComparer.Ordinal);
                // The disk cache is read once per process; a failed load starts empty.
                if (!_rptDiskTried)
                {
                    _rptDiskTried = true;
                    try { RptLoadCache(); } catch { _rptDays = new Dictionary<string, RptDay>(StringComparer.Ordinal); }
                }
            }
            string file = SalesFile();
            long sz, mt; bool ex;
            if (!SalesStat(file, out sz, out mt, out ex)) return false;
            if (!ex)
            {
                if (_rptDays.Count > 0)
                {
                    dirty = _rptDays.Count;
                    _rptDays = new Dictionary<string, RptDay>(StringComparer.Ordinal);
                    RptSaveCacheAsync();
                }
                _rptStampBytes = -1; _rptStampTicks = 0;
                return true;
            }
            if (sz == _rptStampBytes && mt == _rptStampTicks) return true;

            RptIndex ix = new RptIndex();
            ix.posByDay = new Dictionary<string, List<RptPos>>(StringComparer.Ordinal);
            ix.sigByDay = new Dictionary<string, ulong>(StringComparer.Ordinal);
            ix.nByDay = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                {
                    long fileLen = fs.Length;
                    RptIndexScan scan = new RptIndexScan();
                    scan.index = ix;
                    if (!RptStreamObjects(fs, scan.OnObject)) return false;
                    List<string> stale = new List<string>(), gone = new List<string>();
                    foreach (KeyValuePair<string, List<RptPos>> kv in ix.posByDay)
                    {
                        RptDay old;
                        if (!_rptDays.TryGetValue(kv.Key, out old) || old.Sig != ix.sigByDay[kv.Key] || old.ObjN != ix.nByDay[kv.Key]) stale.Add(kv.Key);
                    }
                    foreach (string ymd in _rptDays.Keys)
                        if (!ix.posByDay.ContainsKey(ymd)) gone.Add(ymd);
                    Dictionary<string, RptDay> build = new Dictionary<string, RptDay>(StringComparer.Ordinal);
                    if (stale.Count > 0)
                    {
                        List<RptPos> want = new List<RptPos>();
                        Dictionary<RptPos, string> dayOf = new Dictionary<RptPos, string>();
                        for (int s = 0; s < stale.Count; s++)
                        {
                            foreach (RptPos p in ix.posByDay[stale[s]]) { want.Add(p); dayOf[p] = stale[s]; }
                            RptDay fresh = new RptDay();
                            fresh.Ymd = stale[s];
                            fresh.Sig = ix.sigByDay[stale[s]];
                            fresh.ObjN = ix.nByDay[stale[s]];
                            build[stale[s]] = fresh;
                        }
                        // Offset order keeps the reads moving forward through the file.
                        want.Sort(delegate (RptPos a, RptPos b) { return a.Off.CompareTo(b.Off); });
                        Dictionary<string, HashSet<string>> seenBy = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                        List<string> scratch = new List<string>();
                        byte[] buf = new byte[1 << 16];
                        for (int w = 0; w < want.Count; w++)
                        {
                            RptPos p = want[w];
                            // The file changed under the index: nothing of this pass is kept.
                            string full = InsReadObj(fs, fileLen, p, ref buf);
                            if (full == null) return false;
                            string ymd = dayOf[p];
                            HashSet<string> seen;
                            if (!seenBy.TryGetValue(ymd, out seen)) { seen = new HashSet<string>(StringComparer.Ordinal); seenBy[ymd] = seen; }
                            RptAddSale(build[ymd], full, seen, scratch);
                            if ((w & 1023) == 1023) AiYield();
                        }
                    }
                    if (stale.Count > 0 || gone.Count > 0)
                    {
                        // A new table replaces the old one, so a reader still walking the old
                        // table (RptDayRange) is not disturbed.
                        Dictionary<string, RptDay> nd = new Dictionary<string, RptDay>(_rptDays, StringComparer.Ordinal);
                        for (int g = 0; g < gone.Count; g++) nd.Remove(gone[g]);
                        foreach (KeyValuePair<string, RptDay> kv in build) nd[kv.Key] = kv.Value;
                        _rptDays = nd;
                    }
                    dirty = stale.Count + gone.Count;
                }
            }
            catch { return false; }
            _rptStampBytes = sz; _rptStampTicks = mt;
            if (dirty > 0) RptSaveCacheAsync();
            return true;
        }

        /// <summary>Adds one sale to a day; a sale whose key is already in seen is skipped.</summary>
        private static void RptAddSale(RptDay d, string full, HashSet<string> seen, List<string> scratch)
        {
            string one, itemsArr; bool ret, vale;
            if (!InsParseSale(full, seen, out one, out itemsArr, out ret, out vale)) return;
            ShopTicketSync.DayCashSum cs = new ShopTicketSync.DayCashSum();
            cs.Keys = null;
            ShopTicketSync.AddSalePayParts(cs, one, null);
            d.N += cs.N; d.Turnover += cs.Turnover;
            d.NReturn += cs.NReturn; d.ReturnAmt += cs.ReturnAmt;
            // A voucher sale is no sale of goods: no ticket and no lines.
            if (vale) return;
            if (!ret)
            {
                double total = RptNum(ShopTicketSync.JsonBare(one, "total"));
                d.TkN++; d.TkAmt += total;
                string ca = ShopTicketSync.JsonStr(one, "created_at");
                if (ca.Length == 0) ca = ShopTicketSync.JsonStr(one, "createdAt");
                int h;
                if (ca.Length >= 13 && int.TryParse(ca.Substring(11, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && h >= 0 && h < 24)
                {
                    d.HourN[h]++; d.HourAmt[h] += total;
                }
            }
            List<string> items = scratch ?? new List<string>();
            InsEachItem(itemsArr, items);
            for (int k = 0; k < items.Count; k++)
            {
                string it = items[k];
                double qty = RptNum(ShopTicketSync.JsonBare(it, "quantity"));
                double sub = RptNum(ShopTicketSync.JsonBare(it, "subtotal"));
                string id, bc, name;
                string key = InsItemKey(it, out id, out bc, out name);
                // Every line of a return, and a negative line of a sale, counts as returned.
                bool neg = ret || qty < 0;
                RptProd p;
                if (!d.Prods.TryGetValue(key, out p)) { p = new RptProd(); p.Id = id; p.Bc = bc; p.Name = name; d.Prods[key] = p; }
                p.Qty += neg ? -Math.Abs(qty) : qty;
                p.Amt += neg ? -Math.Abs(sub) : sub;
            }
        }

        /// <summary>Days built from sales that are not in sales.json yet (live and recent tickets).</summary>
        private Dictionary<string, RptDay> RptLiveOverlay()
        {
            Dictionary<string, RptDay> live = new Dictionary<string, RptDay>(StringComparer.Ordinal);
            List<string> sales = InsLiveSales();
            if (sales.Count == 0) return live;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> scratch = new List<string>();
            for (int i = 0; i < sales.Count; i++)
            {
                string ymd = ShopTicketSync.SaleYmd(sales[i]);
                if (ymd.Length != 10) continue;
                RptDay d;
                if (!live.TryGetValue(ymd, out d)) { d = new RptDay(); d.Ymd = ymd; live[ymd] = d; }
                RptAddSale(d, sales[i], seen, scratch);
            }
            return live;
        }

        /// <summary>Stored and live days in from..to (both inclusive); a day present in both comes once from each.</summary>
        private IEnumerable<RptDay> RptDaysIn(string from, string to, Dictionary<string, RptDay> live)
        {
            RptDayRange r = new RptDayRange();
            r.host = this;
            r.from = from;
            r.to = to;
            r.live = live;
            return r;
        }

        private static void RptAddDay(RptAgg agg, RptDay d)
        {
            agg.N += d.N;
            agg.Turnover += d.Turnover;
            agg.TkN += d.TkN;
            agg.TkAmt += d.TkAmt;
            agg.ReturnAmt += d.ReturnAmt;
            foreach (KeyValuePair<string, RptProd> kv in d.Prods) agg.Qty += kv.Value.Qty;
        }

        // Same fields as a series bucket.
        private static void RptAggJson(StringBuilder sb, RptAgg a, bool cost)
        {
            sb.Append("{\"tkN\":").Append(a.TkN);
            sb.Append(",\"tkAmt\":").Append(RptM(a.TkAmt));
            sb.Append(",\"turnover\":").Append(RptM(a.Turnover));
            sb.Append(",\"n\":").Append(a.N);
            sb.Append(",\"qty\":").Append(RptQ(a.Qty));
            sb.Append(",\"ret\":").Append(RptM(a.ReturnAmt));
            sb.Append(",\"days\":").Append(a.Days);
            if (cost)
            {
                sb.Append(",\"costAmt\":").Append(RptM(a.CostAmt));
                sb.Append(",\"covAmt\":").Append(RptM(a.CovAmt));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Bucket of a day: the day itself, the Monday of its week (yyyy-MM-dd) or its month
        /// (yyyy-MM).
        /// </summary>
        private static string RptBucketKey(string ymd, string gran)
        {
            if (gran == "month") return ymd.Length >= 7 ? ymd.Substring(0, 7) : ymd;
            if (gran == "week")
            {
                DateTime d = RptDate(ymd);
                return RptYmd(d.AddDays(-(((int)d.DayOfWeek + 6) % 7)));
            }
            return ymd;
        }

        /// <summary>Bucket keys of from..to in order: "00".."23" for hours, else one per day, week or month touched.</summary>
        private static List<string> RptBuckets(string from, string to, string gran)
        {
            List<string> list = new List<string>();
            if (gran == "hour")
            {
                for (int h = 0; h < 24; h++) list.Add(h.ToString("00", CultureInfo.InvariantCulture));
                return list;
            }
            DateTime d1 = RptDate(to);
            for (DateTime d = RptDate(from); d <= d1; d = d.AddDays(1))
            {
                string k = RptBucketKey(RptYmd(d), gran);
                if (list.Count == 0 || list[list.Count - 1] != k) list.Add(k);
            }
            return list;
        }

        // Cache text: the magic line, then per day a D line and its P lines, closed by E.
        private void RptSaveCacheAsync()
        {
            // One save at a time; a save asked for meanwhile is dropped, the next change saves again.
            if (Interlocked.CompareExchange(ref _rptSaveBusy, 1, 0) != 0) return;
            StringBuilder sb = new StringBuilder(1 << 20);
            sb.Append(RptCacheMagic).Append('\n');
            foreach (KeyValuePair<string, RptDay> kv in _rptDays)
            {
                RptDay e = kv.Value;
                sb.Append("D\t").Append(e.Ymd).Append('\t').Append(e.Sig.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.ObjN)
                  .Append('\t').Append(e.N).Append('\t').Append(RptD(e.Turnover)).Append('\t').Append(e.NReturn).Append('\t').Append(RptD(e.ReturnAmt))
                  .Append('\t').Append(e.TkN).Append('\t').Append(RptD(e.TkAmt)).Append('\t');
                for (int i = 0; i < 24; i++) { if (i > 0) sb.Append(','); sb.Append(e.HourN[i]); }
                sb.Append('\t');
                for (int i = 0; i < 24; i++) { if (i > 0) sb.Append(','); sb.Append(RptD(e.HourAmt[i])); }
                sb.Append('\n');
                foreach (KeyValuePair<string, RptProd> pd in e.Prods)
                {
                    RptProd p = pd.Value;
                    sb.Append("P\t").Append(RptClean(pd.Key)).Append('\t').Append(RptClean(p.Id)).Append('\t').Append(RptClean(p.Bc))
                      .Append('\t').Append(RptD(p.Qty)).Append('\t').Append(RptD(p.Amt)).Append('\t').Append(RptClean(p.Name)).Append('\n');
                }
            }
            sb.Append("E\n");
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            string file = RptCacheFile();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
                    WriteAtomicOk(file, body, false);
                }
                catch { }
                finally
                {
                    try { Thread.CurrentThread.Priority = ThreadPriority.Normal; } catch { }
                    Interlocked.Exchange(ref _rptSaveBusy, 0);
                }
            });
        }

        // A file without the magic line or the closing E is not used.
        private void RptLoadCache()
        {
            string f = RptCacheFile();
            if (!File.Exists(f)) return;
            Dictionary<string, RptDay> map = new Dictionary<string, RptDay>(StringComparer.Ordinal);
            bool end = false;
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
            {
                if (r.ReadLine() != RptCacheMagic) return;
                RptDay cur = null;
                string ln;
                while ((ln = r.ReadLine()) != null)
                {
                    if (ln == "E") { end = true; break; }
                    string[] f2 = ln.Split('\t');
                    if (f2[0] == "D" && f2.Length >= 12)
                    {
                        RptDay e = new RptDay();
                        e.Ymd = f2[1];
                        ulong sig;
                        if (!ulong.TryParse(f2[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sig)) return;
                        e.Sig = sig;
                        int.TryParse(f2[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.ObjN);
                        int.TryParse(f2[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.N);
                        e.Turnover = RptNum(f2[5]);
                        int.TryParse(f2[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.NReturn);
                        e.ReturnAmt = RptNum(f2[7]);
                        int.TryParse(f2[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.TkN);
                        e.TkAmt = RptNum(f2[9]);
                        string[] hn = f2[10].Split(','), ha = f2[11].Split(',');
                        for (int i = 0; i < 24 && i < hn.Length; i++) int.TryParse(hn[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.HourN[i]);
                        for (int i = 0; i < 24 && i < ha.Length; i++) e.HourAmt[i] = RptNum(ha[i]);
                        map[e.Ymd] = e;
                        cur = e;
                    }
                    else if (f2[0] == "P" && f2.Length >= 7 && cur != null)
                    {
                        RptProd p = new RptProd();
                        p.Id = f2[2]; p.Bc = f2[3];
                        p.Qty = RptNum(f2[4]); p.Amt = RptNum(f2[5]);
                        p.Name = f2[6];
                        cur.Prods[f2[1]] = p;
                    }
                }
            }
            if (end) _rptDays = map;
        }
    }
}

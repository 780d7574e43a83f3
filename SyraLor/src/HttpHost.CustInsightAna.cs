/*
 * Builds per-customer insight for the HTTP host and keeps a persisted record of when each barcode
 * was last stocked. Analysis requests merge the loyalty roster with the ordered sale list under
 * _loyLock into per-customer visit records. From the distinct visit days they derive first and
 * last visit, an average gap and an away flag, and serialize these with category, supplier and
 * product aggregates into hand-built JSON. Three results are cached: the away list by loyalty
 * revision plus today, and product buckets and 90-day sales by age. The intake side turns stock-in
 * rows, arrivals and purchases into barcode times and quantities held under _ciInLock, loaded
 * lazily from a JSON file and written back by a 5-second debounce timer; a slave hub gets errors
 * from the analysis endpoints and records no intake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---------- customer intel：客户分析 ----------

        private HttpHost.CiVisit CiVisitsOf(int cid)
        {
            // Passing cid as the filter limits the scan to that customer; a cid absent from both
            // roster and sales yields an empty CiVisit rather than null.
            Dictionary<int, CiVisit> one = CiVisits(cid);
            CiVisit v;
            return one.TryGetValue(cid, out v) ? v : new CiVisit();
        }

        /// <summary>
        /// Builds visit records for every customer, or only for the id equal to only when only &gt;
        /// 0. Totals (Spent, Visits, Last, Points) are copied from the roster as stored; the sale
        /// list only adds refund counts, visit days and the weekday histogram. Customers that
        /// appear only in sales get a record with zero totals.
        /// </summary>
        private Dictionary<int, CiVisit> CiVisits(int only)
        {
            Dictionary<int, CiVisit> m = new Dictionary<int, CiVisit>();
            // 会员名册全量入表：一张有效单都没有也算 0 元。
            lock (_loyLock)
            {
                // Loading happens inside the lock because both _loyCust and _loySaleOrder are read
                // below with no further locking.
                LoyEnsureLoaded();
                foreach (LoyCust c in _loyCust.Values)
                {
                    if (only > 0 && c.Id != only) continue;
                    CiVisit v = new CiVisit();
                    v.Spent = c.Spent;
                    v.Visits = c.Visits;
                    v.Last = c.Last;
                    v.Points = c.Points;
                    m[c.Id] = v;
                }
                for (int i = 0; i < _loySaleOrder.Count; i++)
                {
                    LoySale s = _loySaleOrder[i];
                    // Sales with a zero or negative customer id are not attributed to anyone.
                    if (s.Cid <= 0) continue;
                    if (only > 0 && s.Cid != only) continue;
                    CiVisit v;
                    if (!m.TryGetValue(s.Cid, out v))
                    {
                        v = new CiVisit();
                        m[s.Cid] = v;
                    }
                    // Refunds are only counted; they add no visit day and no weekday.
                    if (s.Refund)
                    {
                        v.Refunds++;
                        continue;
                    }
                    // Days are kept as day strings, duplicates included, and CiGap removes the
                    // duplicates. An empty day string drops the sale from both days and weekdays.
                    string ymd = LoyDay(s.Time);
                    if (ymd.Length == 0) continue;
                    v.Days.Add(ymd);
                    DateTime d2;
                    // DayOfWeek counts Sunday as 0; (d + 6) % 7 makes Monday 0 and Sunday 6, e.g.
                    // Sunday 0 → 6 and Monday 1 → 0, so Wd is Monday-first.
                    if (DateTime.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d2))
                        v.Wd[(((int)d2.DayOfWeek) + 6) % 7]++;
                }
            }
            return m;
        }

        /// <summary>
        /// Returns the average number of days between distinct visit days: the span from earliest
        /// to latest divided by the number of intervals. Ordinal string comparison picks the
        /// earliest and latest, which matches date order for fixed-width yyyy-MM-dd strings.
        /// Example: three distinct days with the last 20 days after the first give 20 / (3 - 1) =
        /// 10. Fewer than two distinct days, or a non-positive span, return 0; first and last are
        /// still set, and both are empty when there are no days.
        /// </summary>
        private static double CiGap(List<string> days, out string first, out string last, out int nDays)
        {
            first = "";
            last = "";
            HashSet<string> set = new HashSet<string>(days, StringComparer.Ordinal);
            nDays = set.Count;
            foreach (string d in set)
            {
                if (first.Length == 0 || string.CompareOrdinal(d, first) < 0) first = d;
                if (last.Length == 0 || string.CompareOrdinal(d, last) > 0) last = d;
            }
            if (nDays < 2) return 0;
            int span = CiDaysBetween(first, last);
            if (span <= 0) return 0;
            return (double)span / (nDays - 1);
        }

        // 离开判定：来访天数<2 不判；且已离开超过 2×gap 且超过 30 天（底线）。
        private static bool CiIsAway(double gap, int since, int nDays)
        {
            // All conditions must hold. With gap 10, since 25 exceeds 2×gap but not 30, so the
            // result is false, while since 31 gives true. A gap of 20 needs since > 40. A zero gap
            // (one visit day) or since -1 is never away.
            return nDays >= 2 && gap > 0 && since > 2 * gap && since > 30;
        }

        private OfferWebCatNames CiCatNames()
        {
            // Any failure while loading names becomes null, which CiCatNameJson treats as having
            // no translations, so the analysis still renders with raw names.
            try { return OfferWebLoadCatNames(); }
            catch { return null; }
        }

        /// <summary>
        /// Appends the cat, sub, zh, es and ca members without braces; the caller opens and closes
        /// the object. Translations are looked up under cat + tab for a category and cat + tab +
        /// sub for a subcategory, with index 1 used for es and index 2 for ca. A missing entry or a
        /// short array falls back to the raw name, and zh is always the raw name.
        /// </summary>
        private static void CiCatNameJson(StringBuilder sb, OfferWebCatNames names, string cat, string sub)
        {
            string zh, es, ca;
            // An empty category gets fixed "unassigned" labels in all three languages and ignores
            // sub.
            if (cat.Length == 0)
            {
                zh = "未分配";
                es = "Sin categoría";
                ca = "Sense categoria";
            }
            else
            {
                string[] pair = null;
                if (names != null) names.Map.TryGetValue(cat + "\t", out pair);
                zh = cat;
                es = pair != null && pair.Length > 1 ? pair[1] : cat;
                ca = pair != null && pair.Length > 2 ? pair[2] : cat;
                if (sub.Length > 0)
                {
                    string[] pair2 = null;
                    if (names != null) names.Map.TryGetValue(cat + "\t" + sub, out pair2);
                    // Subcategory labels are joined to the parent label with " · ", so an
                    // untranslated sub yields the parent's es label + " · " + sub.
                    zh = zh + " · " + sub;
                    es = es + " · " + (pair2 != null && pair2.Length > 1 ? pair2[1] : sub);
                    ca = ca + " · " + (pair2 != null && pair2.Length > 2 ? pair2[2] : sub);
                }
            }
            sb.Append("\"cat\":").Append(JsonQuote(cat)).Append(",\"sub\":").Append(JsonQuote(sub))
              .Append(",\"zh\":").Append(JsonQuote(zh)).Append(",\"es\":").Append(JsonQuote(es))
              .Append(",\"ca\":").Append(JsonQuote(ca));
        }

        // 累计池取前 n 名（金额降序）；净额≈0 的项不算。
        private static List<KeyValuePair<string, double>> CiTop(Dictionary<string, double> m, int n)
        {
            // Amounts at or below 0.004 count as zero or net negative and are dropped before
            // ranking. List.Sort is not stable, so equal amounts may come out in any order; the
            // list is then cut to at most n entries.
            List<KeyValuePair<string, double>> list = new List<KeyValuePair<string, double>>();
            foreach (var kv in m)
                if (kv.Value > 0.004) list.Add(kv);
            list.Sort(delegate(KeyValuePair<string, double> x, KeyValuePair<string, double> y) { return y.Value.CompareTo(x.Value); });
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        /// <summary>
        /// Serializes one customer's analysis as a JSON object. A non-positive id returns ok:false
        /// with error "cid", and a slave hub returns ok:false with error "slave". A backfill is
        /// queued on the thread pool without waiting, so this reply uses whatever CiGetAna returns
        /// now. Visit figures come from CiVisitsOf and item figures from the CiAna record, and each
        /// category and supplier pct is a share of itemsTotal.
        /// </summary>
        private string CiAnalysisJson(int cid)
        {
            if (cid <= 0) return "{\"ok\":false,\"error\":\"cid\"}";
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            ThreadPool.QueueUserWorkItem(delegate { CiBackfill(); });
            CiVisit v = CiVisitsOf(cid);
            CiAna ana = CiGetAna(cid);
            string today = CiToday();
            string first, last;
            int nDays;
            double gap = CiGap(v.Days, out first, out last, out nDays);
            // With no non-refund sale days, last falls back to the roster's Last, while first,
            // days and gap stay empty or zero.
            if (last.Length == 0) last = v.Last ?? "";
            // since is -1 when no last day is known; CiIsAway then returns false because it
            // requires since > 30.
            int since = last.Length > 0 ? CiDaysBetween(last, today) : -1;
            double itemsTotal = 0;
            // itemsTotal sums only positive top-level category amounts, so net-negative categories
            // don't shrink the base; e.g. amounts 60, 40 and -10 give 100, and the 60 category
            // shows pct 60.
            foreach (double a in ana.Cat1.Values) if (a > 0) itemsTotal += a;
            OfferWebCatNames names = CiCatNames();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"cid\":").Append(cid);
            sb.Append(",\"spent\":").Append(LoyNum(v.Spent));
            sb.Append(",\"visits\":").Append(v.Visits);
            sb.Append(",\"refunds\":").Append(v.Refunds);
            sb.Append(",\"first\":").Append(JsonQuote(first));
            sb.Append(",\"last\":").Append(JsonQuote(last));
            sb.Append(",\"since\":").Append(since);
            sb.Append(",\"days\":").Append(nDays);
            sb.Append(",\"gap\":").Append(LoyNum(gap));
            sb.Append(",\"away\":").Append(CiIsAway(gap, since, nDays) ? "true" : "false");
            // The average ticket uses roster totals; zero visits give 0 instead of a division by
            // zero.
            sb.Append(",\"avgTicket\":").Append(LoyNum(v.Visits > 0 ? v.Spent / v.Visits : 0));
            sb.Append(",\"itemSales\":").Append(ana.ItemSales);
            sb.Append(",\"itemsTotal\":").Append(LoyNum(itemsTotal));
            sb.Append(",\"wd\":[");
            // Seven counts, Monday first, as filled in CiVisits.
            for (int k = 0; k < 7; k++) { if (k > 0) sb.Append(','); sb.Append(v.Wd[k]); }
            sb.Append("],\"cat1\":[");
            List<KeyValuePair<string, double>> c1 = CiTop(ana.Cat1, 20);
            for (int i = 0; i < c1.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('{');
                CiCatNameJson(sb, names, c1[i].Key, "");
                sb.Append(",\"amt\":").Append(LoyNum(c1[i].Value));
                sb.Append(",\"pct\":").Append(LoyNum(itemsTotal > 0 ? c1[i].Value * 100 / itemsTotal : 0));
                sb.Append('}');
            }
            sb.Append("],\"cat2\":[");
            List<KeyValuePair<string, double>> c2 = CiTop(ana.Cat2, 20);
            for (int i = 0; i < c2.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Cat2 keys are category and subcategory joined by a tab; a key with no tab is
                // rendered as a category with an empty sub.
                string[] parts = c2[i].Key.Split('\t');
                sb.Append('{');
                CiCatNameJson(sb, names, parts[0], parts.Length > 1 ? parts[1] : "");
                sb.Append(",\"amt\":").Append(LoyNum(c2[i].Value));
                sb.Append(",\"pct\":").Append(LoyNum(itemsTotal > 0 ? c2[i].Value * 100 / itemsTotal : 0));
                sb.Append('}');
            }
            sb.Append("],\"sups\":[");
            List<KeyValuePair<string, double>> c3 = CiTop(ana.Sup, 20);
            for (int i = 0; i < c3.Count; i++)
            {
                if (i > 0) sb.Append(',');
                string nm;
                // Suppliers with no recorded name get an empty name string.
                ana.SupName.TryGetValue(c3[i].Key, out nm);
                sb.Append("{\"k\":").Append(JsonQuote(c3[i].Key));
                sb.Append(",\"name\":").Append(JsonQuote(nm ?? ""));
                sb.Append(",\"amt\":").Append(LoyNum(c3[i].Value));
                sb.Append(",\"pct\":").Append(LoyNum(itemsTotal > 0 ? c3[i].Value * 100 / itemsTotal : 0));
                sb.Append('}');
            }
            sb.Append("],\"top\":[");
            List<CiProdAgg> prods = new List<CiProdAgg>(ana.Prods.Values);
            // Products never bought (Times ≤ 0) are dropped. The rest are ranked by purchase
            // count, then quantity, then amount, all descending, and only the first 10 are
            // written.
            prods.RemoveAll(delegate(CiProdAgg g) { return g.Times <= 0; });
            prods.Sort(delegate(CiProdAgg x, CiProdAgg y)
            {
                int c = y.Times.CompareTo(x.Times);
                if (c != 0) return c;
                c = y.Qty.CompareTo(x.Qty);
                return c != 0 ? c : y.Amt.CompareTo(x.Amt);
            });
            for (int i = 0; i < prods.Count && i < 10; i++)
            {
                CiProdAgg g = prods[i];
                // Current price, combined shop plus warehouse stock and the image are added only
                // when the lookup finds the product; otherwise the entry carries the aggregated
                // figures alone.
                ProdLite p = CiLookup(g.Bc, g.Id);
                if (i > 0) sb.Append(',');
                sb.Append("{\"b\":").Append(JsonQuote(g.Bc));
                sb.Append(",\"id\":").Append(JsonQuote(g.Id));
                sb.Append(",\"name\":").Append(JsonQuote(g.Name));
                sb.Append(",\"times\":").Append(g.Times);
                sb.Append(",\"qty\":").Append(LoyNum(g.Qty));
                sb.Append(",\"amt\":").Append(LoyNum(g.Amt));
                sb.Append(",\"last\":").Append(JsonQuote(g.Last));
                if (p != null)
                {
                    sb.Append(",\"price\":").Append(LoyNum(p.Price));
                    sb.Append(",\"stock\":").Append(LoyNum(p.StockShop + p.StockWh));
                    if ((p.Image ?? "").Length > 0) sb.Append(",\"image\":").Append(JsonQuote(p.Image));
                }
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // 「最近离开」预筛：会员池里来访天数≥2 且已离开超过 2×gap 且超过 30 天 的 cid。
        private string CiAwayJson()
        {
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            string today = CiToday();
            // Collects the non-refund sale days for each customer id; roster-only customers get no
            // entry and so can never be listed.
            Dictionary<int, List<string>> address = new Dictionary<int, List<string>>();
            string key;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // A cached reply is valid for one loyalty revision and one calendar day; if either
                // changes, the list is rebuilt. Here _ciLock is taken inside _loyLock, so the
                // nesting order is _loyLock first.
                key = _loyRev.ToString(CultureInfo.InvariantCulture) + "|" + today;
                lock (_ciLock)
                    if (key == _ciAwayKey && _ciAwayJson.Length > 0) return _ciAwayJson;
                for (int i = 0; i < _loySaleOrder.Count; i++)
                {
                    LoySale s = _loySaleOrder[i];
                    if (s.Cid <= 0 || s.Refund) continue;
                    string d = LoyDay(s.Time);
                    if (d.Length == 0) continue;
                    List<string> l;
                    if (!address.TryGetValue(s.Cid, out l)) { l = new List<string>(); address[s.Cid] = l; }
                    l.Add(d);
                }
            }
            // The gap calculation runs on the collected lists outside _loyLock. Every collected
            // customer has at least one day, so last is never empty.
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"rows\":[");
            int n = 0;
            foreach (KeyValuePair<int, List<string>> kv in address)
            {
                string first, last;
                int nDays;
                double gap = CiGap(kv.Value, out first, out last, out nDays);
                int since = CiDaysBetween(last, today);
                if (!CiIsAway(gap, since, nDays)) continue;
                // n counts emitted rows, so commas go only between rows.
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"cid\":").Append(kv.Key).Append(",\"gap\":").Append(LoyNum(gap)).Append(",\"since\":").Append(since).Append('}');
            }
            sb.Append("]}");
            string reply = sb.ToString();
            // The reply is cached even when it has no rows, under the key computed while the sales
            // were read.
            lock (_ciLock) { _ciAwayKey = key; _ciAwayJson = reply; }
            return reply;
        }

        // 按分类/供应商分桶的货品索引（只含条码货）。
        private CiBuckets CiGetBuckets()
        {
            string rev = CiProdRev();
            long now = DateTime.UtcNow.Ticks;
            lock (_ciBucketGate)
            {
                CiBuckets cur = _ciBuckets;
                // 3,000,000,000 ticks of 100 ns is 300 seconds. Because a young bucket set is
                // reused even when the product revision has changed, a change can take up to five
                // minutes to appear.
                if (cur != null && (cur.Rev == rev || now - cur.At < 3000000000L)) return cur; // 版本未变或 5 分钟内直接复用
                Dictionary<string, string> b2s, id2s;
                CiSupMaps(out b2s, out id2s);
                List<ProdLite> all = AcSnapshot();
                CiBuckets nw = new CiBuckets();
                nw.Rev = rev;
                nw.At = now;
                for (int i = 0; i < all.Count; i++)
                {
                    ProdLite p = all[i];
                    // Null products and products flagged Gone are left out.
                    if (p == null || p.Gone) continue;
                    if ((p.Barcode ?? "").Trim().Length == 0) continue; // 只覆盖条码货
                    string c1 = CiCatOf(p);
                    if (c1.Length > 0)
                    {
                        CiBucketAdd(nw.Cat, "1\t" + c1, p);
                        string c2 = CiSubOf(p);
                        // Category keys are "1" + tab + category and subcategory keys are "2" +
                        // tab + category + tab + subcategory; a subcategory is indexed only under
                        // a non-empty category.
                        if (c2.Length > 0) CiBucketAdd(nw.Cat, "2\t" + c1 + "\t" + c2, p);
                    }
                    string sk = CiSupKey(p, b2s, id2s);
                    if (sk.Length > 0) CiBucketAdd(nw.Sup, sk, p);
                }
                // The new set replaces the shared reference while _ciBucketGate is still held.
                _ciBuckets = nw;
                return nw;
            }
        }

        /// <summary>
        /// Appends p to the list under k, creating the list on first use; each product is added at
        /// most once per key within one build.
        /// </summary>
        private static void CiBucketAdd(Dictionary<string, List<ProdLite>> m, string k, ProdLite p)
        {
            List<ProdLite> l;
            if (!m.TryGetValue(k, out l)) { l = new List<ProdLite>(); m[k] = l; }
            l.Add(p);
        }

        // 近 90 天销量：有条码按条码（小写），否则按 Id；10 分钟内复用缓存。
        private void CiPop(out Dictionary<string, double> byBc, out Dictionary<string, double> byId)
        {
            lock (_ciPopGate)
            {
                long now = DateTime.UtcNow.Ticks;
                // 6,000,000,000 ticks is 600 seconds. Both maps are returned as the shared cached
                // instances, so callers must not modify them.
                if (_ciPopBc != null && now - _ciPopAt < 6000000000L) { byBc = _ciPopBc; byId = _ciPopId; return; }
                Dictionary<string, double> m = new Dictionary<string, double>(StringComparer.Ordinal);
                Dictionary<string, double> id2s = new Dictionary<string, double>(StringComparer.Ordinal);
                try
                {
                    DateTime td = DateTime.Now;
                    // AddDays(-89) makes the window today plus the 89 days before it, 90 calendar
                    // days in all. Report day keys are compared ordinally against this yyyy-MM-dd
                    // string.
                    string from = td.AddDays(-89).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    lock (_rptGate)
                    {
                        int mutN;
                        // Report days are refreshed under _rptGate before _rptDays is read; the
                        // mutation count is not used here.
                        RptRefreshDays(out mutN);
                        if (_rptDays != null)
                            foreach (var kv in _rptDays)
                            {
                                if (string.CompareOrdinal(kv.Key, from) < 0) continue;
                                foreach (RptProd p in kv.Value.Prods.Values)
                                {
                                    if (p.Qty <= 0) continue;
                                    // Barcode totals are keyed in lowercase. Products without a
                                    // barcode fall back to their Id, which keeps its case.
                                    if ((p.Bc ?? "").Length > 0) CiAdd(m, p.Bc.ToLowerInvariant(), p.Qty);
                                    else if ((p.Id ?? "").Length > 0) CiAdd(id2s, p.Id, p.Qty);
                                }
                            }
                    }
                }
                catch { }
                // If an exception is thrown, whatever was summed so far is cached for the full ten
                // minutes, just like a complete result.
                _ciPopBc = m;
                _ciPopId = id2s;
                _ciPopAt = now;
                byBc = m;
                byId = id2s;
            }
        }

        private static double CiDayAge(string ymd, DateTime today)
        {
            // Null, short or unparseable dates return 99999, so they rank as very old. Only the
            // first 10 characters are parsed, so a full ISO timestamp also works; the result is
            // fractional when today carries a time of day.
            if (ymd == null || ymd.Length < 10) return 99999;
            DateTime d;
            if (!DateTime.TryParseExact(ymd.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return 99999;
            return (today - d.Date).TotalDays;
        }

        // 货品末入库日期：优先取末入库池，否则取 CreatedAt 的日期部分；不足 10 位→""。
        private string CiIntakeDay(ProdLite p, Dictionary<string, string> intake)
        {
            // The barcode is trimmed and lowercased to match the keys written by CiIntakeNote.
            string bk = p != null ? (p.Barcode ?? "").Trim().ToLowerInvariant() : "";
            string ia;
            // A stored time shorter than 10 characters is ignored, and the creation date is used
            // instead.
            if (bk.Length > 0 && intake.TryGetValue(bk, out ia) && ia.Length >= 10) return ia.Substring(0, 10);
            string c = p != null ? (p.CreatedAt ?? "") : "";
            return c.Length >= 10 ? c.Substring(0, 10) : "";
        }

        // 末入库池落盘文件。
        private string CiIntakeFile()
        {
            // The file sits in StoreDir and holds the bc time map and the q quantity map.
            return Path.Combine(StoreDir(), "cust-intake.json");
        }

        // 末入库时刻池：首次使用时从本地文件读入（调用方持 _ciInLock）。
        private void CiIntakeLoadLocked()
        {
            // Loading happens once. After the maps exist, even if the file was absent or failed to
            // parse, later calls return at once and never read the file again.
            if (_ciIn != null) return;
            _ciIn = new Dictionary<string, string>(StringComparer.Ordinal);
            _ciInQty = new Dictionary<string, double>(StringComparer.Ordinal);
            try
            {
                string f = CiIntakeFile();
                if (!File.Exists(f)) return;
                string txt = File.ReadAllText(f, Encoding.UTF8);
                // Quantities are parsed on their own, so a broken q section does not stop the time
                // map from loading.
                try { CiIntakeQtyParse(txt, _ciInQty); } catch { }
                // The time map is read by a minimal scanner: from the first '{' after "bc", it
                // takes each pair of quoted strings as key and value. It has no escape handling;
                // CiIntakeNote rejects keys containing quotes or backslashes, and values are
                // times.
                int bi = txt.IndexOf("\"bc\"", StringComparison.Ordinal);
                int ob = bi >= 0 ? txt.IndexOf('{', bi) : -1;
                if (ob < 0) return;
                int i = ob + 1;
                while (i < txt.Length)
                {
                    int q1 = txt.IndexOf('"', i);
                    if (q1 < 0) break;
                    int q2 = txt.IndexOf('"', q1 + 1);
                    if (q2 < 0) break;
                    int q3 = txt.IndexOf('"', q2 + 1);
                    if (q3 < 0) break;
                    int q4 = txt.IndexOf('"', q3 + 1);
                    if (q4 < 0) break;
                    string k = txt.Substring(q1 + 1, q2 - q1 - 1);
                    string v = txt.Substring(q3 + 1, q4 - q3 - 1);
                    // Keys longer than 64 characters and values shorter than 10 are skipped,
                    // matching the limits used when writing.
                    if (k.Length > 0 && k.Length <= 64 && v.Length >= 10) _ciIn[k] = v;
                    int co = txt.IndexOf(',', q4);
                    int bo = txt.IndexOf('}', q4);
                    // Scanning stops when no comma follows or when a closing brace comes before
                    // the next comma, that is, after the last pair of the bc object.
                    if (co < 0 || (bo >= 0 && bo < co)) break;
                    i = co + 1;
                }
            }
            catch { }
        }

        // 末入库快照：返回内存池副本。
        private Dictionary<string, string> CiIntakeSnapshot()
        {
            bool lk = false;
            Dictionary<string, string> snap;
            try
            {
                // Monitor.Enter with a ref flag lets finally release the lock only if it was
                // actually taken. The copy lets callers read the times without holding _ciInLock.
                Monitor.Enter(_ciInLock, ref lk);
                CiIntakeLoadLocked();
                snap = new Dictionary<string, string>(_ciIn, StringComparer.Ordinal);
            }
            finally { if (lk) Monitor.Exit(_ciInLock); }
            return snap;
        }

        // 解析 {"bc":...,"q":{"barcode":float,...}} 的 q 段
        private static void CiIntakeQtyParse(string text, Dictionary<string, double> into)
        {
            if (string.IsNullOrEmpty(text) || into == null) return;
            int qi = text.IndexOf("\"q\":{", StringComparison.Ordinal);
            if (qi < 0) return;
            // Skips the 5 characters of "q":{. For each entry the key is the next quoted string,
            // and the value is the raw text after its colon up to the next comma or closing brace.
            // Example: "q":{"a1":2.5,"b2":1} yields a1 = 2.5 and b2 = 1.
            int i = qi + 5;
            while (i < text.Length)
            {
                int q1 = text.IndexOf('"', i);
                int bo = text.IndexOf('}', i);
                if (q1 < 0) break;
                // A closing brace before the next quote ends the object, which also covers an
                // empty q.
                if (bo >= 0 && bo < q1) break;
                int q2 = text.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                int co = text.IndexOf(':', q2);
                if (co < 0) break;
                int vs = co + 1;
                int ve = vs;
                while (ve < text.Length && text[ve] != ',' && text[ve] != '}') ve++;
                string k = text.Substring(q1 + 1, q2 - q1 - 1);
                string vt = text.Substring(co + 1, ve - vs).Trim();
                double dv;
                // Values that fail invariant-culture parsing, or that parse to NaN or infinity,
                // are skipped without ending the scan.
                if (k.Length > 0 && k.Length <= 64 && double.TryParse(vt, NumberStyles.Float, CultureInfo.InvariantCulture, out dv) && !double.IsNaN(dv) && !double.IsInfinity(dv))
                    into[k] = dv;
                if (ve >= text.Length) break;
                if (text[ve] == '}') break;
                i = ve + 1;
            }
        }

        // 按条码读末入库时刻与数量（内存池）。
        private void CiIntakeOf(ICollection<string> bcs, Dictionary<string, string> atOut, Dictionary<string, double> qtyOut)
        {
            if (bcs == null) return;
            bool lk = false;
            try
            {
                Monitor.Enter(_ciInLock, ref lk);
                CiIntakeLoadLocked();
                // Barcodes are looked up exactly as given with ordinal comparison, so they must
                // already be trimmed and lowercased. Barcodes that are not found leave the output
                // dictionaries untouched.
                foreach (string bc in bcs)
                {
                    if (bc == null) continue;
                    string v;
                    if (atOut != null && _ciIn.TryGetValue(bc, out v)) atOut[bc] = v;
                    double q;
                    if (qtyOut != null && _ciInQty != null && _ciInQty.TryGetValue(bc, out q)) qtyOut[bc] = q;
                }
            }
            finally { if (lk) Monitor.Exit(_ciInLock); }
        }

        // 写端：条码(去空格小写) → 此刻 ISO 时刻入池（内存 + 5s 防抖落盘）。
        private void CiIntakeNote(List<string> barcodes)
        {
            // Without quantities, every listed barcode's stored quantity is removed while its time
            // is still updated.
            CiIntakeNote(barcodes, null);
        }

        /// <summary>
        /// Records LoyNow as the last intake time for each barcode and replaces its stored
        /// quantity. Quantities pair with barcodes by index; a missing, zero, negative or infinite
        /// quantity removes the stored quantity instead.
        /// </summary>
        private void CiIntakeNote(List<string> barcodes, List<double> qtys)
        {
            if (barcodes == null || barcodes.Count == 0) return;
            // AirNoteIntake receives the raw lists before normalization, and its failures do not
            // block local recording.
            try { AirNoteIntake(barcodes, qtys); } catch { }
            string iso = LoyNow();
            Dictionary<string, double> addQ;
            bool lk = false;
            try
            {
                Monitor.Enter(_ciInLock, ref lk);
                CiIntakeLoadLocked();
                if (_ciInQty == null) _ciInQty = new Dictionary<string, double>(StringComparer.Ordinal);
                // 同条码同笔多次出现 → 数量累加
                addQ = new Dictionary<string, double>(StringComparer.Ordinal);
                for (int bi = 0; bi < barcodes.Count; bi++)
                {
                    string bc = (barcodes[bi] ?? "").Trim().ToLowerInvariant();
                    // Rejecting quotes and backslashes keeps the keys readable by the scanner in
                    // CiIntakeLoadLocked; empty and over-long keys are dropped silently.
                    if (bc.Length == 0 || bc.Length > 64 || bc.IndexOf('"') >= 0 || bc.IndexOf('\\') >= 0) continue;
                    _ciIn[bc] = iso;
                    double q = qtys != null && bi < qtys.Count ? qtys[bi] : 0;
                    if (q > 0 && !double.IsInfinity(q))
                    {
                        double ev;
                        addQ.TryGetValue(bc, out ev);
                        // Repeats of one barcode within this call add up, e.g. 3 and 2 give 5.
                        // That sum then replaces the stored quantity rather than adding to it.
                        addQ[bc] = ev + q;
                    }
                    else _ciInQty.Remove(bc);
                }
                foreach (var kv in addQ) _ciInQty[kv.Key] = kv.Value;
                try
                {
                    // The timer is one-shot. Each note pushes the save back to 5 seconds after the
                    // latest note, so a burst of notes produces one write.
                    if (_ciInTimer == null) _ciInTimer = new Timer(CiIntakeSave, null, 5000, Timeout.Infinite);
                    else _ciInTimer.Change(5000, Timeout.Infinite);
                }
                catch { }
            }
            finally { if (lk) Monitor.Exit(_ciInLock); }
            // 末入库变→客户分析缓存全部失效
            lock (_ciLock) _ciRec.Clear();
        }

        /// <summary>
        /// Runs on a timer thread. The JSON is built while holding _ciInLock, and the file is
        /// written after the lock is released. An empty time map returns without writing, which
        /// leaves any existing file as it was. Failures are swallowed; the next note schedules
        /// another save.
        /// </summary>
        private void CiIntakeSave(object st)
        {
            try
            {
                StringBuilder sb = new StringBuilder("{\"bc\":{");
                bool lk = false;
                try
                {
                    Monitor.Enter(_ciInLock, ref lk);
                    if (_ciIn == null || _ciIn.Count == 0) return;
                    int cnt = 0;
                    foreach (var kv in _ciIn) { if (cnt++ > 0) sb.Append(','); sb.Append(JsonQuote(kv.Key)).Append(':').Append(JsonQuote(kv.Value)); }
                    sb.Append("},\"q\":{");
                    int qc = 0;
                    if (_ciInQty != null)
                        foreach (var kv in _ciInQty)
                        {
                            if (!_ciIn.ContainsKey(kv.Key)) continue; // 数量跟随末入库（无末入时刻的条目丢弃）
                            if (qc++ > 0) sb.Append(',');
                            // Quantities keep up to three decimals, e.g. 2.5 → 2.5 and 1.23456 →
                            // 1.235.
                            sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
                        }
                }
                finally { if (lk) Monitor.Exit(_ciInLock); }
                sb.Append("}}");
                // The store directory is created if absent before the write.
                Directory.CreateDirectory(StoreDir());
                WriteAtomic(CiIntakeFile(), Encoding.UTF8.GetBytes(sb.ToString()));
            }
            catch { }
        }

        // 货品行里 stockAdd>0 的条码 → 末入库时刻池（从机不记）。
        private void CiNoteIntakeRows(List<string> products)
        {
            if (products == null || products.Count == 0) return;
            if (HubKind() == "slave") return;
            List<string> bcs = new List<string>();
            List<double> qty = new List<double>();
            for (int i = 0; i < products.Count; i++)
            {
                string p = products[i];
                // The cheap substring test skips rows without a stockAdd member before any number
                // is parsed. Rows with a non-positive addition or no barcode are skipped too.
                if (string.IsNullOrEmpty(p) || p.IndexOf("\"stockAdd\"", StringComparison.Ordinal) < 0) continue;
                double add = LoyDbl(p, "stockAdd", 0);
                if (add <= 0) continue;
                string bc = ShopTicketSync.JsonStr(p, "barcode");
                if (bc.Length == 0) continue;
                bcs.Add(bc);
                qty.Add(add);
            }
            // bcs and qty stay index-aligned because CiIntakeNote pairs them by position; an empty
            // list makes CiIntakeNote return at once.
            CiIntakeNote(bcs, qty);
        }

        // 到货 items（arriveQty，缺省取 add）→ 末入库时刻池（从机不记）。
        private void CiNoteIntakeItems(List<string> items)
        {
            if (items == null || items.Count == 0) return;
            if (HubKind() == "slave") return;
            List<string> bcs = new List<string>();
            List<double> qty = new List<double>();
            for (int i = 0; i < items.Count; i++)
            {
                string it = items[i];
                if (string.IsNullOrEmpty(it)) continue;
                // Only a NaN result falls back to add. Any other arriveQty value, including 0,
                // decides alone.
                double qv = LoyDbl(it, "arriveQty", double.NaN);
                if (double.IsNaN(qv)) qv = LoyDbl(it, "add", 0);
                if (qv <= 0) continue;
                string bc = ShopTicketSync.JsonStr(it, "barcode");
                if (bc.Length == 0) continue;
                bcs.Add(bc);
                qty.Add(qv);
            }
            CiIntakeNote(bcs, qty);
        }

        // 采购单 items（qty，缺省取 quantity）→ 末入库时刻池（从机不记）。
        private void CiNoteIntakePurchase(byte[] obj)
        {
            // PsuNotePurchase runs before the null and slave checks, so it receives every call,
            // and its failures are ignored.
            try { PsuNotePurchase(obj); } catch { }
            if (obj == null || obj.Length == 0) return;
            if (HubKind() == "slave") return;
            List<string> its = ShopTicketSync.ObjectsInArray(obj, "items");
            List<string> bcs = new List<string>();
            List<double> qty = new List<double>();
            for (int i = 0; i < its.Count; i++)
            {
                // qty falls back to quantity only on a NaN result, as with arriveQty for arrivals.
                double qv = LoyDbl(its[i], "qty", double.NaN);
                if (double.IsNaN(qv)) qv = LoyDbl(its[i], "quantity", 0);
                if (qv <= 0) continue;
                string bc = ShopTicketSync.JsonStr(its[i], "barcode");
                if (bc.Length == 0) continue;
                bcs.Add(bc);
                qty.Add(qv);
            }
            CiIntakeNote(bcs, qty);
        }

    }
}

/*
 * Builds the sales report JSON: RptBuildJson settles a date range (by default the span of cached
 * and live days, up to today), loads those days once and reuses them for totals, trend series, a
 * weekday-by-hour heat map, category and supplier groups, top-product, margin and loss lists, a
 * stock summary and restock warnings. Day data comes from the shared _rptDays cache plus the live
 * dictionary passed in. Cost, category, supplier and stock come from the product index, looked up
 * in batches under _prodIdxLock. The static helpers merge per-day product rows by key, track last
 * sale dates, add up cost and group totals, and write arrays straight into the shared
 * StringBuilder, so JSON field order follows call order.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 报表统计构建：累加+排序+拼 JSON。
        private string RptBuildJson(string from, string to, string pfrom, string pto, bool cost, Dictionary<string, RptDay> live, int dirty, long scanMs, Stopwatch sw)
        {
            // 默认区间=有单天范围（与 RptDaysIn 分片文件扫描一致）；无单则今日。
            string today = RptYmd(DateTime.Now);
            // A from value that is not 10 characters means no range was chosen, so the range
            // becomes every cached and live day and the comparison period is dropped. Day keys are
            // compared with ordinal string order, which matches date order only because the keys
            // all have this fixed length.
            if (from.Length != 10)
            {
                string minY = "", maxY = "";
                // Finds the earliest and latest day keys in the cache and then in the live set. An
                // empty minY marks that nothing has been seen yet.
                foreach (string y in _rptDays.Keys)
                {
                    if (minY.Length == 0 || string.CompareOrdinal(y, minY) < 0) minY = y;
                    if (maxY.Length == 0 || string.CompareOrdinal(y, maxY) > 0) maxY = y;
                }
                foreach (string y2 in live.Keys)
                {
                    if (minY.Length == 0 || string.CompareOrdinal(y2, minY) < 0) minY = y2;
                    if (maxY.Length == 0 || string.CompareOrdinal(y2, maxY) > 0) maxY = y2;
                }
                // With no days at all, the range collapses to today alone, which later selects
                // hour granularity.
                if (minY.Length == 0) { minY = today; maxY = today; }
                // Stretches the end up to today. For example, if the last order day was three days
                // ago, the range still ends today, so the trailing empty days show in the series.
                if (string.CompareOrdinal(maxY, today) < 0) maxY = today; // 到今天为止（无将来）
                from = minY;
                to = maxY;
                // The default range has no comparison period. Empty pfrom fails every later Length
                // == 10 check, so all prev/pseries output is skipped.
                pfrom = "";
                pto = "";
            }
            // 本期截止日钳到今天，且不早于起始日。
            string curTo = (string.CompareOrdinal(to, today) > 0) ? today : to;
            // If from lies after today, curTo is raised to from, so the current period never ends
            // before it starts.
            if (string.CompareOrdinal(curTo, from) < 0) curTo = from;
            // 对比期截止按 curTo 同步映射（同天数向后数）
            string pcTo = pto;
            // Maps the current period's elapsed days onto the comparison period. Example: from is
            // the 1st, to is the 31st and today is the 10th, so diff = 9; pfrom on the 1st of the
            // previous month then gives a pcTo 9 days later. pcTo keeps pto when the mapped day is
            // not earlier.
            if (pfrom.Length == 10)
            {
                int diff = (int)(RptDate(curTo) - RptDate(from)).TotalDays;
                DateTime pt = RptDate(pfrom).AddDays(diff);
                if (pt < RptDate(pto)) pcTo = RptYmd(pt);
            }
            // Uses the user's to, not curTo, and counts both ends. A single day gives hour, 2 to
            // 62 days give day, up to 190 give week, and anything longer gives month; a 90-day
            // range gives week.
            int nd = (int)(RptDate(to) - RptDate(from)).TotalDays + 1;
            string gran = (from == to) ? "hour"
                : (nd <= 62) ? "day"
                : (nd <= 190) ? "week"
                : "month";
            // 文件日按天读进内存一遍（统计/明细/热力三段共用）
            List<RptDay> days = new List<RptDay>(RptDaysIn(from, curTo, live));
            // The comparison days are loaded up to the full pto. The pcTo cutoff is applied only
            // when totals and cost are added, while pseries uses all of them.
            List<RptDay> pdays = (pfrom.Length == 10)
                ? new List<RptDay>(RptDaysIn(pfrom, pto, live)) : new List<RptDay>();
            // 近 30 天（含今天）起始日：补货预警与滞销段共用
            string q30 = RptYmd(DateTime.Now.Date.AddDays(-29));
            // 汇总（按 curTo/pcTo 口径；series 仍按用户选的 `to`）
            RptAgg cur = new RptAgg();
            RptAgg prv = new RptAgg();
            // Totals stop at curTo, the same cutoff used for the heat map and cost.
            for (int i = 0; i < days.Count; i++)
                if (string.CompareOrdinal(days[i].Ymd, curTo) <= 0) RptAddDay(cur, days[i]);
            for (int i = 0; i < pdays.Count; i++)
                if (string.CompareOrdinal(pdays[i].Ymd, pcTo) <= 0) RptAddDay(prv, pdays[i]);
            // Days is set after the loops to the count of distinct days that had orders, not the
            // number of calendar days in the range.
            cur.Days = RptDistinctDays(days, from, curTo);
            prv.Days = (pfrom.Length == 10) ? RptDistinctDays(pdays, pfrom, pcTo) : 0;
            // 明细聚合：按 key 合并多天；本地 key 首见锚定 info（单商品钻取/名称回填免回扫）
            Dictionary<string, RptItem> items = new Dictionary<string, RptItem>(StringComparer.Ordinal);
            Dictionary<string, RptItem> pitems = new Dictionary<string, RptItem>(StringComparer.Ordinal);
            Dictionary<string, RptItem> oitems = new Dictionary<string, RptItem>(StringComparer.Ordinal);
            Dictionary<string, string> lastSale = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, RptProd> keyInfo = new Dictionary<string, RptProd>(StringComparer.Ordinal);
            for (int i = 0; i < days.Count; i++) RptMergeItems(items, days[i], keyInfo);
            for (int i = 0; i < pdays.Count; i++) RptMergeItems(pitems, pdays[i], keyInfo);
            // The 30-day window is reloaded on its own and ignores the chosen range, so restock
            // warnings do not change when the user picks other dates.
            foreach (RptDay y in RptDaysIn(q30, today, live)) RptMergeItems(oitems, y, keyInfo);
            // 全部缓存日只汇「最后售出日」供滞销段，不进明细聚合
            if (cost)
            {
                foreach (KeyValuePair<string, RptDay> kv in _rptDays)
                    RptNoteLastSale(lastSale, kv.Value, keyInfo);
                foreach (KeyValuePair<string, RptDay> kv in live)
                    RptNoteLastSale(lastSale, kv.Value, keyInfo);
            }
            // 商品索引：明细 key → 货品（成本/分类/供应商）；索引未就绪→空
            bool idxReady = false;
            // Errors from building the index are swallowed, and readiness is judged only from the
            // flags. When the index is not ready, prodOf stays empty: every item then falls into
            // the empty category and supplier bucket, and no cost, margin or stock figures attach.
            try { EnsureProductIndex(); } catch { }
            idxReady = _prodIdxReady && _prodById != null;
            Dictionary<string, ProdLite> prodOf = new Dictionary<string, ProdLite>(StringComparer.Ordinal);
            if (idxReady)
            {
                // 分批短持 _prodIdxLock 按 id/barcode 查找
                List<string> keys = new List<string>(keyInfo.Keys);
                // Holds the lock for at most 3000 keys at a time and releases it between batches.
                // b is advanced by the inner loop, which is why the outer for has no increment.
                for (int b = 0; b < keys.Count; )
                {
                    int bend = Math.Min(keys.Count, b + 3000);
                    lock (_prodIdxLock)
                    {
                        for (; b < bend; b++)
                        {
                            RptProd info = keyInfo[keys[b]];
                            // Rows with neither an id nor a barcode cannot be matched. Products
                            // flagged Gone are left out of prodOf as if they were unknown.
                            if (info.Id.Length == 0 && info.Bc.Length == 0) continue;
                            ProdLite lit = null;
                            try { lit = FindProdLiteLocked(info.Bc, info.Id); } catch { lit = null; }
                            if (lit != null && !lit.Gone) prodOf[keys[b]] = lit;
                        }
                    }
                }
            }
            // 供应商桶规范化表（锁外读盘）
            Dictionary<string, string> suppCanon = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> suppCanonName = new Dictionary<string, string>(StringComparer.Ordinal);
            // The supplier store is read outside the product lock. If the read fails, both maps
            // stay empty and hasCanon is false, so supplier buckets fall back to the trimmed,
            // lower-cased supplier text.
            try
            {
                string spf = SuppliersStoreFile();
                if (File.Exists(spf)) FillSupplierCanonMaps(File.ReadAllBytes(spf), suppCanon, suppCanonName);
            }
            catch { }
            bool hasCanon = suppCanon.Count > 0 || suppCanonName.Count > 0;
            // 成本（有进价的商品才计入）
            if (cost)
            {
                // Cost uses the same curTo and pcTo cutoffs as the totals. With no comparison
                // period, RptAddCost returns at once because pfrom is empty.
                RptAddCost(cur, days, from, curTo, prodOf);
                RptAddCost(prv, pdays, pfrom, pcTo, prodOf);
            }
            // 构建 JSON
            StringBuilder sb = new StringBuilder(64 * 1024);
            sb.Append("{\"ok\":true,\"ready\":").Append(idxReady ? "true" : "false");
            sb.Append(",\"from\":").Append(JsonQuote(from));
            sb.Append(",\"to\":").Append(JsonQuote(to));
            sb.Append(",\"curTo\":").Append(JsonQuote(curTo));
            sb.Append(",\"pfrom\":").Append(JsonQuote(pfrom));
            sb.Append(",\"pto\":").Append(JsonQuote(pto));
            // pcTo is echoed only when a comparison period exists. Otherwise it is sent as an
            // empty string.
            sb.Append(",\"pcTo\":").Append(JsonQuote((pfrom.Length == 10) ? pcTo : ""));
            sb.Append(",\"today\":").Append(JsonQuote(today));
            sb.Append(",\"gran\":").Append(JsonQuote(gran));
            sb.Append(",\"cost\":").Append(cost ? "true" : "false");
            sb.Append(",\"cur\":"); RptAggJson(sb, cur, cost);
            if (pfrom.Length == 10) { sb.Append(",\"prev\":"); RptAggJson(sb, prv, cost); }
            // 趋势（用户选定区间·不随本期缩短）：bucket 聚合，桶内不跨本期/对比期
            List<string> series = RptBuckets(from, to, gran);
            List<string> pseries = (pfrom.Length == 10) ? RptBuckets(pfrom, pto, gran) : new List<string>();
            sb.Append(",\"series\":"); RptSeriesJson(sb, series, gran, days, from, curTo, cost, prodOf);
            if (pfrom.Length == 10) { sb.Append(",\"pseries\":"); RptSeriesJson(sb, pseries, gran, pdays, pfrom, pto, cost, prodOf); }
            // 时段热力图：范围内每天按 星期×小时 分桶累加（后端预聚合·前端只画格子）
            // idx = weekday(0=周一) × 24 + hour；weekday 按该天日期算
            int[] dowH = new int[168]; double[] dowA = new double[168];
            // dowH and dowA are indexed as weekday × 24 + hour with Monday as 0. For example,
            // Wednesday 14:00 maps to 2 × 24 + 14 = 62.
            int[] dwDays = new int[7]; double[] dwT = new double[7]; int[] dwTk = new int[7];
            for (int i = 0; i < days.Count; i++)
            {
                RptDay d = days[i];
                if (string.CompareOrdinal(d.Ymd, curTo) > 0) continue; // 与汇总一致：本地今天为止
                // DayOfWeek gives Sunday as 0, so (0 + 6) % 7 = 6 moves Sunday to the end and
                // Monday to 0.
                int wd = ((int)RptDate(d.Ymd).DayOfWeek + 6) % 7;      // 0=周一 … 6=周日
                for (int h = 0; h < 24; h++) { dowH[wd * 24 + h] += d.HourN[h]; dowA[wd * 24 + h] += d.HourAmt[h]; }
                dwT[wd] += d.Turnover; dwTk[wd] += d.TkN;
            }
            // Counts calendar days per weekday from from to curTo, whether or not they had orders,
            // so the front end can average per weekday. A Monday-to-Sunday range gives 1 for each
            // weekday.
            for (DateTime dd = RptDate(from); dd <= RptDate(curTo); dd = dd.AddDays(1)) dwDays[((int)dd.DayOfWeek + 6) % 7]++;
            sb.Append(",\"heat\":{\"n\":[");
            for (int i = 0; i < 168; i++) { if (i > 0) sb.Append(','); sb.Append(dowH[i]); }
            sb.Append("],\"amt\":[");
            for (int i = 0; i < 168; i++) { if (i > 0) sb.Append(','); sb.Append(RptM(dowA[i])); }
            sb.Append("]},\"dow\":{\"days\":[");
            for (int i = 0; i < 7; i++) { if (i > 0) sb.Append(','); sb.Append(dwDays[i]); }
            sb.Append("],\"amt\":[");
            for (int i = 0; i < 7; i++) { if (i > 0) sb.Append(','); sb.Append(RptM(dwT[i])); }
            sb.Append("],\"tk\":[");
            for (int i = 0; i < 7; i++) { if (i > 0) sb.Append(','); sb.Append(dwTk[i]); }
            sb.Append("]}");
            // 分组：分类 / 供应商（未分配归 key 空串）
            Dictionary<string, RptGroup> cats = new Dictionary<string, RptGroup>(StringComparer.Ordinal);
            Dictionary<string, RptGroup> sups = new Dictionary<string, RptGroup>(StringComparer.Ordinal);
            Dictionary<string, RptGroup> prevCats = new Dictionary<string, RptGroup>(StringComparer.Ordinal);
            // Items without a matching product get an empty category and supplier key, which
            // gathers them into one unassigned bucket.
            foreach (KeyValuePair<string, RptItem> kv in items)
            {
                RptItem it = kv.Value;
                ProdLite p; prodOf.TryGetValue(kv.Key, out p);
                // 无货品信息时分类/供应商归未分配
                string cat = (p != null) ? (p.Category ?? "").Trim() : "";
                // The literal unassigned category text is folded into the empty key, so it shares
                // a bucket with products that have no category.
                if (cat == "未分配") cat = "";
                RptGroupAdd(cats, cat, cat, it, p, cost);
                string skey = "", sname = "";
                // Supplier values flagged by IsUnassignedSupplierToken stay in the empty bucket.
                // The display name comes from suppCanon when skey is listed there, and otherwise
                // from the raw trimmed supplier.
                if (p != null && !IsUnassignedSupplierToken(p.Supplier))
                {
                    skey = hasCanon ? CanonSupplierBucket(p.Supplier, suppCanon, suppCanonName) : (p.Supplier ?? "").Trim().ToLowerInvariant();
                    sname = (skey.Length > 0 && suppCanon.TryGetValue(skey, out string dn)) ? dn : (p.Supplier ?? "").Trim();
                }
                RptGroupAdd(sups, skey, sname, it, p, cost);
            }
            // 对比期按分类聚合（供钻取页「对上个周期」用）
            foreach (KeyValuePair<string, RptItem> kv in pitems)
            {
                ProdLite p; prodOf.TryGetValue(kv.Key, out p);
                string cat = (p != null) ? (p.Category ?? "").Trim() : "";
                if (cat == "未分配") cat = "";
                RptGroupAdd(prevCats, cat, cat, kv.Value, p, false);
            }
            // Only categories get comparison data. Suppliers pass null.
            sb.Append(",\"cats\":"); RptGroupsJson(sb, cats, RptGroupMax, cost, prevCats);
            sb.Append(",\"sups\":"); RptGroupsJson(sb, sups, RptGroupMax, cost, null);
            // 商品按金额降序，topAmt 取前 10
            List<RptItem> arr = RptCollapse(items, prodOf);
            arr.Sort(delegate (RptItem a, RptItem b) { return b.Amt.CompareTo(a.Amt); });
            sb.Append(",\"prodN\":").Append(arr.Count);
            sb.Append(",\"topAmt\":"); RptItemsJson(sb, arr, 10, cost, null);
            if (cost)
            {
                // 高毛利榜：毛利额(金额−数量×成本)降序
                List<RptItem> mgs = new List<RptItem>();
                List<RptItem> loss = new List<RptItem>();
                for (int i = 0; i < arr.Count; i++)
                {
                    RptItem it = arr[i];
                    // Margin candidates need a positive cost, quantity and amount. A unit price
                    // more than 0.0001 below cost marks a loss: an amount of 9 for 3 units gives 3
                    // per unit, which is below a cost of 3.5.
                    if (it.P != null && it.P.Cost > 0 && it.Qty > 0 && it.Amt > 0)
                    {
                        mgs.Add(it);
                        if (it.Amt / it.Qty < it.P.Cost - 0.0001) loss.Add(it); // 售价低于成本=毛利为负
                    }
                }
                // Sorts by gross margin, amount − quantity × cost, from high to low. For example,
                // 100 − 10 × 6 = 40.
                mgs.Sort(delegate (RptItem a, RptItem b) { return (b.Amt - b.Qty * b.P.Cost).CompareTo(a.Amt - a.Qty * a.P.Cost); });
                sb.Append(",\"topMargin\":"); RptItemsJson(sb, mgs, 10, true, null);
                // 负毛利样本（亏损=倒挂/改价设错）：售价低于成本·按亏损额降序
                loss.Sort(delegate (RptItem a, RptItem b) { return (b.Qty * b.P.Cost - b.Amt).CompareTo(a.Qty * a.P.Cost - a.Amt); });
                sb.Append(",\"lossN\":").Append(loss.Count);
                sb.Append(",\"loss\":"); RptItemsJson(sb, loss, 20, true, null);
            }
            // 库存快照（取自供应商估值）；滞销=有售出记录但近 30 天无售且仍有库存
            sb.Append(",\"stock\":{");
            {
                // 库存数据未就绪时 ready=false，数值为 0
                double lvNow = 0, lvOut = 0; int sN = 0, soN = 0; bool sOk = false;
                try
                {
                    // Reuses the body of the supplier-values response. Readiness is detected by
                    // the literal "ready":true substring before the fields are read. Stock value
                    // is okVal + outVal, and any failure leaves the zeros in place.
                    HttpRes lvRes = HandleSupplierValues();
                    string lvJ = (lvRes != null && lvRes.Body != null) ? Encoding.UTF8.GetString(lvRes.Body) : "";
                    if (lvJ.IndexOf("\"ready\":true", StringComparison.Ordinal) >= 0)
                    {
                        sOk = true;
                        sN = (int)RptNum(ShopTicketSync.JsonBare(lvJ, "n"));
                        soN = (int)RptNum(ShopTicketSync.JsonBare(lvJ, "stockout"));
                        lvOut = RptNum(ShopTicketSync.JsonBare(lvJ, "outVal"));
                        lvNow = RptNum(ShopTicketSync.JsonBare(lvJ, "okVal")) + lvOut;
                    }
                }
                catch { }
                sb.Append("\"ready\":").Append(sOk ? "true" : "false");
                sb.Append(",\"n\":").Append(sN);
                sb.Append(",\"stockout\":").Append(soN);
                if (cost)
                {
                    sb.Append(",\"value\":").Append(RptM(lvNow)); sb.Append(",\"outVal\":").Append(RptM(lvOut));
                    // 近 30 天有售出的货品
                    Dictionary<ProdLite, bool> seen = new Dictionary<ProdLite, bool>();
                    Dictionary<ProdLite, bool> soldIn = new Dictionary<ProdLite, bool>();
                    foreach (KeyValuePair<string, string> kv in lastSale)
                    {
                        ProdLite lp;
                        if (!prodOf.TryGetValue(kv.Key, out lp)) continue;
                        if (string.CompareOrdinal(kv.Value, q30) >= 0) soldIn[lp] = true;
                    }
                    double slowVal = 0; int slowN = 0;
                    foreach (KeyValuePair<string, string> kv in lastSale)
                    {
                        ProdLite lp;
                        if (!prodOf.TryGetValue(kv.Key, out lp)) continue;
                        if (soldIn.ContainsKey(lp) || seen.ContainsKey(lp)) continue;
                        seen[lp] = true;
                        double st = lp.StockShop + lp.StockWh;
                        if (st <= 0) continue;
                        slowN++;
                        if (lp.Cost > 0) slowVal += st * lp.Cost;
                    }
                    sb.Append(",\"slowN\":").Append(slowN);
                    sb.Append(",\"slowVal\":").Append(RptM(slowVal));
                }
            }
            // 补货预警：近 30 天售出货品·当下库存不足 7 天日均·按销量降序
            List<RptItem> prodAll = RptCollapse(oitems, prodOf);
            List<RptItem> low = new List<RptItem>();
            int zn = 0;
            for (int i = 0; i < prodAll.Count; i++)
            {
                RptItem it = prodAll[i];
                if (it.P == null || it.Qty <= 0) continue; // 无货品信息无基线
                // Example: 60 sold in 30 days gives an average of 2 a day, so 7 days need 14, and
                // a stock of 10 is flagged low. Stock of zero or less, including NaN through the
                // negated test, is counted in zeroN and not listed.
                double avg = it.Qty / 30.0; // 30 天窗日均
                double have = it.P.StockShop + it.P.StockWh;
                if (!(have > 0)) { zn++; continue; } // 断货：期内售过却无货
                if (have < avg * 7.0) low.Add(it);
            }
            // Higher sales come first. On a tie, the product with less stock comes first.
            low.Sort(delegate (RptItem a, RptItem b)
            {
                int r = b.Qty.CompareTo(a.Qty);
                if (r != 0) return r;
                return (a.P.StockShop + a.P.StockWh).CompareTo(b.P.StockShop + b.P.StockWh);
            });
            sb.Append(",\"lowN\":").Append(low.Count);
            sb.Append(",\"zeroN\":").Append(zn);
            sb.Append(",\"low\":"); RptItemsJson(sb, low, 30, cost, "q30");
            // Closes the stock object, so lowN, zeroN and low are nested inside stock rather than
            // at the top level.
            sb.Append('}');
            // Diagnostic fields. ms is read last, so it covers the whole build from whenever the
            // caller started sw.
            sb.Append(",\"cachedDays\":").Append(_rptDays.Count);
            sb.Append(",\"dirty\":").Append(dirty);
            sb.Append(",\"liveDays\":").Append(live.Count);
            sb.Append(",\"scanMs\":").Append(scanMs);
            sb.Append(",\"ms\":").Append(sw.ElapsedMilliseconds);
            sb.Append('}');
            return sb.ToString();
        }

        // 区间内有单（N>0）的不同日期数
        private static int RptDistinctDays(List<RptDay> days, string from, string to)
        {
            // A bound that is not 10 characters, such as the empty pfrom, gives 0.
            if (from.Length != 10 || to.Length != 10) return 0;
            // Counts only days with orders (N > 0) inside the bounds. A day key listed more than
            // once is counted once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < days.Count; i++)
            {
                RptDay d = days[i];
                if (d.N > 0 && string.CompareOrdinal(d.Ymd, from) >= 0 && string.CompareOrdinal(d.Ymd, to) <= 0) seen.Add(d.Ymd);
            }
            return seen.Count;
        }

        // 把一天的商品明细按 key 合并进聚合表；key 首见时记下其 info
        private static void RptMergeItems(Dictionary<string, RptItem> into, RptDay d, Dictionary<string, RptProd> keyInfo)
        {
            // The first row seen for a key sets Id, Bc and Name. Later rows only add Qty and Amt,
            // so a name from a later day never replaces it. keyInfo is shared across calls, so
            // call order decides which RptProd a key keeps.
            foreach (KeyValuePair<string, RptProd> kv in d.Prods)
            {
                RptItem it;
                if (!into.TryGetValue(kv.Key, out it))
                {
                    it = new RptItem();
                    it.Key = kv.Key;
                    it.Id = kv.Value.Id;
                    it.Bc = kv.Value.Bc;
                    it.Name = kv.Value.Name;
                    into[kv.Key] = it;
                }
                it.Qty += kv.Value.Qty;
                it.Amt += kv.Value.Amt;
                if (!keyInfo.ContainsKey(kv.Key)) keyInfo[kv.Key] = kv.Value;
            }
        }

        // 记录每个 key 的最后售出日（仅数量>0）
        private static void RptNoteLastSale(Dictionary<string, string> last, RptDay d, Dictionary<string, RptProd> keyInfo)
        {
            foreach (KeyValuePair<string, RptProd> kv in d.Prods)
            {
                // Only rows with a positive quantity count as a sale, so rows with zero or
                // negative quantity never set a date. Day order does not matter, because the later
                // key always wins by ordinal comparison.
                if (!(kv.Value.Qty > 0)) continue;
                string prev;
                if (!last.TryGetValue(kv.Key, out prev) || string.CompareOrdinal(d.Ymd, prev) > 0) last[kv.Key] = d.Ymd;
                if (!keyInfo.ContainsKey(kv.Key)) keyInfo[kv.Key] = kv.Value;
            }
        }

        // 区间内成本额（数量×进价）与对应的覆盖销售额
        private static void RptAddCost(RptAgg agg, List<RptDay> days, string from, string to, Dictionary<string, ProdLite> prodOf)
        {
            // Bounds that are not 10 characters add nothing. Only products with a positive cost
            // count, and CovAmt sums the sales of exactly those rows so margin can be measured on
            // a matching base. Example: qty 2 at cost 5 and amount 14 adds 10 to CostAmt and 14 to
            // CovAmt.
            if (from.Length != 10 || to.Length != 10) return;
            for (int i = 0; i < days.Count; i++)
            {
                RptDay d = days[i];
                if (string.CompareOrdinal(d.Ymd, from) < 0 || string.CompareOrdinal(d.Ymd, to) > 0) continue;
                foreach (KeyValuePair<string, RptProd> kv in d.Prods)
                {
                    ProdLite p;
                    if (prodOf.TryGetValue(kv.Key, out p) && p.Cost > 0)
                    {
                        agg.CostAmt += kv.Value.Qty * p.Cost;
                        agg.CovAmt += kv.Value.Amt;
                    }
                }
            }
        }

        // 趋势序列：按小时（单日）或日/周/月桶聚合
        private void RptSeriesJson(StringBuilder sb, List<string> buckets, string gran, List<RptDay> days, string from, string to, bool cost, Dictionary<string, ProdLite> prodOf)
        {
            // Every bucket is created in advance, so the output keeps bucket order and includes
            // empty buckets. Days whose bucket key is not in the list are skipped.
            Dictionary<string, RptAgg> byKey = new Dictionary<string, RptAgg>(StringComparer.Ordinal);
            for (int i = 0; i < buckets.Count; i++) byKey[buckets[i]] = new RptAgg();
            for (int i = 0; i < days.Count; i++)
            {
                RptDay d = days[i];
                if (string.CompareOrdinal(d.Ymd, from) < 0 || string.CompareOrdinal(d.Ymd, to) > 0) continue;
                // In hour mode, buckets must hold the two-digit keys 00 to 23, because the indexer
                // below does not check for them. Only ticket count and amount are added, and the
                // other fields are left out of the output.
                if (gran == "hour")
                {
                    for (int h = 0; h < 24; h++)
                    {
                        RptAgg hb = byKey[h.ToString("00", CultureInfo.InvariantCulture)];
                        hb.TkN += d.HourN[h];
                        hb.TkAmt += d.HourAmt[h];
                    }
                }
                else
                {
                    RptAgg g;
                    if (!byKey.TryGetValue(RptBucketKey(d.Ymd, gran), out g)) continue;
                    RptAddDay(g, d);
                    // Days counts only days with orders that fall in the bucket, matching
                    // RptDistinctDays.
                    if (d.N > 0) g.Days++;
                    if (cost)
                    {
                        foreach (KeyValuePair<string, RptProd> kv in d.Prods)
                        {
                            ProdLite p;
                            if (prodOf.TryGetValue(kv.Key, out p) && p.Cost > 0)
                            {
                                g.CostAmt += kv.Value.Qty * p.Cost;
                                g.CovAmt += kv.Value.Amt;
                            }
                        }
                    }
                }
            }
            sb.Append('[');
            for (int i = 0; i < buckets.Count; i++)
            {
                RptAgg k = byKey[buckets[i]];
                if (i > 0) sb.Append(',');
                sb.Append("{\"k\":").Append(JsonQuote(buckets[i]));
                sb.Append(",\"tkN\":").Append(k.TkN);
                sb.Append(",\"tkAmt\":").Append(RptM(k.TkAmt));
                if (gran != "hour")
                {
                    sb.Append(",\"turnover\":").Append(RptM(k.Turnover));
                    sb.Append(",\"n\":").Append(k.N);
                    sb.Append(",\"qty\":").Append(RptQ(k.Qty));
                    sb.Append(",\"ret\":").Append(RptM(k.ReturnAmt));
                    sb.Append(",\"days\":").Append(k.Days);
                    if (cost)
                    {
                        sb.Append(",\"costAmt\":").Append(RptM(k.CostAmt));
                        sb.Append(",\"covAmt\":").Append(RptM(k.CovAmt));
                    }
                }
                sb.Append('}');
            }
            sb.Append(']');
        }

        // 明细项并入分组（有进价时累计成本）
        private static void RptGroupAdd(Dictionary<string, RptGroup> g, string key, string name, RptItem it, ProdLite p, bool cost)
        {
            // A group's name is set by the first item added under its key. Later items with the
            // same key add to its totals but keep that name.
            RptGroup grp;
            if (!g.TryGetValue(key, out grp))
            {
                grp = new RptGroup();
                grp.Key = key;
                grp.Name = name;
                g[key] = grp;
            }
            grp.Amt += it.Amt;
            grp.Qty += it.Qty;
            // Cost is added only in cost mode and for products with a positive cost, and CovAmt
            // holds the sales those costs cover.
            if (cost && p != null && p.Cost > 0)
            {
                grp.CostAmt += it.Qty * p.Cost;
                grp.CovAmt += it.Amt;
            }
        }

        // 分组按金额降序输出，超过 top 的合并为 "__other"
        private static void RptGroupsJson(StringBuilder sb, Dictionary<string, RptGroup> g, int top, bool cost, Dictionary<string, RptGroup> prev)
        {
            // Groups are sorted by amount from high to low, and the first top groups are written
            // as they are. The rest are summed into one "__other" group, written last with no name
            // and no comparison lookup. With top = 3 and five groups, groups four and five merge.
            List<RptGroup> list = new List<RptGroup>(g.Values);
            list.Sort(delegate (RptGroup a, RptGroup b) { return b.Amt.CompareTo(a.Amt); });
            sb.Append('[');
            RptGroup other = null;
            int shown = 0;
            for (int i = 0; i < list.Count; i++)
            {
                RptGroup grp = list[i];
                if (shown >= top)
                {
                    if (other == null)
                    {
                        other = new RptGroup();
                        other.Key = "__other";
                    }
                    other.Amt += grp.Amt;
                    other.Qty += grp.Qty;
                    other.CostAmt += grp.CostAmt;
                    other.CovAmt += grp.CovAmt;
                }
                else
                {
                    if (shown > 0) sb.Append(',');
                    shown++;
                    RptGroupJson(sb, grp, cost, prev);
                }
            }
            if (other != null)
            {
                if (shown > 0) sb.Append(',');
                RptGroupJson(sb, other, cost, null);
            }
            sb.Append(']');
        }
    }
}

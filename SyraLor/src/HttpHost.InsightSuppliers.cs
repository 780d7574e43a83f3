/*
 * Builds the JSON for the supplier and customer insight reports from per-day sales data.
 * InsSupCompute groups every product under a supplier key and sums stock, slow-moving stock, net
 * sales and cost coverage. It then turns ratios into 0..1 sub-scores, weights them into a 0..100
 * score and ranks the rows. The result is cached per key and stamp, and both supplier endpoints
 * reuse it. InsHabitsJson combines a weekday×hour heat grid, ticket-total buckets and percentiles,
 * a member summary and co-purchase pair statistics from InsPairsJson, and caches the finished
 * string. InsMembers and InsCustomerBook gather per-customer visit totals and contact fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 供应商汇总与评分（按期间与滞销天数缓存）
        InsSupRes InsSupCompute(string from, string to, int days, int slowDays, Dictionary<string, InsDay> live, string stamp)
        {
            // The cache key holds from, to and slowDays; days is not part of it, and the entry is
            // stored and looked up together with stamp.
            string ck = "sup|" + from + "|" + to + "|" + slowDays;
            var cached = InsCacheGet(ck, stamp) as InsSupRes;
            if (cached != null) return cached;
            var res = new InsSupRes();
            res.From = from; res.To = to; res.Days = days; res.SlowDays = slowDays;
            // The per-product map ByP built here is reused by InsSupplierJson for sorting and
            // per-product rows, so it is kept on the result.
            var aggs = InsAggregate(from, to, live);
            InsResolve(aggs);
            res.ByP = InsCollapse(aggs);
            res.Last = InsLastSaleCached(live, stamp);
            var info = InsSuppliers();
            // Cutoff date for slow stock: a product whose last sale falls on or before this day
            // counts as slow. The ordinal string comparisons below rely on RptYmd giving a
            // fixed-width, year-first form.
            string slowYmd = RptYmd(DateTime.Now.Date.AddDays(-slowDays));
            var map = new Dictionary<string, InsSupRow>(StringComparer.Ordinal);
            List<ProdLite> prods = InsAllProducts();
            // The loop runs over all products, not only sold ones, so unsold products still add to
            // ProdN, stock value and slow counts.
            for (int i = 0; i < prods.Count; i++)
            {
                ProdLite p = prods[i];
                // An empty key collects products with no supplier; that row is split off as
                // Unassigned after scoring.
                string k = InsSupKey(p, info);
                InsSupRow row;
                if (!map.TryGetValue(k, out row))
                {
                    row = new InsSupRow();
                    row.Key = k;
                    row.Name = InsSupName(k, p, info);
                    row.Code = InsSupCode(k, info);
                    map[k] = row;
                }
                row.ProdN++;
                double stock = InsStock(p);
                // Only positive stock is valued or checked for slowness; zero or negative stock
                // adds nothing here.
                if (stock > 0)
                {
                    // Stock without a positive cost adds to the StockNoCost quantity instead of
                    // StockVal, so the slow share and turnover use only costed stock.
                    if (p.Cost > 0) row.StockVal += stock * p.Cost; else row.StockNoCost += stock;
                    string last; bool slow;
                    // With no recorded sale, the creation date decides instead; a missing or
                    // shorter-than-10-character date counts as slow.
                    if (res.Last.TryGetValue(p, out last)) slow = string.CompareOrdinal(last, slowYmd) <= 0;
                    else
                    {
                        string created = (p.CreatedAt ?? "").Trim();
                        slow = created.Length < 10 || string.CompareOrdinal(created.Substring(0, 10), slowYmd) <= 0;
                    }
                    if (slow)
                    {
                        row.SlowN++;
                        if (p.Cost > 0) row.SlowVal += stock * p.Cost;
                    }
                }
                InsAgg agg;
                if (res.ByP.TryGetValue(p, out agg))
                {
                    // A product is active only if it sold a positive quantity in the range;
                    // returns alone do not count.
                    if (agg.SoldQty > 0) row.ActiveN++;
                    row.SoldQty += agg.SoldQty; row.RetQty += agg.RetQty;
                    double net = agg.SoldAmt - agg.RetAmt;
                    row.Amt += net;
                    double unit = InsUnitCost(agg);
                    // Cost is booked only when a unit cost is known, as net quantity × unit cost:
                    // sold 10, returned 2, unit 3 gives 24. Sales without cost go to NoCostAmt, so
                    // Gm is measured over covered sales only.
                    if (unit > 0) { row.CovAmt += net; row.CostAmt += (agg.SoldQty - agg.RetQty) * unit; }
                    else row.NoCostAmt += net;
                }
            }
            double maxAmt = 0;
            // The unassigned row (empty key) is left out of the maximum, so it can never set the
            // scale for the amount score.
            foreach (var kv in map) if (kv.Key.Length > 0 && kv.Value.Amt > maxAmt) maxAmt = kv.Value.Amt;
            foreach (var kv in map)
            {
                var r = kv.Value;
                // When CovAmt is not positive, Gm is left unchanged; the IsNaN checks below treat
                // NaN as a missing component.
                if (r.CovAmt > 0) r.Gm = (r.CovAmt - r.CostAmt) / r.CovAmt;
                r.ActRate = r.ProdN > 0 ? (double)r.ActiveN / r.ProdN : 0;
                if (r.StockVal > 0) r.SlowShare = r.SlowVal / r.StockVal;
                r.RetRate = r.SoldQty > 0 ? r.RetQty / r.SoldQty : 0;
                // Turnover days = stock value / average daily cost. StockVal 3000 with CostAmt 900
                // over 30 days gives 30 per day, so 100 days.
                double dailyCost = r.CostAmt / days;
                if (dailyCost > 0) r.TurnDays = r.StockVal / dailyCost;
                // 各项得分归一到 0..1
                r.SAmt = maxAmt > 0 && r.Amt > 0 ? Math.Min(1, r.Amt / maxAmt) : 0;
                // Margin score reaches 1 at 50% margin: Gm 0.25 gives 0.5, and a negative margin
                // gives 0.
                if (!double.IsNaN(r.Gm)) r.SGm = Math.Max(0, Math.Min(1, r.Gm / 0.5));
                r.SAct = r.ActRate;
                // Linear from 1 at 30 days to 0 at 360 days: 195 days gives 1 − 165/330 = 0.5.
                // Stock with no sales in the range scores 0; no turnover and no such stock leave
                // it missing.
                if (!double.IsNaN(r.TurnDays))
                    r.STurn = r.TurnDays <= 30 ? 1 : r.TurnDays >= 360 ? 0 : 1 - (r.TurnDays - 30) / 330;
                else if (r.StockVal > 0 && r.SoldQty <= 0)
                    r.STurn = 0;
                if (!double.IsNaN(r.SlowShare)) r.SSlow = 1 - r.SlowShare;
                // A 10% return rate or more scores 0, and a 5% rate scores 0.5.
                r.SRet = 1 - Math.Min(1, r.RetRate / 0.1);
                // 缺失的分项不计入权重
                double wSum = 50, acc = 20 * r.SAmt + 20 * r.SAct + 10 * r.SRet;
                if (!double.IsNaN(r.SGm)) { wSum += InsWGm; acc += InsWGm * r.SGm; }
                if (!double.IsNaN(r.STurn)) { wSum += InsWTurn; acc += InsWTurn * r.STurn; }
                if (!double.IsNaN(r.SSlow)) { wSum += 10; acc += 10 * r.SSlow; }
                r.Score = wSum > 0 ? 100 * acc / wSum : 0;
                // Rows with fewer than 10 units sold are flagged Few; the threshold 10 is also
                // sent to the client as minQty.
                r.Few = r.SoldQty < 10;
                if (kv.Key.Length == 0) res.Unassigned = r; else res.Rows.Add(r);
            }
            // Few rows sort after all others. Within each group, the higher score comes first,
            // with ties broken by the higher net amount.
            res.Rows.Sort(delegate(InsSupRow x, InsSupRow y)
            {
                if (x.Few != y.Few) return x.Few ? 1 : -1;
                int c = y.Score.CompareTo(x.Score);
                return c != 0 ? c : y.Amt.CompareTo(x.Amt);
            });
            // Ranks start at 1 and Few rows get 0; since Few rows sort last, the real ranks stay
            // contiguous.
            for (int i = 0; i < res.Rows.Count; i++) res.Rows[i].Rank = res.Rows[i].Few ? 0 : i + 1;
            InsCachePut(ck, stamp, res);
            return res;
        }

        /// <summary>
        /// NaN and infinities become JSON null; other values are formatted as money, or rounded to
        /// 4 decimals.
        /// </summary>
        static string InsNaN(double v, bool money)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "null";
            return money ? RptM(v) : RptD(Math.Round(v, 4));
        }

        // 一个供应商行的 JSON 字段。
        static void InsSupRowJson(StringBuilder sb, InsSupRow r, bool cost)
        {
            sb.Append("{\"k\":").Append(JsonQuote(r.Key))
              .Append(",\"name\":").Append(JsonQuote(r.Name))
              .Append(",\"code\":").Append(JsonQuote(r.Code));
            sb.Append(",\"rank\":").Append(r.Rank);
            if (r.Few) sb.Append(",\"few\":true");
            sb.Append(",\"prodN\":").Append(r.ProdN)
              .Append(",\"activeN\":").Append(r.ActiveN)
              .Append(",\"slowN\":").Append(r.SlowN);
            sb.Append(",\"qty\":").Append(RptQ(r.SoldQty)).Append(",\"retQty\":").Append(RptQ(r.RetQty));
            sb.Append(",\"amt\":").Append(RptM(r.Amt));
            sb.Append(",\"act\":").Append(InsNaN(r.ActRate, false));
            sb.Append(",\"ret\":").Append(InsNaN(r.RetRate, false));
            // Cost, margin, stock value, turnover and the score breakdown are written only when
            // cost is true.
            if (cost)
            {
                sb.Append(",\"covAmt\":").Append(RptM(r.CovAmt))
                  .Append(",\"costAmt\":").Append(RptM(r.CostAmt))
                  .Append(",\"noCostAmt\":").Append(RptM(r.NoCostAmt))
                  .Append(",\"margin\":").Append(RptM(r.CovAmt - r.CostAmt))
                  .Append(",\"gm\":").Append(InsNaN(r.Gm, false))
                  .Append(",\"stockVal\":").Append(RptM(r.StockVal))
                  .Append(",\"slowVal\":").Append(RptM(r.SlowVal))
                  .Append(",\"slowShare\":").Append(InsNaN(r.SlowShare, false))
                  .Append(",\"turn\":").Append(double.IsNaN(r.TurnDays) ? "null" : RptQ(Math.Round(r.TurnDays, 1)));
                sb.Append(",\"s\":{\"amt\":").Append(InsNaN(r.SAmt, false))
                  .Append(",\"gm\":").Append(InsNaN(r.SGm, false))
                  .Append(",\"act\":").Append(InsNaN(r.SAct, false))
                  .Append(",\"turn\":").Append(InsNaN(r.STurn, false))
                  .Append(",\"slow\":").Append(InsNaN(r.SSlow, false))
                  .Append(",\"ret\":").Append(InsNaN(r.SRet, false)).Append('}');
                sb.Append(",\"score\":").Append(RptQ(Math.Round(r.Score, 1)));
            }
            sb.Append('}');
        }

        // 供应商列表（需成本权限）
        string InsSuppliersJson(string qp, bool cost, Dictionary<string, InsDay> live, string stamp)
        {
            // Without cost permission the reply is an error object, and nothing is computed.
            if (!cost) return "{\"ok\":false,\"error\":\"cost\"}";
            string from, to; int days;
            InsRange(qp, live, out from, out to, out days);
            // The slow-stock window comes from the "slow" query value, with default 60 and limits
            // 1 to 3650.
            int slowDays = InsInt(QueryVal(qp, "slow"), 60, 1, 3650);
            var res = InsSupCompute(from, to, days, slowDays, live, stamp);
            var sb = new StringBuilder(64 * 1024);
            sb.Append("{\"ok\":true,\"kind\":\"suppliers\",\"from\":").Append(JsonQuote(from))
              .Append(",\"to\":").Append(JsonQuote(to))
              .Append(",\"days\":").Append(days).Append(",\"slowDays\":").Append(slowDays);
            // 权重随协议下发，前端解读分解条/评分时与本地算法同源。
            sb.Append(",\"w\":{\"amt\":").Append(20d)
              .Append(",\"gm\":").Append(InsWGm)
              .Append(",\"act\":").Append(20d)
              .Append(",\"turn\":").Append(InsWTurn)
              .Append(",\"slow\":").Append(10d)
              .Append(",\"ret\":").Append(10d).Append('}');
            sb.Append(",\"minQty\":").Append(10d);
            sb.Append(",\"rows\":[");
            for (int i = 0; i < res.Rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                InsSupRowJson(sb, res.Rows[i], true);
            }
            sb.Append(']');
            // The no-supplier row is sent separately under "unassigned", never inside "rows".
            if (res.Unassigned != null) { sb.Append(",\"unassigned\":"); InsSupRowJson(sb, res.Unassigned, true); }
            sb.Append('}');
            return sb.ToString();
        }

        // 单个供应商的商品列表（分页；排序：销售金额→库存成本值）
        string InsSupplierJson(string qp, bool cost, Dictionary<string, InsDay> live, string stamp)
        {
            if (!cost) return "{\"ok\":false,\"error\":\"cost\"}";
            string from, to; int days;
            InsRange(qp, live, out from, out to, out days);
            int slowDays = InsInt(QueryVal(qp, "slow"), 60, 1, 3650);
            // The key is trimmed and lowercased, then compared ordinally with InsSupKey results;
            // an empty key selects products without a supplier.
            string key = (QueryVal(qp, "key") ?? "").Trim().ToLowerInvariant();
            var res = InsSupCompute(from, to, days, slowDays, live, stamp);
            var info = InsSuppliers();
            DateTime now = DateTime.Now;
            // The cutoff is derived the same way as in InsSupCompute, so the per-product slow
            // flags match the supplier totals.
            string slowYmd = RptYmd(now.Date.AddDays(-slowDays));
            List<ProdLite> prods = InsAllProducts();
            var list = new List<ProdLite>();
            for (int i = 0; i < prods.Count; i++) if (InsSupKey(prods[i], info) == key) list.Add(prods[i]);
            // Sorted by net sales, highest first, then by stock cost value, with negative stock
            // counted as 0.
            list.Sort(delegate(ProdLite x, ProdLite y)
            {
                InsAgg ax, ay;
                double nx = res.ByP.TryGetValue(x, out ax) ? ax.SoldAmt - ax.RetAmt : 0;
                double ny = res.ByP.TryGetValue(y, out ay) ? ay.SoldAmt - ay.RetAmt : 0;
                int c = ny.CompareTo(nx); if (c != 0) return c;
                return (Math.Max(0, InsStock(y)) * y.Cost).CompareTo(Math.Max(0, InsStock(x)) * x.Cost);
            });
            int off, lim; InsPage(qp, out off, out lim, 50, 5000);
            var sb = new StringBuilder(64 * 1024);
            sb.Append("{\"ok\":true,\"kind\":\"supplier\",\"key\":").Append(JsonQuote(key))
              .Append(",\"from\":").Append(JsonQuote(from)).Append(",\"to\":").Append(JsonQuote(to));
            InsSupRow sup = null;
            // The matching supplier row gives the header summary; for the empty key, the
            // Unassigned row is used instead.
            for (int i = 0; i < res.Rows.Count; i++) if (res.Rows[i].Key == key) sup = res.Rows[i];
            if (sup == null && key.Length == 0) sup = res.Unassigned;
            if (sup != null) { sb.Append(",\"sup\":"); InsSupRowJson(sb, sup, true); }
            sb.Append(",\"total\":").Append(list.Count).Append(",\"off\":").Append(off).Append(",\"rows\":[");
            // An offset past the end yields an empty "rows" list, while "total" still reports the
            // full count.
            int n = Math.Min(list.Count, off + lim);
            for (int i = off; i < n; i++)
            {
                ProdLite p = list[i];
                InsAgg agg;
                res.ByP.TryGetValue(p, out agg);
                if (i > off) sb.Append(',');
                // InsProdHead leaves the object open; the fields below are appended before the
                // closing brace.
                InsProdHead(sb, p, agg != null ? agg.Name : "");
                double q = agg != null ? agg.SoldQty : 0, rq = agg != null ? agg.RetQty : 0;
                double an = agg != null ? agg.SoldAmt - agg.RetAmt : 0;
                sb.Append(",\"qty\":").Append(RptQ(q)).Append(",\"retQty\":").Append(RptQ(rq)).Append(",\"amt\":").Append(RptM(an));
                // Margin is written only for products with a sales aggregate and a positive unit
                // cost.
                double unit = agg != null ? InsUnitCost(agg) : (p.Cost > 0 ? p.Cost : 0);
                if (unit > 0 && agg != null) sb.Append(",\"margin\":").Append(RptM(an - (q - rq) * unit));
                sb.Append(",\"stock\":").Append(RptQ(InsStock(p))).Append(",\"cost\":").Append(RptD(p.Cost))
                  .Append(",\"price\":").Append(RptM(p.Price));
                string last;
                if (res.Last.TryGetValue(p, out last)) sb.Append(",\"last\":").Append(JsonQuote(last));
                // Same slow rule as in InsSupCompute: the last sale on or before the cutoff, else
                // the creation date, and only for positive stock.
                bool slow = InsStock(p) > 0 && (last != null ? string.CompareOrdinal(last, slowYmd) <= 0
                    : (p.CreatedAt ?? "").Trim().Length < 10 || string.CompareOrdinal(p.CreatedAt.Trim().Substring(0, 10), slowYmd) <= 0);
                if (slow) sb.Append(",\"slow\":true");
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ========================================================================
        // 顾客洞察（区域 4）：消费习惯 / 客户列表 / 共同购买
        // ========================================================================

        // 顾客洞察 /api/insight/habits：消费习惯（7×24 热力 + 小票金额分布 + 多买关注明细）
        string InsHabitsJson(string qp, Dictionary<string, InsDay> live, string stamp)
        {
            string from, to; int days;
            InsRange(qp, live, out from, out to, out days);
            bool pairsAll = QueryVal(qp, "pairsAll") == "1";
            // The pairsAll flag is in the key because it changes the pair section; the whole JSON
            // string is cached.
            string pk = "habits|" + from + "|" + to + "|" + (pairsAll ? 1 : 0);
            var h0 = InsCacheGet(pk, stamp) as string;
            if (h0 != null) return h0;

            var days0 = new List<InsDay>(InsDaysIn(from, to, live));
            // 热力图：周一起一周 7×24 格
            var cellN = new int[168]; var cellAmt = new double[168];
            var dowDays = new int[7];
            int tkN = 0, lines = 0; double tkAmt = 0;
            var totals = new List<float>();
            foreach (var d in days0)
            {
                // DayOfWeek has Sunday as 0; adding 6 mod 7 maps Monday to 0 and Sunday to 6.
                int w = ((int)RptDate(d.Ymd).DayOfWeek + 6) % 7;
                for (int h = 0; h < 24; h++) { cellN[w * 24 + h] += d.HourN[h]; cellAmt[w * 24 + h] += d.HourAmt[h]; }
                tkN += d.TkN; tkAmt += d.TkAmt; lines += d.Lines;
                totals.AddRange(d.Totals);
            }
            // Counts every calendar day in the range per weekday, including days without data, so
            // the client can average each heat cell per weekday.
            for (var d0 = RptDate(from); d0 <= RptDate(to); d0 = d0.AddDays(1)) dowDays[((int)d0.DayOfWeek + 6) % 7]++;

            // 小票金额分布：后端预分桶 + 线性插值分位数
            totals.Sort();
            // Bucket i holds totals from edges[i] up to the next edge, and the last bucket is
            // open-ended. A 25 ticket lands in index 3 (20–30), and a negative total falls into
            // index 0.
            double[] edges = { 0, 5, 10, 20, 30, 50, 100, 200 };
            var bn = new int[edges.Length]; var bamt = new double[edges.Length];
            foreach (var t in totals)
            {
                int idx = 0; for (int i = edges.Length - 1; i >= 0; i--) { if (t >= edges[i]) { idx = i; break; } }
                bn[idx]++; bamt[idx] += t;
            }
            var sb = new StringBuilder(64 * 1024);
            sb.Append("{\"ok\":true,\"kind\":\"habits\",\"from\":").Append(JsonQuote(from)).Append(",\"to\":").Append(JsonQuote(to)).Append(",\"days\":").Append(days);
            sb.Append(",\"tkN\":").Append(tkN).Append(",\"tkAmt\":").Append(RptM(tkAmt)).Append(",\"lines\":").Append(lines);
            sb.Append(",\"heat\":{\"n\":[");
            for (int i = 0; i < 168; i++) { if (i > 0) sb.Append(','); sb.Append(cellN[i]); }
            sb.Append("],\"amt\":[");
            for (int i = 0; i < 168; i++) { if (i > 0) sb.Append(','); sb.Append(RptM(cellAmt[i])); }
            sb.Append("],\"dowDays\":[");
            for (int i = 0; i < 7; i++) { if (i > 0) sb.Append(','); sb.Append(dowDays[i]); }
            sb.Append("]}");
            sb.Append(",\"dist\":{\"edges\":[");
            for (int i = 0; i < edges.Length; i++) { if (i > 0) sb.Append(','); sb.Append(RptM(edges[i])); }
            sb.Append("],\"n\":[");
            for (int i = 0; i < edges.Length; i++) { if (i > 0) sb.Append(','); sb.Append(bn[i]); }
            sb.Append("],\"amt\":[");
            for (int i = 0; i < edges.Length; i++) { if (i > 0) sb.Append(','); sb.Append(RptM(bamt[i])); }
            sb.Append("],\"mean\":").Append(RptM(tkN > 0 ? tkAmt / tkN : 0))
              .Append(",\"p25\":").Append(RptM(InsPct(totals, 0.25))).Append(",\"median\":").Append(RptM(InsPct(totals, 0.5)))
              .Append(",\"p75\":").Append(RptM(InsPct(totals, 0.75))).Append(",\"p90\":").Append(RptM(InsPct(totals, 0.9)));
            sb.Append('}');
            // The member summary and the pair statistics are appended as more fields of the same
            // top-level object.
            InsMembersSummary(sb, from, to, live);
            InsPairsJson(sb, from, to, live, pairsAll);
            sb.Append('}');
            string json = sb.ToString(); InsCachePut(pk, stamp, json); return json;
        }

        /// <summary>
        /// Linear-interpolated percentile: pos = q·(n−1). With 5 values and q 0.9, pos is 3.6,
        /// giving sorted[3] + 0.6·(sorted[4] − sorted[3]). An empty list gives 0.
        /// </summary>
        static double InsPct(List<float> sorted, double q)
        {
            if (sorted.Count == 0) return 0;
            double pos = q * (sorted.Count - 1);
            int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
            if (hi >= sorted.Count) hi = sorted.Count - 1;
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
        }

        // 多买关注（区域 4.1.2）：篮子展开、两两配对计数（按贡献票据去重）、sup/conf/lift；跳过含超高频商品的对
        void InsPairsJson(StringBuilder sb, string from, string to, Dictionary<string, InsDay> live, bool pairsAll)
        {
            var aggs = InsAggregate(from, to, live);
            InsResolve(aggs);
            // 有效商品分配一个小整数 id；篮子里只收有效商品的 id
            var keyId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byP = new Dictionary<ProdLite, int>();
            var nodes = new List<InsAgg>();
            // Several aggregate keys resolving to one product share one id, so they count as a
            // single item in baskets.
            foreach (var kv in aggs)
            {
                if (kv.Value.P == null) continue;
                int id;
                if (!byP.TryGetValue(kv.Value.P, out id)) { id = nodes.Count; byP[kv.Value.P] = id; nodes.Add(kv.Value); }
                keyId[kv.Key] = id;
            }
            // 两两组合计数：(idLow<<32 | idHigh)；一次遍历同时得到 tkTotal 与各自频次
            var pair = new Dictionary<long, int>();
            int tkTotal = 0, multi = 0;
            int[] tkOf = new int[nodes.Count];
            // 全局键序号 → 有效商品 id（无效为 -1）
            var idOf = new int[_insKeys.Count];
            for (int k = 0; k < idOf.Length; k++) idOf[k] = -1;
            foreach (var kv in keyId)
            {
                int gi;
                if (_insKeyId.TryGetValue(kv.Key, out gi) && gi < idOf.Length) idOf[gi] = kv.Value;
            }
            int dr = 0;
            foreach (var d in InsDaysIn(from, to, live))
            {
                // The ticket total comes from each day's TkN, not from the number of baskets, so
                // it also covers tickets without a basket entry.
                tkTotal += d.TkN;
                var basket = new List<int>();
                for (int bi = 0; bi < d.Baskets.Count; bi++)
                {
                    var raw = d.Baskets[bi];
                    basket.Clear();
                    // Raw entries are global key indices. Unmapped or out-of-range ones are
                    // dropped, and repeats are removed so each product appears once per basket.
                    for (int r = 0; r < raw.Length; r++)
                    {
                        int id = raw[r] < idOf.Length ? idOf[raw[r]] : -1;
                        if (id >= 0 && basket.IndexOf(id) < 0) basket.Add(id);
                    }
                    // 出现频次按「包含该商品的票据数」计：同票内重复键位只算 1 次，且与配对判定口径一致
                    for (int u = 0; u < basket.Count; u++) tkOf[basket[u]]++;
                    // Only baskets with at least two distinct products form pairs; multi counts
                    // those tickets.
                    if (basket.Count >= 2)
                    {
                        multi++;
                        for (int i = 0; i < basket.Count; i++)
                            for (int j = i + 1; j < basket.Count; j++)
                            {
                                int a = basket[i], b = basket[j];
                                // Ordering so a < b makes (a,b) and (b,a) the same key.
                                if (a > b) { int t = a; a = b; b = t; }
                                // The smaller id sits in the high part, shifted by AiqTokMax, and
                                // the larger in the low 32 bits. Decoding below uses the same
                                // shift and mask, so the two must stay in step.
                                long key = ((long)a << AiqTokMax) | (uint)b;
                                int c; pair.TryGetValue(key, out c); pair[key] = c + 1;
                            }
                        // Every 4096 multi-item baskets the thread yields its time slice during
                        // long scans.
                        if (((++dr) & 0xFFF) == 0) System.Threading.Thread.Sleep(0);
                    }
                }
            }
            // 超高频霸榜对跳过（票据不少于 20 张时，出现占比>25% 的商品）
            var skip = new HashSet<int>();
            // pairsAll turns off skipping. Otherwise, with at least 20 tickets, a product in more
            // than 25% of tickets removes all its pairs.
            if (!pairsAll && tkTotal >= 20)
                for (int id = 0; id < nodes.Count; id++) if (tkOf[id] > tkTotal * 0.25) skip.Add(id);
            var list = new List<InsPair>();
            foreach (var kv in pair)
            {
                // Pairs seen in only one ticket are dropped.
                if (kv.Value < 2) continue;
                int a = (int)(kv.Key >> AiqTokMax), b = (int)(kv.Key & 0xFFFFFFFFL);
                if (skip.Contains(a) || skip.Contains(b)) continue;
                var pr = new InsPair(); pr.A = a; pr.B = b; pr.N = kv.Value; list.Add(pr);
            }
            // Most frequent pairs come first; ties favour pairs whose items are less common
            // overall.
            list.Sort(delegate(InsPair x, InsPair y)
            {
                int c = y.N.CompareTo(x.N); if (c != 0) return c;
                return (tkOf[x.A] + tkOf[x.B]).CompareTo(tkOf[y.A] + tkOf[y.B]);
            });
            sb.Append(",\"pairs\":{\"ok\":").Append("true");
            sb.Append(",\"tickets\":").Append(tkTotal).Append(",\"multi\":").Append(multi).Append(",\"distinct\":").Append(pair.Count);
            sb.Append(",\"skip\":[");
            { int i = 0; foreach (int id in skip) { if (i++ > 0) sb.Append(','); InsPairNode(sb, nodes[id], tkOf[id]); } }
            sb.Append("],\"rows\":[");
            int n = Math.Min(50, list.Count);
            for (int i = 0; i < n; i++)
            {
                var pr = list[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"n\":").Append(pr.N);
                // Support = N/T, confAB = N/tkA, confBA = N/tkB, lift = N·T/(tkA·tkB). With T 100,
                // N 10, tkA 20 and tkB 25, these give 0.1, 0.5, 0.4 and lift 2.
                double sup = tkTotal > 0 ? (double)pr.N / tkTotal : 0;
                sb.Append(",\"sup\":").Append(RptD(Math.Round(sup, 5)));
                sb.Append(",\"confAB\":").Append(RptD(Math.Round(tkOf[pr.A] > 0 ? (double)pr.N / tkOf[pr.A] : 0, 4)));
                sb.Append(",\"confBA\":").Append(RptD(Math.Round(tkOf[pr.B] > 0 ? (double)pr.N / tkOf[pr.B] : 0, 4)));
                double lift = tkOf[pr.A] > 0 && tkOf[pr.B] > 0 && tkTotal > 0
                    ? (double)pr.N * tkTotal / ((double)tkOf[pr.A] * tkOf[pr.B]) : 0;
                sb.Append(",\"lift\":").Append(RptD(Math.Round(lift, 2)));
                sb.Append(",\"a\":"); InsPairNode(sb, nodes[pr.A], tkOf[pr.A]);
                sb.Append(",\"b\":"); InsPairNode(sb, nodes[pr.B], tkOf[pr.B]);
                sb.Append('}');
            }
            sb.Append("]}");
        }

        /// <summary>
        /// Writes a product head when the aggregate has a product; otherwise it writes its id, bc
        /// and name marked "gone". The ticket count goes last, before closing.
        /// </summary>
        static void InsPairNode(StringBuilder sb, InsAgg a, int tk)
        {
            if (a.P != null) InsProdHead(sb, a.P, a.Name);
            else sb.Append("{\"id\":").Append(JsonQuote(a.Id)).Append(",\"bc\":").Append(JsonQuote(a.Bc)).Append(",\"name\":").Append(JsonQuote(a.Name)).Append(",\"gone\":true");
            sb.Append(",\"tk\":").Append(tk).Append('}');
        }
    }

    public sealed partial class HttpHost
    {
        // 顾客汇总：全部日数据中的到店次数/金额，区间内次数/金额，以及首末次时间
        List<InsMember> InsMembers(string from, string to, Dictionary<string, InsDay> live)
        {
            var by = new Dictionary<string, InsMember>(StringComparer.Ordinal);
            // Uses every stored day plus the live days, so Visits and Amt cover all history while
            // PVisits and PAmt cover only the range.
            var all = new List<InsDay>(_insDays.Values); foreach (var kv in live) all.Add(kv.Value);
            for (int di = 0; di < all.Count; di++)
            {
                var d = all[di];
                // Inclusive range check by ordinal comparison of day strings.
                bool period = string.CompareOrdinal(d.Ymd, from) >= 0 && string.CompareOrdinal(d.Ymd, to) <= 0;
                for (int i = 0; i < d.Custs.Count; i++)
                {
                    var c = d.Custs[i];
                    InsMember m;
                    if (!by.TryGetValue(c.Key, out m)) { m = new InsMember(); m.Key = c.Key; by[c.Key] = m; }
                    // A non-empty name replaces the stored one when this visit is at or after the
                    // latest seen, checked before Last is updated below.
                    if (c.Name.Length > 0 && (m.Name.Length == 0 || string.CompareOrdinal(c.At, m.Last) >= 0)) m.Name = c.Name;
                    m.Visits++; m.Amt += c.Amt;
                    if (period) { m.PVisits++; m.PAmt += c.Amt; }
                    // Visit time is the record's At when it has at least 10 characters, else the
                    // day; First and Last keep the ordinal minimum and maximum.
                    string at = c.At.Length >= 10 ? c.At : d.Ymd;
                    if (m.First.Length == 0 || string.CompareOrdinal(at, m.First) < 0) m.First = at;
                    if (m.Last.Length == 0 || string.CompareOrdinal(at, m.Last) > 0) m.Last = at;
                }
            }
            return new List<InsMember>(by.Values);
        }

        // customers.json → 按 id 取 姓名/电话/邮箱
        Dictionary<string, string[]> InsCustomerBook()
        {
            // Returns an empty map when the file is missing or unparsable, or when any exception
            // occurs while reading.
            var m = new Dictionary<string, string[]>(StringComparer.Ordinal);
            try
            {
                string path = Path.Combine(StoreDir(), "customers.json");
                if (!File.Exists(path)) return m;
                var items = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(path), "customers");
                if (items == null) return m;
                for (int i = 0; i < items.Count; i++)
                {
                    string o = items[i];
                    // Surrounding quotes are trimmed so string and numeric ids give the same "id:"
                    // key. Entries without an id are skipped, and a later duplicate id overwrites
                    // the earlier one.
                    string id = ShopTicketSync.JsonBare(o, "id").Trim().Trim('"');
                    if (id.Length == 0) continue;
                    // Values are stored in the order name, phone, email.
                    m["id:" + id] = new[] { ShopTicketSync.JsonStr(o, "name"), ShopTicketSync.JsonStr(o, "phone"), ShopTicketSync.JsonStr(o, "email") };
                }
            }
            catch { }
            return m;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- /api/report-insight?kind=promoslow|promosuggest: what to put on promotion ----

        /// <summary>
        /// A promotion price pct percent below price, never below the cost (when there is one).
        /// Returns 0 when no discount is left above cost, or the product takes no discount.
        /// </summary>
        private static double PsPromoPrice(ProdLite p, double pct)
        {
            // Returns 0 to mean "no promotion"; callers drop any row that gets 0. The negated test
            // also rejects a NaN price.
            if (p == null || p.NoDiscount || !(p.Price > 0)) return 0;
            double sug = Math.Round(p.Price * (1 - pct / 100.0), 2, MidpointRounding.AwayFromZero);
            // Clamps to cost. For price 10.00, pct 20 and cost 8.50, the 8.00 result is raised to
            // 8.50.
            if (p.Cost > 0 && sug < p.Cost) sug = Math.Round(p.Cost, 2, MidpointRounding.AwayFromZero);
            // When cost is at or above price, the clamp leaves no discount, so 0 is returned
            // (price 10, cost 10 gives 10, not below 10).
            return sug < p.Price ? sug : 0;
        }

        private static void PsPromoFields(StringBuilder sb, ProdLite p, double sug)
        {
            // The percent is recomputed from the final rounded or clamped price, so it can be
            // lower than the one asked for (price 10.00, promo 8.50 gives 15.0).
            double pct = p.Price > 0 ? (1 - sug / p.Price) * 100.0 : 0;
            sb.Append(",\"promo\":").Append(RptM(sug))
              .Append(",\"pct\":").Append(Math.Round(pct, 1).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Slow movers to clear with a promotion: the slow list (stock, no sale for days) with a
        /// suggested price pct percent off (default 20), kept at or above cost. Items that take no
        /// discount or have no room above cost are left out.
        /// </summary>
        private string PsSlowJson(string qp, bool cost, Dictionary<string, InsDay> live, string stamp)
        {
            int days = InsInt(QueryVal(qp, "days"), 30, 1, 3650);
            int pct = InsInt(QueryVal(qp, "pct"), 20, 1, 90);
            InsSlowRes R = InsSlowCompute(days, cost, live, stamp);
            List<InsSlowRow> rows = new List<InsSlowRow>();
            List<double> sugs = new List<double>();
            double value = 0;
            for (int i = 0; i < R.Rows.Count; i++)
            {
                double sug = PsPromoPrice(R.Rows[i].P, pct);
                // Filtering happens before paging, so total and value count only rows that can be
                // promoted.
                if (sug <= 0) continue;
                rows.Add(R.Rows[i]);
                // sugs stays index-aligned with rows; the output loop reads sugs[r] for rows[r].
                sugs.Add(sug);
                value += R.Rows[i].Value;
            }
            int off, take;
            InsPage(qp, out off, out take, 50, 5000);
            StringBuilder sb = new StringBuilder(65536);
            sb.Append("{\"ok\":true,\"kind\":\"promoslow\",\"days\":").Append(days).Append(",\"pct\":").Append(pct);
            sb.Append(",\"since\":").Append(JsonQuote(R.First));
            sb.Append(",\"total\":").Append(rows.Count);
            if (cost) sb.Append(",\"value\":").Append(RptM(value));
            // An off past the end yields an empty rows array, not an error.
            int end = Math.Min(rows.Count, off + take);
            sb.Append(",\"off\":").Append(off).Append(",\"rows\":[");
            for (int r = off; r < end; r++)
            {
                InsSlowRow rr = rows[r];
                if (r > off) sb.Append(',');
                InsProdHead(sb, rr.P, "");
                sb.Append(",\"last\":").Append(JsonQuote(rr.Last)).Append(",\"days\":").Append(rr.Days);
                sb.Append(",\"stock\":").Append(RptQ(rr.Stock)).Append(",\"price\":").Append(RptM(rr.P.Price));
                if (cost) sb.Append(",\"cost\":").Append(RptD(rr.P.Cost)).Append(",\"val\":").Append(RptM(rr.Value));
                PsPromoFields(sb, rr.P, sugs[r]);
                sb.Append(",\"sup\":").Append(JsonQuote(rr.Sup));
                sb.Append(",\"cat\":").Append(JsonQuote((rr.P.Category ?? "").Trim()));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Good sellers to lead a promotion: products with net sales in the last days (default
        /// 28), stock on hand and, when the cost is known, a margin of at least 25%; the
        /// suggested price is pct percent off (default 10, at most half the margin). Most sold
        /// first.
        /// </summary>
        private string PsSuggestJson(string qp, bool cost, Dictionary<string, InsDay> live, string stamp)
        {
            int days = InsInt(QueryVal(qp, "days"), 28, 1, 3650);
            int pct = InsInt(QueryVal(qp, "pct"), 10, 1, 90);
            string to = InsToday();
            // Inclusive window: days=28 spans today and the 27 days before it.
            string from = RptYmd(DateTime.Now.Date.AddDays(-(days - 1)));
            // The key holds days and pct but not cost, since cached rows do not depend on it;
            // stamp handles invalidation.
            string ck = "promosuggest|" + days + "|" + pct;
            List<object[]> rows = InsCacheGet(ck, stamp) as List<object[]>;
            if (rows == null)
            {
                Dictionary<string, InsAgg> aggs = InsAggregate(from, to, live);
                InsResolve(aggs);
                Dictionary<ProdLite, InsAgg> d = InsCollapse(aggs);
                rows = new List<object[]>();
                foreach (KeyValuePair<ProdLite, InsAgg> kv in d)
                {
                    ProdLite p = kv.Key;
                    // Net of returns; products that sold only what came back are skipped.
                    double net = kv.Value.SoldQty - kv.Value.RetQty;
                    if (net <= 0 || p.Gone || InsStock(p) <= 0 || !(p.Price > 0) || p.NoDiscount) continue;
                    double use = pct;
                    if (p.Cost > 0)
                    {
                        // Margin is on price: price 10, cost 7 gives 30%; cost 8 gives 20%, which
                        // is skipped.
                        double margin = (p.Price - p.Cost) / p.Price * 100.0;
                        if (margin < 25) continue;
                        // A cut of at most half the margin keeps the promo above cost (price 10,
                        // cost 7, pct 20: use 15, giving 8.50).
                        if (use > margin / 2) use = margin / 2;
                    }
                    double sug = PsPromoPrice(p, use);
                    if (sug <= 0) continue;
                    // Row layout is product, net qty, net amount, suggested price; the sort and
                    // output casts rely on these indices.
                    rows.Add(new object[] { p, net, kv.Value.SoldAmt - kv.Value.RetAmt, sug });
                }
                rows.Sort(delegate(object[] x, object[] y)
                {
                    // Most net quantity first, with ties broken by higher net amount.
                    int c = ((double)y[1]).CompareTo((double)x[1]);
                    return c != 0 ? c : ((double)y[2]).CompareTo((double)x[2]);
                });
                // The sorted list is shared through the cache and must not be changed later.
                InsCachePut(ck, stamp, rows);
            }
            int off, take;
            InsPage(qp, out off, out take, 50, 5000);
            InsSupInfo si = InsSuppliers();
            StringBuilder sb = new StringBuilder(65536);
            sb.Append("{\"ok\":true,\"kind\":\"promosuggest\",\"days\":").Append(days).Append(",\"pct\":").Append(pct);
            sb.Append(",\"from\":").Append(JsonQuote(from)).Append(",\"to\":").Append(JsonQuote(to));
            sb.Append(",\"total\":").Append(rows.Count);
            int end = Math.Min(rows.Count, off + take);
            sb.Append(",\"off\":").Append(off).Append(",\"rows\":[");
            for (int r = off; r < end; r++)
            {
                ProdLite p = (ProdLite)rows[r][0];
                if (r > off) sb.Append(',');
                InsProdHead(sb, p, "");
                sb.Append(",\"sold\":").Append(RptQ((double)rows[r][1])).Append(",\"amt\":").Append(RptM((double)rows[r][2]));
                sb.Append(",\"stock\":").Append(RptQ(InsStock(p))).Append(",\"price\":").Append(RptM(p.Price));
                if (cost) sb.Append(",\"cost\":").Append(RptD(p.Cost));
                PsPromoFields(sb, p, (double)rows[r][3]);
                sb.Append(",\"sup\":").Append(JsonQuote(InsSupName(InsSupKey(p, si), p, si)));
                sb.Append(",\"cat\":").Append(JsonQuote((p.Category ?? "").Trim()));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}

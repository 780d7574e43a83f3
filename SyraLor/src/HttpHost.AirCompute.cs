/*
 * Builds a per-product demand forecast from daily sales snapshots. Under _insGate it picks
 * products with enough recent selling days and fills an AirLong-day sales series for each, plus
 * last year's totals around the same date. Under _airLock it copies receiving records, which are
 * used to mask stockout gaps and to collect per-supplier samples of order-to-receipt delay, gap
 * length and receipt interval. AirLeadOf turns those samples into a lead time that is cached in
 * res.Leads. Each kept product is scored, fitted (or given a flat fallback), scaled by season,
 * projected 90 days ahead and backtested.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>需求预测的实际计算（无缓存）。</summary>
        private AirRes AirCompute()
        {
            // Elapsed time ends up in res.Ms just before returning.
            var sw = Stopwatch.StartNew();
            var res = new AirRes();
            var set = AirLoadSet();
            res.Set = set;
            var now = DateTime.Now;
            // Day numbers map to series indexes as i = dn - s0, so index AirLong - 1 is yesterday
            // and today is kept apart in s.Today.
            int today = AirDn(now);
            res.Day = AirYmd(today);
            res.At = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            res.AtTicks = now.Ticks;
            int s0 = today - AirLong;
            var series = new Dictionary<ProdLite, AirSer>();
            // Despite the name, closed[i] is set true when day s0 + i had any ticket (TkN > 0).
            var closed = new bool[AirLong];
            var wd = new int[AirLong];
            // wd[i] is the DayOfWeek of day s0 + i, with 0 meaning Sunday and 6 meaning Saturday.
            for (int i = 0; i < AirLong; i++) wd[i] = (int)AirEpoch.AddDays(s0 + i).DayOfWeek;

            Dictionary<string, InsDay> liveDays;
            int lastTk; bool lastOk;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var rep = new Dictionary<string, InsAgg>(StringComparer.Ordinal);
            lock (_insGate)
            {
                lastOk = InsRefreshDays(out lastTk);
                // Returns null only when the refresh fails and no day data has ever been loaded; a
                // failed refresh with cached days continues.
                if (!lastOk && _insDays == null) return null;
                liveDays = InsLiveOverlay();
                var days = new List<InsDay>(2);
                // This first pass covers 31 days, from today - 30 through today, and counts sale
                // entries per key. A key counts once per day entry that sold it, so a day with two
                // entries can add 2.
                for (int dn = today - 30; dn <= today; dn++)
                {
                    AirDaysOf(AirYmd(dn), liveDays, days);
                    for (int k = 0; k < days.Count; k++)
                        foreach (var kv in days[k].Prods)
                        {
                            if (kv.Value.SoldQty <= 0) continue;
                            int c;
                            counts.TryGetValue(kv.Key, out c); counts[kv.Key] = c + 1;
                            // The first entry seen for a key supplies the identity that is passed
                            // on for resolution.
                            if (!rep.ContainsKey(kv.Key)) rep[kv.Key] = new InsAgg
                            {
                                Key = kv.Key,
                                Id = kv.Value.Id,
                                Bc = kv.Value.Bc,
                                Name = kv.Value.Name,
                            };
                        }
                }
                InsResolve(rep);
                // Counts are summed over all keys that resolve to the same product. For example,
                // two barcodes of one main product with 4 and 3 sale days give 7, which passes the
                // threshold of 6 even though neither key passes alone.
                var seenStat = new Dictionary<ProdLite, int>();
                foreach (var r in rep) if (r.Value.P != null)
                {
                    int oldN;
                    seenStat.TryGetValue(r.Value.P, out oldN);
                    seenStat[r.Value.P] = oldN + counts[r.Key];
                }
                res.Seen = seenStat.Count;
                var seen = new Dictionary<string, ProdLite>(StringComparer.Ordinal);
                foreach (var r in rep)
                {
                    var a = r.Value;
                    // Only products with at least 6 summed sale entries in the last 31 days become
                    // forecast candidates.
                    if (a.P != null && seenStat.ContainsKey(a.P) && seenStat[a.P] >= 6)
                    {
                        seen[r.Key] = a.P;
                        if (!series.ContainsKey(a.P))
                        {
                            series[a.P] = new AirSer { P = a.P, Y = new double[AirLong], Name = a.Name };
                        }
                    }
                }
                // Keys that failed to resolve are remembered, so AirResolveKey and its lock run at
                // most once per key across both scans.
                var unresolvedMiss = new HashSet<string>(StringComparer.Ordinal);
                // 仅 30 天内有过销售的货号按行检索当日品项，让主品合并后的库存/需求入选。
                for (int i = 0; i <= AirLong; i++)
                {
                    int dn = s0 + i;
                    AirDaysOf(AirYmd(dn), liveDays, days);
                    bool wasOpen = false;
                    int iTk;
                    for (iTk = 0; iTk < days.Count; iTk++)
                    {
                        if (days[iTk].TkN > 0) wasOpen = true;
                        foreach (var kv in days[iTk].Prods)
                        {
                            if (kv.Value.SoldQty <= 0) continue;
                            ProdLite p;
                            if (!seen.TryGetValue(kv.Key, out p))
                            {
                                // Keys outside the 31-day set are resolved by row, so sales
                                // recorded under other barcodes of a candidate product still
                                // count. Keys whose product is not a candidate are dropped.
                                if (unresolvedMiss.Contains(kv.Key)) continue;
                                p = AirResolveKey(kv.Value);
                                if (p == null || !series.ContainsKey(p))
                                {
                                    unresolvedMiss.Add(kv.Key);
                                    continue;
                                }
                                seen[kv.Key] = p;
                            }
                            var s = series[p];
                            if (i < AirLong)
                            {
                                s.Y[i] += kv.Value.SoldQty; if (s.FirstIdx < 0 || i < s.FirstIdx) s.FirstIdx = i;
                            }
                            else s.Today += kv.Value.SoldQty;
                        }
                    }
                    if (i < AirLong) closed[i] = wasOpen;
                    // Gives up the time slice every 16 days while the lock is held.
                    if ((i & 15) == 15) Thread.Sleep(0);
                }
                // 364 days is exactly 52 weeks, so lamTk falls on today's weekday one year back.
                // The scan covers AmMinDays days before it (LyBefore) and 30 days from it
                // (LyAfter).
                int lamTk = today - 364;
                for (int dn = lamTk - AmMinDays; dn < (lamTk + 30); dn++)
                {
                    AirDaysOf(AirYmd(dn), liveDays, days);
                    bool wasOpen = false; int jLy;
                    for (jLy = 0; jLy < days.Count; jLy++)
                    {
                        if (days[jLy].TkN > 0) wasOpen = true;
                        foreach (var kv in days[jLy].Prods)
                        {
                            if (kv.Value.SoldQty <= 0) continue;
                            ProdLite p;
                            if (!seen.TryGetValue(kv.Key, out p))
                            {
                                if (unresolvedMiss.Contains(kv.Key)) continue;
                                p = AirResolveKey(kv.Value);
                                if (p == null || !series.ContainsKey(p))
                                {
                                    unresolvedMiss.Add(kv.Key);
                                    continue;
                                }
                                seen[kv.Key] = p;
                            }
                            var s = series[p];
                            if (dn < lamTk) s.LyBefore += kv.Value.SoldQty; else s.LyAfter += kv.Value.SoldQty;
                        }
                    }
                    // Open days are counted for every series, whether or not that product sold
                    // that day.
                    if (wasOpen)
                        foreach (var s in series.Values)
                            if (dn < lamTk) s.LyOpenBefore++; else s.LyOpenAfter++;
                }
            }
            res.Cand = series.Count;
            // 收货：按条码拷贝收货记录。
            var din = new Dictionary<ProdLite, AirIn>();
            // Receipts are copied, so everything after this block reads them without holding
            // _airLock. Barcodes are matched trimmed and lower-cased.
            lock (_airLock)
            {
                AirInLoadLocked();
                foreach (var s in series.Keys)
                {
                    var bc = (s.Barcode ?? "").Trim().ToLowerInvariant();
                    AirIn d;
                    if (bc.Length > 0 && _airIn.TryGetValue(bc, out d))
                    {
                        var c = new AirIn();
                        c.Day.AddRange(d.Day); c.Qty.AddRange(d.Qty); c.Cost.AddRange(d.Cost);
                        din[s] = c;
                    }
                }
            }
            var sup = InsSuppliers();
            var manual = InsLoadSettings();
            var gapS = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var ivS = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var closedP = new Dictionary<ProdLite, bool[]>();
            var supOf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var s in series.Values)
            {
                var cm = new bool[AirLong];
                // The per-product mask keeps only days that had tickets and fall on or after the
                // product's first sale.
                for (int i = 0; i < AirLong; i++) cm[i] = closed[i] && s.FirstIdx >= 0 && i >= s.FirstIdx;
                var skk = InsSupKey(s.P, sup);
                var bck = (s.P.Barcode ?? "").Trim().ToLowerInvariant();
                if (bck.Length > 0) supOf[bck] = skk;
                AirIn inn;
                if (din.TryGetValue(s.P, out inn))
                {
                    // 断档后的补货：历史缺货日从营业日掩码中剔除。
                    int stockD = 0, stockOn = 0;
                    // fr is the share of masked days, from index 126 on, on which the product
                    // sold.
                    for (int j = 126; j < AirLong; j++) if (cm[j]) { stockD++; if (s.Y[j] > 0) stockOn++; }
                    double fr = stockD <= 0 ? 0 : (double)stockOn / stockD;
                    int prev = -1;
                    for (int j = 0; j < inn.Day.Count; j++)
                    {
                        int rd = inn.Day[j];
                        // Consecutive receipts at least 2 days apart give interval samples for the
                        // supplier.
                        if (prev >= 0 && rd - prev >= 2) AirAdd(ivS, skk, rd - prev);
                        prev = rd;
                        int i = rd - s0;
                        // Gap detection is skipped for receipts outside the series window and for
                        // products that sold on fewer than half their open days.
                        if (i <= 0 || i >= AirLong || fr < 0.5) continue;
                        int streak = 0, i2 = i - 1;
                        // Walks back from the receipt over zero-sale days, counting the ones that
                        // had tickets, until the last sale before the receipt.
                        while (i2 >= 0 && s.Y[i2] <= 0) { if (closed[i2]) streak++; i2--; }
                        // The run is treated as a stockout only if selling nothing that long is
                        // unlikely. With fr = 0.6, a streak of 3 gives 0.4^3 = 0.064 < 0.10, so it
                        // is a stockout; a streak of 2 gives 0.16, so it is not.
                        if (i2 < 0 || streak < 2 || Math.Pow(1 - fr, streak) >= 0.10) continue;
                        // The stockout days are unmasked, and the gap sample is the days from the
                        // last sale to the receipt.
                        for (int j2 = i2 + 1; j2 < i; j2++) cm[j2] = false;
                        AirAdd(gapS, skk, rd - (s0 + i2));
                    }
                }
                closedP[s.P] = cm;
            }
            var ordS = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // 下单到收货的天数样本。
            var orders = AirLoadOrders(today - PgWin);
            lock (_airLock)
            {
                for (int i = 0; i < orders.Count; i++)
                {
                    var od = orders[i];
                    // For each order, best is the shortest delay over its barcodes, taking for
                    // each barcode the first listed receipt that falls 1 to 45 days after the
                    // order.
                    int best = Int32.MaxValue;
                    string osup = od.Sup;
                    for (int j = 0; j < od.Bcs.Count; j++)
                    {
                        AirIn in2;
                        if (!_airIn.TryGetValue(od.Bcs[j], out in2)) continue;
                        for (int k = 0; k < in2.Day.Count; k++)
                            if (in2.Day[k] > od.Dn && in2.Day[k] - od.Dn <= 45)
                            {
                                if (in2.Day[k] - od.Dn < best) best = in2.Day[k] - od.Dn;
                                break;
                            }
                        // An order without a supplier takes the supplier key of the first of its
                        // barcodes found in supOf; otherwise the sample is filed under the empty
                        // key.
                        if (osup.Length == 0)
                        {
                            string ss;
                            if (supOf.TryGetValue(od.Bcs[j], out ss)) osup = ss;
                        }
                    }
                    if (best != Int32.MaxValue) AirAdd(ordS, osup, best);
                }
            }
            int low = 0;
            double sMd = 0, sMy = 0, sMa = 0;
            int minScore = AirScoreMin(set);
            foreach (var s in series.Values)
            {
                var P = s.P; var cm = closedP[P];
                double ly = 0; int n30 = 0, cn = 0, cp = 0;
                // Over the last 30 days: n30 is sale days, ly is units, cn is masked days and cp
                // is masked days with a sale.
                for (int i = AirLong - 30; i < AirLong; i++)
                {
                    double dI = s.Y[i];
                    if (dI > 0) { n30++; ly += dI; }
                    if (cm[i]) { cn++; if (dI > 0) cp++; }
                }
                // wk[0] is the most recent 7 days, and wk[7] ends 49 days ago.
                double[] wk = new double[8]; int nonzero = 0; int w;
                for (w = 0; w < 8; w++)
                {
                    int a0 = AirLong - 7 * (w + 1), b0 = AirLong - 7 * w;
                    for (int i = a0; i < b0; i++) wk[w] += s.Y[i];
                    if (wk[w] > 0) nonzero++;
                }
                double mean = 0; for (w = 0; w < 8; w++) mean += wk[w]; mean /= 8;
                double sd = 0; for (w = 0; w < 8; w++) sd += (wk[w] - mean) * (wk[w] - mean); sd = Math.Sqrt(sd / 8);
                // stab is one minus the coefficient of variation of weekly totals, clamped to
                // 0..1. A mean of 10 with sd 4 gives 0.6.
                double stab = mean > 0 ? Math.Max(0, Math.Min(1, 1 - sd / mean)) : 0;
                double cls = cn > 0 ? (double)cp / cn : 0;
                int score = (int)Math.Round(100.0 * (PfYunMin * cls + 0.25 * stab + AcLexExtraK * nonzero / 8.0));
                double rate = 0, resid = 0, cvar = 0;
                double[] fac = null;
                // A seasonal fit needs at least AmShopCloseH days since the first sale, and it
                // uses at most the last AirFit days, never starting before the first sale.
                bool fit = s.FirstIdx >= 0 && AirLong - s.FirstIdx >= AmShopCloseH
                    && AirFitSes(s.Y, cm, wd, Math.Max(AirLong - AirFit, s.FirstIdx), AirLong, out rate, out fac, out resid, out cvar);
                bool keep;
                var row = new AirRow();
                if (!fit)
                {
                    // The fallback keeps a product on its 30-day sale-day count instead of score.
                    // It uses a flat weekday profile, and cvar = rate with resid 0.
                    keep = n30 >= set.MinDays;
                    rate = (double)(ly / 30.0);
                    fac = new double[7];
                    for (int wd2 = 0; wd2 < 7; wd2++) fac[wd2] = 1;
                    resid = 0; cvar = rate;
                    row.Fallback = true;
                }
                else keep = score >= minScore;
                if (keep)
                {
                    double sn = 1;
                    // Last year's per-open-day rate after the date is compared with the rate
                    // before it. Trust grows with volume up to 40 units. Example: 20 units in 30
                    // open days before and 30 in 30 after give ratio 1.5, trust 1 and sn = 1 + 0.5
                    // * 0.8 = 1.4.
                    if (s.LyOpenBefore >= AmKeepReps && s.LyOpenAfter >= AmKeepReps && s.LyBefore > 0)
                    {
                        double ratio = (s.LyAfter / s.LyOpenAfter) / (s.LyBefore / s.LyOpenBefore);
                        double trust = Math.Min(1, (s.LyBefore + s.LyAfter) / 40.0);
                        sn = Math.Max(0.6, Math.Min(2, 1 + (ratio - 1) * trust * 0.8));
                    }
                    // pureCum[h] is the forecast total for the first h days from today. Day 0 is
                    // reduced by what has already sold today but never goes below 0: with rate 2
                    // and 1.5 sold, day 0 adds 0.5.
                    var pureCum = new double[91];
                    for (int h = 0; h < 90; h++)
                    {
                        double dpure = rate * AirWeekdayFactor(fac, today + h) * sn;
                        if (h == 0) dpure = Math.Max(0, dpure - s.Today);
                        pureCum[h + 1] = pureCum[h] + dpure;
                    }
                    row.P = P; row.Name = s.Name; row.Cum = pureCum; row.Avg30 = ly / 30.0;
                    row.Week4 = (wk[0] + wk[1] + wk[2] + wk[3]) / 4.0;
                    row.Score = score;
                    // Daily averages forecast days 1 through 7. The negated test also catches NaN
                    // and falls back to rate * sn.
                    row.Daily = (pureCum[Math.Min(8, 90)] - pureCum[1]) / 7.0; if (!(row.Daily > 0)) row.Daily = rate * sn;
                    row.Season = sn;
                    int nm = now.Month, nd = now.Day;
                    if (sn >= 1.15)
                    {
                        if (nm == 12 || (nm == 11 && nd >= 20)) row.SeasonTag = "xmas";
                        else if ((nm == 8 && nd >= 20) || (nm == 9 && nd <= 20)) row.SeasonTag = "school";
                    }
                    if (fit)
                    {
                        // Peak 7 marks both Saturday and Sunday at 1.20 or above. Otherwise a
                        // single weekday qualifies only at 1.25 or above, and Peak stays at its
                        // default when neither holds.
                        int pk = 0; for (int wd2 = 1; wd2 < 7; wd2++) if (fac[wd2] > fac[pk]) pk = wd2;
                        if (fac[6] >= 1.20 && fac[0] >= 1.20) { row.Peak = 7; row.PeakPct = (fac[6] + fac[0]) / 2 - 1; }
                        else if (fac[pk] >= 1.25) { row.Peak = pk; row.PeakPct = fac[pk] - 1; }
                    }
                    string skey = InsSupKey(P, sup); string scode = InsSupCode(skey, sup);
                    row.SupKey = skey; row.SupName = InsSupName(skey, P, sup); row.SupCode = scode;
                    var lead = AirLeadOf(res, skey, scode, set, manual, ordS, gapS, ivS);
                    row.Lead = lead[0]; row.LeadN = lead[1];
                    row.LeadSrc = lead[2] == 1 ? "order" : lead[2] == 2 ? "gap" : lead[2] == 3 ? "own" : "default";
                    // Safety stock scales with the residual-to-variance ratio relative to
                    // PfYunMin, clamped to 0.5..2, and fallback rows use 1. A positive setting
                    // always yields at least 1; 3 * 1.5 = 4.5 rounds to even, giving 4.
                    double risk = cvar > 0 ? resid / cvar : PfYunMin;
                    double scale = row.Fallback ? 1 : Math.Max(0.5, Math.Min(2, risk / PfYunMin));
                    row.Safety = set.Safety <= 0 ? 0 : Math.Max(1, (int)Math.Round(set.Safety * scale));
                    // 最近入库：收货表优先（有真实数量），建档日期兜底。
                    AirIn ai;
                    if (din.TryGetValue(P, out ai) && ai.Day.Count > 0)
                    {
                        // The last listed receipt is taken as the most recent one.
                        row.LastIn = AirYmd(ai.Day[ai.Day.Count - 1]);
                        row.LastInQty = ai.Qty[ai.Qty.Count - 1];
                    }
                    else if (!string.IsNullOrEmpty(P.CreatedAt) && P.CreatedAt.Length >= 10)
                    {
                        row.LastIn = P.CreatedAt.Substring(0, 10);
                        row.LastInIsCreated = true;
                    }
                    row.StockAt = InsStock(P);
                    if (fit)
                    {
                        // The backtest refits on AirFit days ending 4, 3, 2 and 1 weeks ago and
                        // predicts the following 7 days. The absolute error is compared with a
                        // 30-day-average times 7 rule, both per row and in the totals.
                        for (w = 4; w >= 1; w--)
                        {
                            int e0 = AirLong - 7 * w, s0w = e0 - AirFit;
                            // A week is skipped when its window would start before the series, or
                            // when fewer than AmMinDays days of sales history precede its end.
                            if (s0w < 0 || (s.FirstIdx >= 0 && e0 - s.FirstIdx < AmMinDays)) continue;
                            double sr; double[] af; double ate; double car;
                            if (!AirFitSes(s.Y, cm, wd, Math.Max(s0w, s.FirstIdx), e0, out sr, out af, out ate, out car)) continue;
                            double act = 0, ai7 = 0, avg30 = 0;
                            for (int i = e0 - 30; i < e0; i++) avg30 += s.Y[i];
                            avg30 = avg30 / 30.0 * 7;
                            for (int i = e0; i < e0 + 7; i++) { act += s.Y[i]; ai7 += sr * af[wd[i]]; }
                            low++; sMd += Math.Abs(ai7 - act); sMy += Math.Abs(avg30 - act); sMa += act;
                            row.BtN++; row.BtAi += Math.Abs(ai7 - act); row.BtRule += Math.Abs(avg30 - act); row.BtAct += act;
                        }
                    }
                    res.Rows.Add(row);
                }
            }
            res.BtN = low; res.BtAiAbs = sMd; res.BtRuleAbs = sMy; res.BtAct = sMa;
            // Exceptions from BcycBuild are swallowed, so the forecast rows are still returned.
            try { BcycBuild(res, series, din, sup, set, manual, ordS, gapS, ivS, today); } catch { }
            res.Ms = sw.ElapsedMilliseconds;
            return res;
        }

        // 按条码/编号解析到主品；找不到或已下架时返回 null。
        private ProdLite AirResolveKey(InsProd v)
        {
            // Returns null when the row has neither id nor barcode. It also returns null when
            // lookup throws or the product, or its linked main product, is marked gone.
            if (v == null || (v.Id.Length == 0 && v.Bc.Length == 0)) return null;
            ProdLite p;
            bool l = false;
            try
            {
                // The ref flag lets the finally block release the lock only if Enter actually took
                // it.
                Monitor.Enter(_prodIdxLock, ref l);
                p = null;
                try { p = FindProdLiteLocked(v.Bc, v.Id); } catch { p = null; }
                if (p != null && !p.Gone) p = StockLinkMainProdLocked(p);
                return p != null && !p.Gone ? p : null;
            }
            finally
            {
                if (l) Monitor.Exit(_prodIdxLock);
            }
        }

        /// <summary>
        /// Appends v to the list for k, creating the list on first use.
        /// </summary>
        private static void AirAdd(Dictionary<string, List<int>> m, string k, int v)
        {
            List<int> l;
            if (!m.TryGetValue(k, out l)) { l = new List<int>(); m[k] = l; }
            l.Add(v);
        }
        private static int AirMedian(List<int> l)
        {
            var a = new List<int>(l); a.Sort();
            // For even counts this returns the upper middle value: [2,5,7,9] gives 7, and an empty
            // list gives 0.
            return a.Count == 0 ? 0 : a[a.Count / 2];
        }

        // 每供应商承载线：人工覆盖 > 下单燃耗样本 > 断档回归样本 > 默认；
        // 返回 {中位数, 样本数, 来源码}，样本来源的结果再按入库间隔中位数截尾并限制在 1~45 天。
        private int[] AirLeadOf(AirRes res, string sk, string code, AirSet set, InsSettings manual,
            Dictionary<string, List<int>> ordS, Dictionary<string, List<int>> gapS, Dictionary<string, List<int>> ivS)
        {
            int[] v;
            // Results are cached by supplier key, so later products of the same supplier reuse the
            // first result even if their code differs.
            if (res.Leads.TryGetValue(sk, out v)) return v;   // res.Leads 也复用为承载线缓存
            int[] r = new int[] { set.Lead, 0, 0 }; int man;
            List<int> l;
            // Starts at the configured default with source 0. A manual lead, looked up by supplier
            // code first and then by key, wins with source 3.
            if ((code.Length > 0 && manual.Lead.TryGetValue(code, out man)) || (sk.Length > 0 && manual.Lead.TryGetValue(sk, out man))) r = new int[] { man, 0, 3 };
            else if ((ordS.TryGetValue(sk, out l) && l.Count >= 1) || (code.Length > 0 && ordS.TryGetValue(code.ToLowerInvariant(), out l) && l.Count >= 1)) r = new int[] { AirMedian(l), l.Count, 1 };
            else if (gapS.TryGetValue(sk, out l) && l.Count >= 2) r = new int[] { AirMedian(l), l.Count, 2 };
            // Only sample-based leads are capped at the median receipt interval, when at least 2
            // intervals exist, and then clamped to 1..45 days. An order median of 12 with an
            // interval median of 7 gives 7.
            if (r[2] == 1 || r[2] == 2)
            {
                if (ivS.TryGetValue(sk, out l) && l.Count >= 2)
                {
                    int inv = AirMedian(l); if (inv > 0 && r[0] > inv) r[0] = inv;
                }
                if (r[0] < 1) r[0] = 1;
                if (r[0] > 45) r[0] = 45;
            }
            res.Leads[sk] = r;
            return r;
        }

    }
}

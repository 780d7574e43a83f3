/*
 * Turns a sales snapshot into ranked insight items of two kinds. The first kind covers products
 * and categories whose sales changed between two equal windows ending on the focus day. The second
 * kind covers upcoming calendar events, based on what sold before the same event last year.
 * AiTrends compares a recent and a prior window per product, confirms the change against a weekly
 * series, then runs a looser amount-only test per category; AiSeasonal walks the events within 60
 * days of focus. Both append to the caller's list, and each item carries a kind, level, score,
 * three-language texts and a JSON string built by hand in Data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // --- trends: two folds, two windows, compared -------------------

        // A story needs relative change, an absolute floor that keeps tiny
        // bases out, a NET change, and a shape across the weekly series.
        private static void AiTrends(AiSnap s, string focus, string today, List<AiItem> outL, List<string> notes)
        {
            // elapsed counts days from the first snapshot day to focus inclusive; with no days it
            // is 0. Below 28 there isn't room for two 14-day windows, so nothing is added.
            int elapsed = s.Ymds.Count > 0 ? AiDiff(s.Ymds[0], focus) + 1 : 0;
            if (elapsed < 28) return;
            // Windows are 28 days once 56 days exist; otherwise each half is elapsed/2, e.g. 40
            // days give two 20-day windows, and the shorter history is flagged in notes.
            int half = elapsed >= 56 ? 28 : elapsed / 2;
            if (half < 28) notes.Add("short_history");
            // Recent covers focus-(half-1)..focus and prior the half days just before it, so both
            // span exactly half days and don't overlap.
            string rf = AiAdd(focus, -(half - 1)), rt = focus;
            string pf = AiAdd(focus, -(2 * half - 1)), pt = AiAdd(focus, -half);
            // Per product, index 0 is read as quantity and index 1 as amount, matching how AiQty
            // and AiEur format them below.
            Dictionary<int, double[]> recent = AiProdSum(s, rf, rt);
            Dictionary<int, double[]> prior = AiProdSum(s, pf, pt);
            // Weekly series over at most 8 weeks and at least 4.
            int SW = Math.Min(8, Math.Max(4, 2 * half / 7));
            List<AiItem> up = new List<AiItem>(), down = new List<AiItem>();
            // Products seen in either window are candidates, so one that started or stopped
            // selling is still compared.
            HashSet<int> ids = new HashSet<int>(recent.Keys);
            foreach (int k in prior.Keys) ids.Add(k);
            // Per-week series over the last SW weeks, oldest first.
            Dictionary<int, double[]> weeks = new Dictionary<int, double[]>();
            for (int w = 0; w < SW; w++)
            {
                // Week w starts 7*(SW-w)-1 days before focus, so the last week is focus-6..focus
                // and, with SW=8, week 0 starts 55 days back. SW is 8 for 28-day windows, 4 for 14
                // and 5 for 20 (40/7). Days missing from s.Days leave zeros.
                string wf = AiAdd(focus, -(7 * (SW - w) - 1));
                for (int dd = 0; dd < 7; dd++)
                {
                    AiDay day;
                    if (!s.Days.TryGetValue(AiAdd(wf, dd), out day)) continue;
                    for (int j = 0; j < day.PK.Length; j++)
                    {
                        double[] row;
                        // Rows are created on first sale, so a product with no sale in the span
                        // has no entry and later gets an all-zero series.
                        if (!weeks.TryGetValue(day.PK[j], out row)) weeks[day.PK[j]] = row = new double[SW];
                        row[w] += day.PQ[j];
                    }
                }
            }
            foreach (int id in ids)
            {
                double[] cur, old;
                recent.TryGetValue(id, out cur);
                prior.TryGetValue(id, out old);
                double qn = cur != null ? cur[0] : 0, qo = old != null ? old[0] : 0;
                double an = cur != null ? cur[1] : 0, ao = old != null ? old[1] : 0;
                // Noise floor: at least 16 units across both windows and at least 20 in amount in
                // one of them.
                if (qn + qo < 16 || Math.Max(an, ao) < 20) continue;
                // Growth is relative to the prior quantity floored at 1, so a product new in the
                // recent window shows growth equal to qn. Example: 10 before and 16 now gives 0.6
                // with a gain of 6, just enough to rise; 20 to 12 gives -0.4 with a drop of 8,
                // enough to fall.
                double growth = (qn - qo) / Math.Max(qo, 1);
                bool going_up = growth >= 0.5 && qn - qo >= 6;
                bool going_down = growth <= -0.4 && qo - qn >= 6;
                if (!(going_up || going_down)) continue;
                // Ids beyond the product table or with a null entry yield no item.
                ProdLite p = id < s.Prod.Length ? s.Prod[id] : null;
                if (p == null) continue;
                double[] wk;
                if (!weeks.TryGetValue(id, out wk)) wk = new double[SW];
                // wkSold counts weeks with any sales, wkRecent those among them in the second half
                // (i from SW/2 on).
                int wkSold = 0, wkRecent = 0;
                for (int i = 0; i < SW; i++)
                    if (wk[i] > 0) { wkSold++; if (i >= SW / 2) wkRecent++; }
                // A change with weeks at both ends and actual quantities.
                if (wkSold < 3) continue;
                // A rise needs sales in at least 2 later weeks, a fall in at least 2 earlier
                // weeks.
                if (going_up ? wkRecent < 2 : wkSold - wkRecent < 2) continue;
                var live = new List<double>();
                for (int i = 0; i < SW; i++) if (wk[i] > 0) live.Add(wk[i]);
                live.Sort();
                // Each week is capped at twice the median selling week (the upper one for an even
                // count), at least 3, so one bulk week can't carry the comparison. Example: weeks
                // 2,1,2,1,20,3,4,5 sort to 1,1,2,2,3,4,5,20; live[4]=3, cap 6, so before=6 and
                // lately=6+3+4+5=18.
                double cap = Math.Max(3.0, 2.0 * live[live.Count / 2]);
                double lately = 0, before = 0;
                for (int i = 0; i < SW; i++)
                {
                    double capped = Math.Min(wk[i], cap);
                    if (i >= SW / 2) lately += capped; else before += capped;
                }
                // On capped halves, a rise needs the later half at 1.5 times the earlier and at
                // least 4 more; a fall needs it at most 0.6 times and at least 4 less. The example
                // above rises: 18 ≥ 9 and 18-6=12.
                if (going_up ? (lately < before * 1.5 || lately - before < 4)
                             : (lately > before * 0.6 || before - lately < 4)) continue;
                // Sustained pace: the extreme weeks in each half, not the
                // mean, so one lucky week can't be called sustained.
                double mxR = 0, mxO = 0;
                for (int i = 0; i < SW; i++)
                {
                    if (i >= SW / 2) { if (wk[i] > mxR) mxR = wk[i]; }
                    else { if (wk[i] > mxO) mxO = wk[i]; }
                }
                // For a rise, the recent total minus its best week must still beat the prior total
                // by 20%; for a fall, the prior total minus its best week must be at least 1.5
                // times the recent total. With 28-day windows the two week halves coincide with
                // the two windows.
                if (going_up ? qn - mxR < qo * 1.2 : qo - mxO < qn * 1.5) continue;
                // The slope of the weekly series must point the same way as the window change,
                // otherwise the product is dropped.
                double weekSlope = AiSlope(wk);
                if (going_up && weekSlope <= 0) continue;
                if (going_down && weekSlope >= 0) continue;

                AiItem it = new AiItem();
                it.Kind = going_up ? "trend_up" : "trend_down";
                it.Level = going_up ? "good" : "info";
                // Items rank by absolute change in amount, not in quantity.
                it.Score = Math.Abs(an - ao);
                string[] N = T3(AiProdName(0, s, id), AiProdName(1, s, id), AiProdName(2, s, id));
                // The week count in the texts is half/7 rounded down, so a 20-day window reads as
                // 2 weeks.
                int wW = half / 7;
                // Texts are T3 triples in Chinese, Spanish and Catalan, slots 0, 1 and 2, and the
                // language index passed to AiQty, AiEur and AiWeeksTxt matches the slot. Only the
                // Chinese detail switches to a no-sales wording when qo is 0.
                AiSetT(it,
                    going_up ? T3("越卖越好：" + N[0], "Cada vez se vende más: " + N[1], "Cada cop es ven més: " + N[2])
                             : T3("越卖越差：" + N[0], "Cada vez se vende menos: " + N[1], "Cada cop es ven menys: " + N[2]),
                    T3("最近 " + wW + " 周卖 " + AiQty(0, qn) + " 件（" + AiEur(0, an) + "），前 " + wW + " 周 "
                       + (qo > 0 ? AiQty(0, qo) + " 件（" + (growth >= 0 ? "+" : "−") + AiPctTxt(growth) + "）" : "没卖") + "。",
                       "Últimas " + wW + " semanas: " + AiQty(1, qn) + " uds (" + AiEur(1, an) + "); las " + wW + " anteriores: "
                       + AiQty(1, qo) + " (" + (growth >= 0 ? "+" : "−") + AiPctTxt(growth) + ").",
                       "Darreres " + wW + " setmanes: " + AiQty(2, qn) + " u. (" + AiEur(2, an) + "); les " + wW + " anteriors: "
                       + AiQty(2, qo) + " (" + (growth >= 0 ? "+" : "−") + AiPctTxt(growth) + ")."),
                    T3("按周看 " + SW + " 周：" + AiWeeksTxt(0, wk) + "，整体在" + (going_up ? "往上走" : "往下走") + "。",
                       "Por semanas (" + SW + "): " + AiWeeksTxt(1, wk) + "; la tendencia es " + (going_up ? "al alza" : "a la baja") + ".",
                       "Per setmanes (" + SW + "): " + AiWeeksTxt(2, wk) + "; la tendència és " + (going_up ? "a l'alça" : "a la baixa") + "."));
                // Data is concatenated by hand: strings through AiJs, numbers through RptQ, RptM
                // and RptD, and the weekly series through AiJoinQ.
                it.Data = "{\"id\":" + p.Id + ",\"bc\":" + AiJs(p.Barcode) + ",\"name\":" + AiJs(p.Name)
                    + ",\"qtyNow\":" + RptQ(qn) + ",\"qtyBefore\":" + RptQ(qo)
                    + ",\"amtNow\":" + RptM(an) + ",\"amtBefore\":" + RptM(ao)
                    + ",\"growth\":" + RptD(growth)
                    + ",\"weeks\":[" + AiJoinQ(wk) + "],\"slope\":" + RptD(weekSlope) + "}";
                (going_up ? up : down).Add(it);
            }
            // Largest score first; at most 5 rises then at most 5 falls are appended, rises before
            // falls.
            up.Sort(delegate(AiItem x, AiItem y) { return y.Score.CompareTo(x.Score); });
            down.Sort(delegate(AiItem x, AiItem y) { return y.Score.CompareTo(x.Score); });
            for (int i = 0; i < up.Count && i < 5; i++) outL.Add(up[i]);
            for (int i = 0; i < down.Count && i < 5; i++) outL.Add(down[i]);

            // The whole catalog by current category, same two windows:
            // which aisle is gaining and which is losing?
            Dictionary<string, double> cnow = AiCatSum(s, rf, rt, null, 0, 0);
            // Category totals are amounts for the same two windows; a category absent from one
            // side reads as 0 through TryGetValue.
            Dictionary<string, double> cold = AiCatSum(s, pf, pt, null, 0, 0);
            List<AiItem> cats = new List<AiItem>();
            HashSet<string> cids = new HashSet<string>(cnow.Keys);
            foreach (string k in cold.Keys) cids.Add(k);
            foreach (string cat in cids)
            {
                double cn, co;
                cnow.TryGetValue(cat, out cn);
                cold.TryGetValue(cat, out co);
                // One window must reach 150, and the change must be at least 25% of the prior
                // amount (floored at 1) and at least 50. Example: 200 to 260 is +30% and +60, a
                // rise; 400 to 350 is -12.5% and is dropped.
                if (Math.Max(cn, co) < 150) continue;
                double d = (cn - co) / Math.Max(co, 1);
                if (Math.Abs(d) < 0.25 || Math.Abs(cn - co) < 50) continue;
                AiItem it = new AiItem();
                it.Kind = d > 0 ? "cat_up" : "cat_down";
                it.Level = d > 0 ? "good" : "info";
                it.Score = Math.Abs(cn - co);
                int wW = half / 7;
                AiSetT(it,
                    d > 0 ? T3("目录越卖越好：" + AiCatName(0, cat), "Categoría al alza: " + AiCatName(1, cat), "Categoria a l'alça: " + AiCatName(2, cat))
                          : T3("目录越卖越差：" + AiCatName(0, cat), "Categoría a la baja: " + AiCatName(1, cat), "Categoria a la baixa: " + AiCatName(2, cat)),
                    T3("最近 " + wW + " 周 " + AiEur(0, cn) + "，前 " + wW + " 周 " + AiEur(0, co) + "（"
                       + (d >= 0 ? "+" : "−") + AiPctTxt(d) + "）。",
                       "Últimas " + wW + " semanas " + AiEur(1, cn) + ", las anteriores " + AiEur(1, co)
                       + " (" + (d >= 0 ? "+" : "−") + AiPctTxt(d) + ").",
                       "Darreres " + wW + " setmanes " + AiEur(2, cn) + ", les anteriors " + AiEur(2, co)
                       + " (" + (d >= 0 ? "+" : "−") + AiPctTxt(d) + ")."),
                    T3("按商品现在所在的目录汇总净销售额。",
                       "Ventas netas sumadas por la categoría actual de cada artículo.",
                       "Vendes netes sumades per la categoria actual de cada article."));
                it.Data = "{\"cat\":" + AiJs(cat) + ",\"amtNow\":" + RptM(cn) + ",\"amtBefore\":" + RptM(co) + ",\"growth\":" + RptD(d) + "}";
                cats.Add(it);
            }
            cats.Sort(delegate(AiItem x, AiItem y) { return y.Score.CompareTo(x.Score); });
            // Up to 6 categories, rises and falls mixed, largest absolute change first.
            for (int i = 0; i < cats.Count && i < 6; i++) outL.Add(cats[i]);
        }

        /// <summary>
        /// Builds season items for events due 0 to 60 days after focus. Events of the focus year
        /// and the next are merged and sorted by date, so a late-year focus still sees early events
        /// of the next year, nearest first.
        /// </summary>
        private static void AiSeasonal(AiSnap s, string focus, string today, List<AiItem> outL)
        {
            DateTime fd = AiDt(focus);
            List<KeyValuePair<string[], DateTime>> events = new List<KeyValuePair<string[], DateTime>>();
            events.AddRange(AiEvents(fd.Year));
            events.AddRange(AiEvents(fd.Year + 1));
            int missing = 0;
            events.Sort(delegate(KeyValuePair<string[], DateTime> a, KeyValuePair<string[], DateTime> b) { return a.Value.CompareTo(b.Value); });
            for (int ei = 0; ei < events.Count; ei++)
            {
                // Whole days from focus to the event; passed events and those over 60 days away
                // are skipped.
                int daysLeft = (int)(events[ei].Value - fd).TotalDays;
                if (daysLeft < 0 || daysLeft > 60) continue;
                string[] ev = events[ei].Key;
                string ymd = RptYmd(events[ei].Value);
                string ymdPrev = null;
                // Last year's date of the same event is found by its Spanish name, ev[1], so
                // movable events such as Easter get their own previous date.
                foreach (KeyValuePair<string[], DateTime> prev in AiEvents(events[ei].Value.Year - 1))
                    if (prev.Key[1] == ev[1]) ymdPrev = RptYmd(prev.Value);

                // Around last year's event: the 46 days w0..ymdPrev leading up to it, and a 45-day
                // baseline l0..l1 just before that.
                string w0 = AiAdd(ymdPrev, -45);
                string l0 = AiAdd(ymdPrev, -90), l1 = AiAdd(ymdPrev, -46);
                // Last year counts only if the snapshot starts on or before the baseline start,
                // compared as ordinal strings, and the pre-event window has at least 20 days of
                // data as AiSum reports.
                bool haveLast = ymdPrev != null && s.Ymds.Count > 0
                    && String.CompareOrdinal(s.Ymds[0], l0) <= 0
                    && AiSum(s, w0, ymdPrev, null, 0, 0).Days >= 20;
                AiItem it = new AiItem();
                it.Kind = "season";

                if (!haveLast)
                {
                    // Without history, only 2 events get a plain reminder, and date order makes
                    // them the two nearest; a score of 60-daysLeft ranks nearer events higher.
                    if (missing >= 2) continue;
                    missing++;
                    it.Level = "info";
                    it.Score = 60 - daysLeft;
                    AiSetT(it,
                        T3(ev[0] + "还有 " + daysLeft + " 天", ev[1] + ": faltan " + daysLeft + " días", ev[2] + ": falten " + daysLeft + " dies"),
                        T3(ev[0] + "（" + AiShortDate(0, ymd) + "）还有 " + daysLeft + " 天，该卖的季节货可以准备了。",
                           ev[1] + " (" + AiShortDate(1, ymd) + ") es dentro de " + daysLeft + " días: prepare los artículos de temporada.",
                           ev[2] + " (" + AiShortDate(2, ymd) + ") és d'aquí a " + daysLeft + " dies: prepareu els articles de temporada."),
                        T3("去年这个时候还没有销售记录；满一年以后会按去年的数据告诉你提前几天开始卖、卖哪些。", "Aún no hay ventas del año pasado en estas fechas; con un año de datos se indicará cuántos días antes empieza y qué se vende.", "Encara no hi ha vendes de l'any passat en aquestes dates; amb un any de dades s'indicarà quants dies abans comença i què es ven."));
                    it.Data = "{\"event\":" + AiJs(ev[1]) + ",\"date\":" + AiJs(ymd) + ",\"daysLeft\":" + daysLeft + ",\"lastYear\":null}";
                    outL.Add(it);
                    continue;
                }

                Dictionary<string, double> cat = AiCatSum(s, w0, ymdPrev, null, 0, 0);
                Dictionary<string, double> catOld = AiCatSum(s, l0, l1, null, 0, 0);
                int dur = Math.Max(1, AiSum(s, w0, ymdPrev, null, 0, 0).Days);
                int durOld = Math.Max(1, AiSum(s, l0, l1, null, 0, 0).Days);
                string best = null;
                double bestRatio = 0, bestAmt = 0;
                foreach (KeyValuePair<string, double> kv in cat)
                {
                    if (kv.Value < 100) continue;
                    double a;
                    catOld.TryGetValue(kv.Key, out a);
                    // A category's daily amount before the event is divided by its baseline daily
                    // amount, floored at 1 per day; both divide by days with data, at least 1.
                    // Example: 920 over 46 days against 450 over 45 gives 20/10 = 2. Categories
                    // under 100 before the event are ignored.
                    double ratio = (kv.Value / dur) / Math.Max(a / durOld, 1);
                    if (ratio > bestRatio) { bestRatio = ratio; best = kv.Key; bestAmt = kv.Value; }
                }
                // Without a category at 1.6 times its baseline, the event yields no item.
                if (best == null || bestRatio < 1.6) continue;

                double baseDay = 0;
                catOld.TryGetValue(best, out baseDay);
                baseDay /= durOld;
                int lead = -1;
                // Scanning from 45 days out toward the event, the first 7-day window d0-6..d0
                // averaging more than 1.4 times the baseline (at least 1) per day marks the start.
                // lead is off+6, the distance from that window's first day to the event. If no
                // window qualifies, lead stays -1 and the text says sales came mostly in the final
                // days.
                for (int off = 45; off >= 0; off--)
                {
                    string d0 = AiAdd(ymdPrev, -off), d1 = AiAdd(d0, -6);
                    Dictionary<string, double> cw = AiCatSum(s, d1, d0, null, 0, 0);
                    double amt;
                    cw.TryGetValue(best, out amt);
                    if (amt / 7.0 > Math.Max(baseDay, 1) * 1.4) { lead = off + 6; break; }
                }
                // Warn once the event is within lead+7 days, with lead taken as at least 7: a
                // 20-day lead warns from 27 days out, no lead from 14.
                it.Level = daysLeft <= Math.Max(lead, 7) + 7 ? "warn" : "info";
                // Score here is the ratio, while no-history items score by days left; both land in
                // the same list.
                it.Score = bestRatio;
                string[] ld = lead > 0
                    ? T3("去年提前约 " + lead + " 天开始卖", "el año pasado empezó unos " + lead + " días antes", "l'any passat va començar uns " + lead + " dies abans")
                    : T3("去年在节日前几天卖得多", "el año pasado se vendió sobre todo los días previos", "l'any passat es va vendre sobretot els dies previs");
                AiSetT(it,
                    T3(ev[0] + "：" + AiCatName(0, best) + "该准备了", ev[1] + ": prepare " + AiCatName(1, best), ev[2] + ": prepareu " + AiCatName(2, best)),
                    T3(ev[0] + "（" + AiShortDate(0, ymd) + "）还有 " + daysLeft + " 天，" + ld[0] + "，" + AiCatName(0, best) + "卖到平时的 " + AiNumTxt(0, bestRatio, 1) + " 倍。",
                       ev[1] + " (" + AiShortDate(1, ymd) + ") en " + daysLeft + " días; " + ld[1] + " y " + AiCatName(1, best) + " vendió " + AiNumTxt(1, bestRatio, 1) + " veces lo normal.",
                       ev[2] + " (" + AiShortDate(2, ymd) + ") d'aquí a " + daysLeft + " dies; " + ld[2] + " i " + AiCatName(2, best) + " va vendre " + AiNumTxt(2, bestRatio, 1) + " vegades el normal."),
                    T3("去年节前 45 天 " + AiCatName(0, best) + "卖了 " + AiEur(0, bestAmt) + "，平时每天 " + AiEur(0, baseDay) + "。", "Los 45 días previos del año pasado " + AiCatName(1, best) + " vendió " + AiEur(1, bestAmt) + "; normalmente " + AiEur(1, baseDay) + " al día.", "Els 45 dies previs de l'any passat " + AiCatName(2, best) + " va vendre " + AiEur(2, bestAmt) + "; normalment " + AiEur(2, baseDay) + " al dia."));
                it.Data = "{\"event\":" + AiJs(ev[1]) + ",\"date\":" + AiJs(ymd) + ",\"daysLeft\":" + daysLeft
                    + ",\"lastYear\":{\"date\":" + AiJs(ymdPrev) + ",\"cat\":" + AiJs(best) + ",\"ratio\":" + RptD(bestRatio)
                    + ",\"amt\":" + RptM(bestAmt) + ",\"leadDays\":" + lead + "}}";
                outL.Add(it);
            }
        }

        /// <summary>
        /// Weekly quantities oldest first, joined by arrows, in language L.
        /// </summary>
        private static string AiWeeksTxt(int L, double[] wk)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < wk.Length; i++)
            {
                if (i > 0) sb.Append(" → ");
                sb.Append(AiQty(L, wk[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Comma-separated quantities for the JSON weeks array.
        /// </summary>
        private static string AiJoinQ(double[] v)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(RptQ(v[i]));
            }
            return sb.ToString();
        }

        // ===== the Spanish calendar a shop trades by, no third-party data

        // Easter Sunday (Meeus-Jones-Butcher).
        private static DateTime AiEaster(int y)
        {
            // Integer arithmetic yields the month (3 or 4) and day of Easter Sunday in the
            // Gregorian calendar; the formula depends on each division truncating.
            int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4;
            int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(y, month, day);
        }

        // The nth weekday of the month.
        private static DateTime AiNthWd(int y, int month, DayOfWeek wd, int nth)
        {
            // Steps from the 1st to the first matching weekday, then adds nth-1 weeks; e.g. the
            // 4th Thursday is the first Thursday plus 21 days.
            DateTime t = new DateTime(y, month, 1);
            while (t.DayOfWeek != wd) t = t.AddDays(1);
            return t.AddDays((nth - 1) * 7);
        }

        // The calendar of one year, each name in three languages.
        private static List<KeyValuePair<string[], DateTime>> AiEvents(int y)
        {
            List<KeyValuePair<string[], DateTime>> e = new List<KeyValuePair<string[], DateTime>>();
            // Movable dates: Carnaval is 47 days before Easter, Mother's Day the first Sunday of
            // May, and Black Friday the day after the fourth Thursday of November; the rest are
            // fixed. Names are Chinese, Spanish and Catalan, and AiSeasonal pairs years by the
            // Spanish name, so those names need to stay unique.
            DateTime easter = AiEaster(y);
            e.Add(new KeyValuePair<string[], DateTime>(T3("三王节", "Reyes", "Reis"), new DateTime(y, 1, 6)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("情人节", "San Valentín", "Sant Valentí"), new DateTime(y, 2, 14)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("狂欢节", "Carnaval", "Carnaval"), easter.AddDays(-47)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("父亲节", "Día del Padre", "Dia del Pare"), new DateTime(y, 3, 19)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("复活节", "Semana Santa", "Setmana Santa"), easter));
            e.Add(new KeyValuePair<string[], DateTime>(T3("圣乔治节", "Sant Jordi", "Sant Jordi"), new DateTime(y, 4, 23)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("母亲节", "Día de la Madre", "Dia de la Mare"), AiNthWd(y, 5, DayOfWeek.Sunday, 1)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("圣胡安夜", "San Juan", "Sant Joan"), new DateTime(y, 6, 23)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("开学", "Vuelta al cole", "Tornada a l'escola"), new DateTime(y, 9, 8)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("万圣节", "Halloween", "Halloween / Castanyada"), new DateTime(y, 10, 31)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("黑色星期五", "Black Friday", "Black Friday"), AiNthWd(y, 11, DayOfWeek.Thursday, 4).AddDays(1)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("圣诞节", "Navidad", "Nadal"), new DateTime(y, 12, 25)));
            e.Add(new KeyValuePair<string[], DateTime>(T3("新年夜", "Nochevieja", "Cap d'Any"), new DateTime(y, 12, 31)));
            return e;
        }
    }
}

/*
 * Builds the JSON answer to an analysis request from a snapshot of pre-aggregated per-day records,
 * keyed by date string. The window helpers step through each calendar day from a start date to an
 * end date and look it up in the snapshot's day dictionary. They add that day's totals, and can
 * scale the cutoff day by the share of its ticket amount sold before a given hour and minute.
 * AiAnalyze picks the window from the period and the current time, then writes the base totals and
 * the summary. Unless lite is set, it also adds sorted anomalies, trends, seasonal items, the
 * "now" block and notes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>把一条信号/建议序列化成 JSON。</summary>
        private static string AiItemJson(AiItem it)
        {
            // Kind and Level are written as plain JSON strings and Title, Text and Why go through
            // AiJ3. Data is appended raw, so it must already hold valid JSON.
            return "{\"kind\":" + AiJs(it.Kind)
                + ",\"level\":" + AiJs(it.Level)
                + ",\"score\":" + RptD(it.Score)
                + ",\"title\":" + AiJ3(it.Title)
                + ",\"text\":" + AiJ3(it.Text)
                + ",\"why\":" + AiJ3(it.Why)
                + ",\"data\":" + it.Data + "}";
        }

        private static string AiListJson(List<AiItem> l)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            // A comma goes only before items after the first, so an empty list gives "[]".
            for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(','); sb.Append(AiItemJson(l[i])); }
            sb.Append(']');
            return sb.ToString();
        }

        // --------- 统计：把预聚合天数做成窗口聚合 O(span) ---------

        private static void AiMeanSd(List<double> v, out double mean, out double sd, out double max)
        {
            // Gives the sample standard deviation, dividing by n-1. An empty list leaves all three
            // at zero, and a single value gives sd 0. Example {2,4,6}: mean 4, squared deviations
            // sum to 8, sd = sqrt(8/2) = 2, max 6.
            mean = 0; sd = 0; max = 0;
            if (v.Count == 0) return;
            // max starts from the first element rather than zero, so an all-negative list still
            // returns its true maximum.
            for (int i = 0; i < v.Count; i++) { mean += v[i]; if (i == 0 || v[i] > max) max = v[i]; }
            mean /= v.Count;
            double ss = 0;
            for (int i = 0; i < v.Count; i++) { double d = v[i] - mean; ss += d * d; }
            sd = v.Count > 1 ? Math.Sqrt(ss / (v.Count - 1)) : 0;
        }

        /// <summary>截止点落在某天里的比例（用当天累计进度折算时用）。</summary>
        private static double AiDayFrac(AiDay d, int hour, int minute)
        {
            // Returns -1 when the day is missing or TkAmt is not positive (the negated test also
            // catches NaN), which tells callers to keep full weight.
            if (d == null || !(d.TkAmt > 0)) return -1; // 不可用 → 调用方保持原值
            double s = 0;
            for (int h = 0; h < 24 && h < hour; h++) s += d.HourAmt[h];
            if (hour >= 0 && hour < 24) s += d.HourAmt[hour] * (minute / 60.0);
            return Math.Max(0, Math.Min(1, s / d.TkAmt));
        }

        private static AiAgg AiSum(AiSnap s, string from, string to, string cutYmd, int cutH, int cutM)
        {
            AiAgg r = new AiAgg();
            // A reversed window returns an empty aggregate; otherwise both ends are included.
            if (string.CompareOrdinal(from, to) > 0) return r;
            // The span is capped at 4000, so at most 4001 days are visited and a very long window
            // is truncated at its far end.
            int span = AiDiff(from, to); if (span > 4000) span = 4000;
            for (int i = 0; i <= span; i++)
            {
                string k = AiAdd(from, i);
                AiDay d;
                // Days with no record in the snapshot are skipped and add nothing.
                if (!s.Days.TryGetValue(k, out d)) continue;
                double w = 1;
                // Only the cutoff day is weighted, and a -1 from AiDayFrac falls back to weight 1.
                if (cutYmd != null && k == cutYmd)
                {
                    w = AiDayFrac(d, cutH, cutM);
                    if (w < 0) w = 1;
                }
                // Ticket, return and line counts and the Days tally are never scaled by w, so a
                // live window counts all of today's tickets but only the weighted share of today's
                // money. Days counts only days with N > 0.
                r.N += d.N; r.NRet += d.NReturn; r.TkN += d.TkN;
                if (d.N > 0) r.Days++;
                r.Turn += d.Turnover * w; r.Cash += d.Cash * w; r.Card += d.Card * w;
                r.Bizum += d.Bizum * w; r.Voucher += d.Voucher * w;
                r.RetAmt += d.ReturnAmt * w; r.TkAmt += d.TkAmt * w;
            }
            return r;
        }

        private static Dictionary<string, double> AiCatSum(AiSnap s, string from, string to, string cutYmd, int cutH, int cutM)
        {
            Dictionary<string, double> r = new Dictionary<string, double>(StringComparer.Ordinal);
            if (string.CompareOrdinal(from, to) > 0) return r;
            int span = Math.Min(4000, AiDiff(from, to));
            for (int i = 0; i <= span; i++)
            {
                string k = AiAdd(from, i);
                AiDay d;
                if (!s.Days.TryGetValue(k, out d)) continue;
                double w = 1;
                if (cutYmd != null && k == cutYmd)
                {
                    w = AiDayFrac(d, cutH, cutM);
                    if (w < 0) w = 1;
                }
                for (int j = 0; j < d.PK.Length; j++)
                {
                    // Each product key is mapped to its category through AiCatOf, and its amount
                    // is scaled by the same cutoff weight as in AiSum.
                    string cat = AiCatOf(s, d.PK[j]);
                    // TryGetValue leaves v at 0 for a category not yet seen, so the first amount
                    // starts the total.
                    double v; r.TryGetValue(cat, out v);
                    r[cat] = v + d.PA[j] * w;
                }
            }
            return r;
        }

        /// <summary>窗口内每个商品累计 [数量, 金额, 出现行数]（热销 / 滞销用）。</summary>
        private static Dictionary<int, double[]> AiProdSum(AiSnap s, string from, string to)
        {
            Dictionary<int, double[]> r = new Dictionary<int, double[]>();
            if (string.CompareOrdinal(from, to) > 0) return r;
            int span = Math.Min(4000, AiDiff(from, to));
            for (int i = 0; i <= span; i++)
            {
                AiDay d;
                if (!s.Days.TryGetValue(AiAdd(from, i), out d)) continue;
                for (int j = 0; j < d.PK.Length; j++)
                {
                    double[] a;
                    // Each product gets a three-slot array on first sight. No cutoff weighting
                    // applies here, so live windows use today's full totals.
                    if (!r.TryGetValue(d.PK[j], out a)) { a = new double[3]; r[d.PK[j]] = a; }
                    // Slot 2 counts day rows with positive quantity, so rows with zero or negative
                    // quantity add to the sums but not to this count.
                    a[0] += d.PQ[j]; a[1] += d.PA[j]; if (d.PQ[j] > 0) a[2] += 1;
                }
            }
            return r;
        }

        /// <summary>窗口内每位员工累计（多日合并）。</summary>
        private static Dictionary<string, AiEmp> AiEmpSum(AiSnap s, string from, string to)
        {
            Dictionary<string, AiEmp> r = new Dictionary<string, AiEmp>(StringComparer.Ordinal);
            if (string.CompareOrdinal(from, to) > 0) return r;
            int span = Math.Min(4000, AiDiff(from, to));
            for (int i = 0; i <= span; i++)
            {
                AiDay d;
                if (!s.Days.TryGetValue(AiAdd(from, i), out d)) continue;
                foreach (KeyValuePair<string, AiEmp> kv in d.Emps)
                {
                    AiEmp e;
                    // The name stored is the one from the first day in the window where the key
                    // appears.
                    if (!r.TryGetValue(kv.Key, out e)) { e = new AiEmp(); e.Name = kv.Value.Name; r[kv.Key] = e; }
                    AiEmp x = kv.Value;
                    e.TkN += x.TkN; e.Amt += x.Amt; e.RetN += x.RetN; e.RetAmt += x.RetAmt;
                    e.DiscN += x.DiscN; e.DiscAmt += x.DiscAmt; e.PriceN += x.PriceN;
                    e.PriceAmt += x.PriceAmt; e.Lines += x.Lines;
                }
            }
            return r;
        }

        /// <summary>同星期/月窗口列表（最近 k 期，最近的在前）。</summary>
        private static List<string[]> AiBaseWindows(string period, string from, string curTo, int k)
        {
            List<string[]> r = new List<string[]>();
            // The current window's length in days is reused, so month and year baselines span the
            // same number of days as the current window.
            int span = AiDiff(from, curTo);
            for (int i = 1; i <= k; i++)
            {
                string bf, bt;
                // Day, close and week shift both ends back 7*i days, so each baseline covers the
                // same weekdays.
                if (period == "day" || period == "close" || period == "week")
                {
                    bf = AiAdd(from, -7 * i); bt = AiAdd(curTo, -7 * i);
                }
                else if (period == "month")
                {
                    // For month (and year below), only the start moves back by calendar units. The
                    // end is start plus span, not the shifted original end.
                    DateTime d = AiDt(from); bf = RptYmd(d.AddMonths(-i));
                    DateTime bb = AiDt(bf); bt = RptYmd(bb.AddDays(span));
                }
                else if (period == "year")
                {
                    DateTime d = AiDt(from); bf = RptYmd(d.AddYears(-i));
                    DateTime bb = AiDt(bf); bt = RptYmd(bb.AddDays(span));
                }
                else break;
                r.Add(new string[] { bf, bt });
            }
            return r;
        }

        private static bool AiHasData(AiSnap s, string from, string to)
        {
            if (s.Ymds.Count == 0) return false;
            // True when from falls, by ordinal comparison, between the first and last entries of
            // Ymds, or when the window itself holds at least one ticket.
            return (string.CompareOrdinal(s.Ymds[0], from) <= 0 && string.CompareOrdinal(s.Ymds[s.Ymds.Count - 1], from) >= 0)
                || AiSum(s, from, to, null, 0, 0).N > 0;
        }

        private static void AiSetT(AiItem it, string[] title, string[] text, string[] why)
        {
            it.Title = title; it.Text = text; it.Why = why;
        }

        // --------- 入口 ---------

        private string AiAnalyze(AiSnap s, string period, string from, string to,
            bool boss, bool cost, bool lite, DateTime now)
        {
            string today = RptYmd(now);
            string dataFrom = s.Ymds.Count > 0 ? s.Ymds[0] : today;
            // For "all" the window runs from the first data day to today. Any other period whose
            // from is not ten characters falls back to today alone.
            if (period == "all" || from.Length != 10)
            {
                if (period == "all") { from = dataFrom; to = today; }
                else { from = today; to = today; } // 非法日期：回落
            }
            // A close covers only its start day.
            if (period == "close") to = from;
            // focus clamps the end to today, so future days are never summed.
            string focus = string.CompareOrdinal(to, today) > 0 ? today : to;
            // The window is live when it reaches today. Its cutoff is then today, so the helpers
            // below weight today by the share sold so far.
            bool live = string.CompareOrdinal(focus, today) == 0 && string.CompareOrdinal(from, today) <= 0;
            int nowH = now.Hour, nowMi = now.Minute;
            string cutTodayYmd = live ? today : null;

            List<string> notes = new List<string>();
            // The base totals use no cutoff and count every focus-window day in full.
            AiAgg b = AiSum(s, from, focus, null, 0, 0);

            StringBuilder sb = new StringBuilder(32768);
            sb.Append("{\"ok\":true,\"engine\":\"").Append(AiEngine).Append("\",\"v\":1");
            sb.Append(",\"period\":").Append(AiJs(period)).Append(",\"from\":").Append(AiJs(from)).Append(",\"to\":").Append(AiJs(to));
            sb.Append(",\"focus\":").Append(AiJs(focus)).Append(",\"live\":").Append(live ? "true" : "false");
            sb.Append(",\"asOf\":").Append(AiJs(s.Built.ToString("yyyy-MM-dd HH:mm", Inv)));
            sb.Append(",\"dataFrom\":").Append(AiJs(dataFrom)).Append(",\"dataDays\":").Append(s.Ymds.Count);
            sb.Append(",\"base\":{\"n\":").Append(b.N).Append(",\"turnover\":").Append(RptM(b.Turn))
                .Append(",\"cash\":").Append(RptM(b.Cash)).Append(",\"card\":").Append(RptM(b.Card))
                .Append(",\"bizum\":").Append(RptM(b.Bizum)).Append(",\"voucher\":").Append(RptM(b.Voucher))
                .Append(",\"nReturn\":").Append(b.NRet).Append(",\"returnAmt\":").Append(RptM(b.RetAmt))
                .Append(",\"tkN\":").Append(b.TkN).Append('}');
            sb.Append(",\"summary\":").Append(AiSummary(s, period, from, focus, live, cutTodayYmd, nowH, nowMi, today, b));

            // Lite mode closes the object right after the summary and skips the heavier analysis.
            if (lite) { sb.Append('}'); return sb.ToString(); }

            List<AiItem> ano = new List<AiItem>();
            List<AiItem> trend = new List<AiItem>();
            List<AiItem> seas = new List<AiItem>();
            // Comparative anomalies are skipped for "all", which has no earlier window of the same
            // kind. Staff checks run only when boss is set.
            if (period != "all")
            {
                AiAnomTurnover(s, period, from, focus, live, cutTodayYmd, nowH, nowMi, today, b, ano);
                AiAnomPayMix(s, period, from, focus, today, b, ano);
                AiAnomReturns(s, period, from, focus, today, b, ano);
                if (boss) AiAnomStaff(s, period, from, focus, today, ano);
            }
            if (period == "day" || period == "close" || period == "week" || live)
                AiAnomStopped(s, focus, today, live, now, ano);
            // Sorts warn before info before any other level, then by AiKindRank ascending (staff
            // first), then by higher score first.
            ano.Sort(delegate(AiItem a, AiItem x)
            {
                int c = AiLevelRank(x.Level).CompareTo(AiLevelRank(a.Level));
                if (c == 0) c = AiKindRank(a.Kind).CompareTo(AiKindRank(x.Kind));
                if (c == 0) c = x.Score.CompareTo(a.Score);
                return c;
            });
            AiTrends(s, focus, today, trend, notes);
            AiSeasonal(s, focus, today, seas);

            // Notes from AiTrends come first, then the owner-only note when boss is false;
            // void_not_recorded is always added.
            if (!boss) notes.Add("staff_owner_only");
            notes.Add("void_not_recorded");

            sb.Append(",\"anomalies\":").Append(AiListJson(ano));
            sb.Append(",\"trends\":").Append(AiListJson(trend));
            sb.Append(",\"seasonal\":").Append(AiListJson(seas));
            string nowJ = s.NowJson;
            // An empty NowJson is replaced with an empty item list marked pending.
            if (nowJ.Length == 0) nowJ = "{\"items\":[],\"pending\":true}";
            if (!cost) nowJ = AiDropCost(nowJ);
            sb.Append(",\"now\":").Append(nowJ);
            sb.Append(",\"notes\":[");
            for (int i = 0; i < notes.Count; i++) { if (i > 0) sb.Append(','); sb.Append(AiJs(notes[i])); }
            sb.Append("],\"noteText\":[");
            // noteText lines up with notes by index and gives each key's three-language text.
            for (int i = 0; i < notes.Count; i++) { if (i > 0) sb.Append(','); sb.Append(AiJ3(AiNoteText(notes[i], s))); }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Any level other than warn or info ranks lowest.
        /// </summary>
        private static int AiLevelRank(string l) { return l == "warn" ? 2 : (l == "info" ? 1 : 0); }
        private static int AiKindRank(string k)
        {
            if (k.StartsWith("staff_", StringComparison.Ordinal)) return 0;
            if (k == "low_turnover") return 1;
            if (k == "pay_mix") return 2;
            if (k == "return_rate") return 3;
            return 4;
        }

        private static string[] AiNoteText(string k, AiSnap s)
        {
            if (k == "staff_owner_only") return T3("员工异常只给老板看。", "Las alertas de empleados solo las ve el propietario.", "Les alertes d'empleats només les veu el propietari.");
            if (k == "void_not_recorded") return T3(
                "作废（删行、清空购物车）单子里没有记录，暂时不能分析。",
                "Las anulaciones (líneas borradas, carrito vaciado) no quedan en los tickets; aún no se pueden analizar.",
                "Les anul·lacions (línies esborrades, cistella buidada) no queden als tiquets; encara no es poden analitzar.");
            if (k == "short_history") return T3(
                "销售记录只有 " + s.Ymds.Count + " 天，趋势按现有天数算。",
                "Solo hay " + s.Ymds.Count + " días de ventas; la tendencia usa los días disponibles.",
                "Només hi ha " + s.Ymds.Count + " dies de vendes; la tendència fa servir els dies disponibles.");
            // Unknown note keys echo the key itself in all three languages.
            return T3(k, k, k);
        }

        /// <summary>把 now 里的 margin 信号和带成本的项去掉（不显示的成本数不能经这里流出去）。</summary>
        private static string AiDropCost(string nowJ)
        {
            // A quick text scan skips parsing when neither a margin item nor a costShown item is
            // present.
            int i = nowJ.IndexOf("\"kind\":\"margin", StringComparison.Ordinal);
            // The quick scan skips parsing when neither marker text appears.
            if (i < 0 && nowJ.IndexOf("\"costShown\":true", StringComparison.Ordinal) < 0) return nowJ;
            try
            {
                object root = WsParse(nowJ);
                Dictionary<string, object> o = root as Dictionary<string, object>;
                // If the text is not an object with an items list, it is returned unchanged.
                List<object> arr = o != null ? WsGet(o, "items") as List<object> : null;
                if (arr == null) return nowJ;
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"items\":[");
                int c = 0;
                // 逐条重建
                string[] raws = AiSplitItems(nowJ);
                for (int k = 0; k < raws.Length; k++)
                {
                    // This is a substring test, so any kind starting with margin is dropped.
                    if (raws[k].IndexOf("\"kind\":\"margin", StringComparison.Ordinal) >= 0) continue;
                    if (raws[k].IndexOf("\"costShown\":true", StringComparison.Ordinal) >= 0) continue;
                    if (c++ > 0) sb.Append(',');
                    sb.Append(raws[k]);
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch { return nowJ; }
        }

        /// <summary>把 {"items":[...]} 里的每个对象原样切出来。</summary>
        private static string[] AiSplitItems(string j)
        {
            List<string> @out = new List<string>();
            // Splitting starts at the first '[' in the text; without one the result is empty.
            int a = j.IndexOf('[');
            if (a < 0) return new string[0];
            InsEachItem(j.Substring(a), @out);
            return @out.ToArray();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>One business day of the AI analysis cache (ai-days.cache D/E/P lines).</summary>
        sealed class AiDay
        {
            public string Ymd = "";
            public ulong Sig;
            public int ObjN;
            public int N, NReturn, TkN;
            public double Turnover, Cash, Card, Bizum, Voucher, ReturnAmt, TkAmt;
            public double[] HourAmt = new double[24];
            public Dictionary<string, AiEmp> Emps = new Dictionary<string, AiEmp>(StringComparer.Ordinal);
            /// <summary>
            /// Parallel arrays: product key index, quantity and amount of that day.
            /// </summary>
            public int[] PK = new int[0];
            public float[] PQ = new float[0];
            public float[] PA = new float[0];
        }
        sealed class AiEmp
        {
            public string Name = "";
            public int TkN, RetN, DiscN, PriceN, Lines;
            public double Amt, RetAmt, DiscAmt, PriceAmt;
        }
        /// <summary>Read-only view built by AiBuild; the "now" fields are refreshed by AiBuildNow.</summary>
        sealed class AiSnap
        {
            public Dictionary<string, AiDay> Days = new Dictionary<string, AiDay>(StringComparer.Ordinal);
            public List<string> Ymds = new List<string>();
            public string[] Keys = new string[0];
            public string[] KeyName = new string[0];
            public ProdLite[] Prod = new ProdLite[0];
            public long SB, ST;
            public DateTime Built;
            public int Gen;
            public string NowJson = "";
            public DateTime NowAt;
            public int NowGen;
        }
        /// <summary>Window totals summed from AiDay (AiSum).</summary>
        sealed class AiAgg
        {
            public int N, NRet, TkN, Days;
            public double Turn, Cash, Card, Bizum, Voucher, RetAmt, TkAmt;
        }
        /// <summary>One signal or suggestion card; texts are zh / es / ca.</summary>
        sealed class AiItem
        {
            public string Kind = "", Level = "";
            public double Score;
            public string[] Title, Text, Why;
            public string Data = "null";
        }

        private readonly object _aiBuildLock = new object();
        private readonly object _aiKeyLock = new object();
        private readonly List<string> _aiKeys = new List<string>();
        private readonly List<string> _aiKeyNames = new List<string>();
        private readonly Dictionary<string, int> _aiKeyId = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// ai-analysis answers by parameter key: Key is the stamp they were built for, Value the
        /// JSON. Also the lock of the cache itself.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, string>> _aiRes =
            new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        private readonly AutoResetEvent _aiWake = new AutoResetEvent(false);
        private readonly object _aiLock = new object();
        private string _aiModelErr = "";

        private readonly object _haiLock = new object();
        private readonly LinkedList<HaiJob> _haiAsks = new LinkedList<HaiJob>();
        private readonly Dictionary<string, string> _haiSlotDone = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly AutoResetEvent _haiWake = new AutoResetEvent(false);
        private volatile string _haiNow = "";

        /// <summary>
        /// Card share of what was paid by cash, card or Bizum, as the per-day bases of
        /// AiAnomPayMix; -1 when nothing was paid that way.
        /// </summary>
        private static double AiCardShare(AiAgg a)
        {
            double tot = a.Cash + a.Card + a.Bizum;
            return tot > 0 ? a.Card / tot : -1;
        }

        /// <summary>
        /// The headline of the analysis: takings, tickets and average ticket of the window, and
        /// how they compare with the same comparable windows AiAnomTurnover uses (cut at the same
        /// hour while the day is open).
        /// </summary>
        private string AiSummary(AiSnap s, string period, string from, string focus, bool live, string cut,
            int cutH, int cutM, string today, AiAgg b)
        {
            string[] lw = new string[3];
            for (int k = 0; k < 3; k++) lw[k] = AiWinLabel(k, period, from, focus, today);
            List<double> bases = new List<double>();
            if (period != "all")
            {
                List<string[]> wins = AiBaseWindows(period, from, focus, period == "month" ? 6 : (period == "year" ? 2 : 8));
                for (int i = 0; i < wins.Count; i++)
                {
                    // Windows before the shop opened are left out, as in AiAnomTurnover.
                    if (AiSum(s, wins[i][0], wins[i][1], null, 0, 0).N <= 0) continue;
                    bases.Add(AiSum(s, wins[i][0], wins[i][1], cut != null ? wins[i][1] : null, cutH, cutM).Turn);
                }
            }
            double mean, sd, max;
            AiMeanSd(bases, out mean, out sd, out max);
            // Fewer than 3 comparable windows give no comparison.
            bool cmp = bases.Count >= 3 && mean > 0;
            double delta = cmp ? (b.Turn - mean) / mean : 0;
            double avg = b.TkN > 0 ? b.TkAmt / b.TkN : 0;
            string[] t;
            if (b.N <= 0)
                t = T3(lw[0] + "没有销售记录。", lw[1] + ": sin ventas.", lw[2] + ": sense vendes.");
            else
                t = T3(lw[0] + "营业额 " + AiEur(0, b.Turn) + "，" + b.TkN + " 张单，平均每单 " + AiEur(0, avg) + "。",
                    lw[1] + ": " + AiEur(1, b.Turn) + " en " + b.TkN + " tickets, media de " + AiEur(1, avg) + " por ticket.",
                    lw[2] + ": " + AiEur(2, b.Turn) + " en " + b.TkN + " tiquets, mitjana de " + AiEur(2, avg) + " per tiquet.");
            if (cmp && b.N > 0)
            {
                string hz = live ? "（同一时间比）" : "", he = live ? " (a la misma hora)" : "", hc = live ? " (a la mateixa hora)" : "";
                // Within 5% either way counts as a normal window.
                if (Math.Abs(delta) < 0.05)
                {
                    t[0] += "和平时差不多" + hz + "。";
                    t[1] += " Similar a lo habitual" + he + ".";
                    t[2] += " Semblant al que és habitual" + hc + ".";
                }
                else
                {
                    bool up = delta > 0;
                    t[0] += "比平时" + (up ? "多 " : "少 ") + AiPctTxt(delta) + hz + "。";
                    t[1] += " Un " + AiPctTxt(delta) + (up ? " más" : " menos") + " que lo habitual" + he + ".";
                    t[2] += " Un " + AiPctTxt(delta) + (up ? " més" : " menys") + " que l'habitual" + hc + ".";
                }
            }
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"text\":").Append(AiJ3(t));
            sb.Append(",\"turnover\":").Append(RptM(b.Turn)).Append(",\"tickets\":").Append(b.TkN);
            sb.Append(",\"avgTicket\":").Append(RptM(avg)).Append(",\"days\":").Append(b.Days);
            sb.Append(",\"vs\":");
            if (cmp) sb.Append("{\"n\":").Append(bases.Count).Append(",\"mean\":").Append(RptM(mean))
                .Append(",\"delta\":").Append(RptD(delta)).Append(",\"live\":").Append(live ? "true" : "false").Append('}');
            else sb.Append("null");
            sb.Append('}');
            return sb.ToString();
        }
    }
}

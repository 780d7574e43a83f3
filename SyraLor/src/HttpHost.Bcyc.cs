using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Buy-cycle thresholds (buy-cycle.json). These defaults hold when the file is missing;
        /// BcycCfg clamps what the file gives.
        /// </summary>
        sealed class BcCfg
        {
            public int OftenN = 3, OftenDays = 30;
            public double OftenCover = 7;
            public double MuchX = 3, MuchLeft = 0.5;
            public int MuchDays = 60;
            public int SeasonWin = 14;
            public double SeasonX = 3;
            public int CycleLast = 2;
            public double CyclePct = 0.5;
        }
        /// <summary>One arrival: day number, quantity, unit cost (NaN unknown) and what sold until the next one.</summary>
        sealed class BcArr
        {
            public int Dn, Gap, Out;
            public double Q;
            public double C = double.NaN;
            /// <summary>-1 when the arrival is older than the sales window.</summary>
            public double Sold = -1;
        }
        sealed class BcProd
        {
            public string Bc = "", Name = "", SupKey = "", SupName = "";
            public int Id, Pack;
            public double Stock, Cost, Daily, Avg;
            public List<BcArr> Arr = new List<BcArr>();
            public bool Enough;
            public double Typ;
            public int TypN;
            /// <summary>-1 while no arrival has a closed selling period.</summary>
            public double SoldMin = -1, SoldMax = -1;
            public int OutN, OutDays, OutFrom, OutTo;
            public double C0 = double.NaN, C1 = double.NaN;
            public int C0Dn, C1Dn;
            public int Lead, LeadN;
            /// <summary>Days of stock left; -1 when nothing sells.</summary>
            public int Left = -1;
            public int SellOut, OrderBy, Sug;
        }
        sealed class BcAnom
        {
            public string Kind = "", Bc = "", Name = "", Sup = "", D1 = "", D2 = "";
            public int Rank;
            public double[] V = new double[0];
        }
        sealed class BcRes
        {
            public string At = "";
            public int T;
            public Dictionary<string, BcProd> Prods = new Dictionary<string, BcProd>(StringComparer.Ordinal);
            public List<BcAnom> Anom = new List<BcAnom>();
            public Dictionary<string, int[]> Leads = new Dictionary<string, int[]>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The buy cycle of one restock row, from the last finished build: arrivals, usual gap and
        /// size, and the last arrival. Nothing is written for a product without arrivals there.
        /// </summary>
        static void BcycRowJson(StringBuilder sb, string bc)
        {
            BcRes br = _bcycLast;
            BcProd b;
            if (br == null || string.IsNullOrEmpty(bc) || !br.Prods.TryGetValue(bc.Trim().ToLowerInvariant(), out b) || b.Arr.Count == 0) return;
            BcArr last = b.Arr[b.Arr.Count - 1];
            sb.Append(",\"cycle\":{\"n\":").Append(b.Arr.Count).Append(",\"avg\":").Append(BcN(Math.Round(b.Avg)))
              .Append(",\"typ\":").Append(BcN(b.Typ)).Append(",\"enough\":").Append(b.Enough ? "true" : "false")
              .Append(",\"last\":").Append(JsonQuote(AirYmd(last.Dn))).Append(",\"lastQ\":").Append(BcN(last.Q))
              .Append(",\"outN\":").Append(b.OutN).Append('}');
        }
    }
}

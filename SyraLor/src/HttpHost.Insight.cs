using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Report insight (report-insight.cache): restock, slow movers, suppliers, habits, members ----

        /// <summary>Sales of one product key on one day. Returns are kept apart from what was sold.</summary>
        sealed class InsProd
        {
            public string Id = "", Bc = "", Name = "";
            public double SoldQty, SoldAmt, RetQty, RetAmt;
            /// <summary>Cost recorded on the sale lines, and the units it covers.</summary>
            public double RecCost, RecQty;
            /// <summary>Tickets holding the product (a repeated scan on one ticket counts once).</summary>
            public int TkN;
        }

        /// <summary>One sale ticket with a customer: "id:"+id or "n:"+lowercased name, ticket total, time to the minute.</summary>
        sealed class InsCust
        {
            public string Key = "", Name = "", At = "";
            public double Amt;
        }

        /// <summary>
        /// One calendar day of the insight index. Sig and ObjN are the day's signature and object count
        /// in the sales file; TkN, TkAmt, Lines, the hour slots and Totals count sale tickets only,
        /// RetN the returns. Baskets hold the interned product keys (_insKeys) of each ticket.
        /// </summary>
        sealed class InsDay
        {
            public string Ymd = "";
            public ulong Sig;
            public int ObjN;
            public int TkN;
            public double TkAmt;
            public int Lines;
            public int RetN;
            public int[] HourN = new int[24];
            public double[] HourAmt = new double[24];
            public Dictionary<string, InsProd> Prods = new Dictionary<string, InsProd>(StringComparer.Ordinal);
            public List<float> Totals = new List<float>();
            public List<int[]> Baskets = new List<int[]>();
            public List<InsCust> Custs = new List<InsCust>();
        }

        /// <summary>Sales of one key over several days; P is the catalogue product once InsResolve found it.</summary>
        sealed class InsAgg
        {
            public string Key = "", Id = "", Bc = "", Name = "";
            public ProdLite P;
            public double SoldQty, SoldAmt, RetQty, RetAmt, RecCost, RecQty;
            public int TkN;
        }

        /// <summary>Restock lead times in days: LeadDefault, or per supplier code or key; Safety days on top.</summary>
        sealed class InsSettings
        {
            public int LeadDefault = 7;
            public int Safety = 7;
            public Dictionary<string, int> Lead = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The suppliers store: canon maps (lowercased name or code → name) and CodeOf (lowercased
        /// name → code). Have is false when the store holds no supplier.
        /// </summary>
        sealed class InsSupInfo
        {
            public Dictionary<string, string> ByName = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> ByCode = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> CodeOf = new Dictionary<string, string>(StringComparer.Ordinal);
            public bool Have;
        }

        /// <summary>A computed result kept for InsResMs while the stamp of the index stays the same.</summary>
        sealed class InsResCache
        {
            public string Stamp = "";
            public int At;
            public object Val;
        }

        sealed class InsRestockRow
        {
            public ProdLite P;
            public string Name = "", SupKey = "", SupName = "", SupCode = "";
            public double Net, Daily, Stock, DaysLeft, Suggest, Raw;
            public int Lead;
            public bool Capped;
            public int Packs;
        }

        sealed class InsRestockRes
        {
            public int Weeks;
            public InsSettings Set;
            public string From = "", To = "";
            public List<InsRestockRow> Rows = new List<InsRestockRow>();
        }

        /// <summary>A product with stock and no recent sale; Days is -1 when it never sold.</summary>
        sealed class InsSlowRow
        {
            public ProdLite P;
            public string Last = "", Sup = "";
            public int Days;
            public double Stock, Value;
        }

        sealed class InsSlowRes
        {
            /// <summary>Oldest day of the stored sales history.</summary>
            public string First = "";
            public int Never;
            public double Value;
            public List<InsSlowRow> Rows = new List<InsSlowRow>();
        }

        /// <summary>
        /// One supplier's totals and score. Gm, SlowShare, TurnDays and the score parts SGm, STurn and
        /// SSlow stay NaN when there is no data for them; the score leaves them out of its weights.
        /// </summary>
        sealed class InsSupRow
        {
            public string Key = "", Name = "", Code = "";
            public int Rank;
            public bool Few;
            public int ProdN, ActiveN, SlowN;
            public double SoldQty, RetQty, Amt;
            public double CovAmt, CostAmt, NoCostAmt;
            public double StockVal, StockNoCost, SlowVal;
            public double Gm = double.NaN, SlowShare = double.NaN, TurnDays = double.NaN;
            public double ActRate, RetRate;
            public double SAmt, SAct, SRet;
            public double SGm = double.NaN, STurn = double.NaN, SSlow = double.NaN;
            public double Score;
        }

        sealed class InsSupRes
        {
            public string From = "", To = "";
            public int Days, SlowDays;
            public Dictionary<ProdLite, InsAgg> ByP;
            public Dictionary<ProdLite, string> Last;
            public List<InsSupRow> Rows = new List<InsSupRow>();
            /// <summary>The products without a supplier (empty key), kept out of the ranking.</summary>
            public InsSupRow Unassigned;
        }

        /// <summary>A customer over all stored days (Visits, Amt) and inside the asked period (PVisits, PAmt).</summary>
        sealed class InsMember
        {
            public string Key = "", Name = "", First = "", Last = "";
            public int Visits, PVisits;
            public double Amt, PAmt;
        }

        /// <summary>Two products (node ids) bought on the same ticket N times.</summary>
        sealed class InsPair
        {
            public int A, B;
            public int N;
        }

        /// <summary>Held by every reader of _insDays: the report insight, the restock forecast and auto-classify.</summary>
        private readonly object _insGate = new object();
        /// <summary>Interned product keys of the baskets; ids are handed out in order and never reused.</summary>
        private readonly List<string> _insKeys = new List<string>();
        private readonly Dictionary<string, int> _insKeyId = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>Computed results by kind and arguments (InsCacheGet/InsCachePut); also their lock.</summary>
        private readonly Dictionary<string, InsResCache> _insRes = new Dictionary<string, InsResCache>(StringComparer.Ordinal);
        /// <summary>Size of sales.json at the last index pass; -1 until one ran or when the file is missing.</summary>
        private long _insStampBytes = -1;

        // 客户列表：区间内到店的顾客，按区间金额排序、分页；电话/邮箱取自顾客资料（customers.json）
        string InsMembersJson(string qp, Dictionary<string, InsDay> live, string stamp)
        {
            string from, to; int days;
            InsRange(qp, live, out from, out to, out days);
            string ck = "members|" + from + "|" + to;
            var rows = InsCacheGet(ck, stamp) as List<InsMember>;
            if (rows == null)
            {
                rows = new List<InsMember>();
                // Only customers seen inside the period are listed; their lifetime totals come along.
                foreach (var m in InsMembers(from, to, live)) if (m.PVisits > 0) rows.Add(m);
                rows.Sort(delegate(InsMember x, InsMember y)
                {
                    int c = y.PAmt.CompareTo(x.PAmt); if (c != 0) return c;
                    c = y.PVisits.CompareTo(x.PVisits); if (c != 0) return c;
                    c = string.CompareOrdinal(y.Last, x.Last); if (c != 0) return c;
                    return string.CompareOrdinal(x.Key, y.Key);
                });
                InsCachePut(ck, stamp, rows);
            }
            var book = InsCustomerBook();
            int off, take; InsPage(qp, out off, out take, 50, 5000);
            var sb = new StringBuilder(16 * 1024);
            sb.Append("{\"ok\":true,\"kind\":\"members\",\"from\":").Append(JsonQuote(from))
              .Append(",\"to\":").Append(JsonQuote(to)).Append(",\"days\":").Append(days);
            sb.Append(",\"total\":").Append(rows.Count).Append(",\"off\":").Append(off).Append(",\"rows\":[");
            int end = Math.Min(rows.Count, off + take);
            for (int i = off; i < end; i++)
            {
                var m = rows[i];
                string[] bk;
                book.TryGetValue(m.Key, out bk);
                // The name in the customer book wins over the one written on the tickets.
                string name = bk != null && bk[0].Trim().Length > 0 ? bk[0].Trim() : m.Name;
                if (i > off) sb.Append(',');
                sb.Append("{\"k\":").Append(JsonQuote(m.Key)).Append(",\"name\":").Append(JsonQuote(name));
                if (bk != null)
                {
                    sb.Append(",\"phone\":").Append(JsonQuote(bk[1])).Append(",\"email\":").Append(JsonQuote(bk[2]));
                }
                sb.Append(",\"pVisits\":").Append(m.PVisits).Append(",\"pAmt\":").Append(RptM(m.PAmt))
                  .Append(",\"avg\":").Append(RptM(m.PAmt / m.PVisits));
                sb.Append(",\"visits\":").Append(m.Visits).Append(",\"amt\":").Append(RptM(m.Amt));
                sb.Append(",\"first\":").Append(JsonQuote(m.First)).Append(",\"last\":").Append(JsonQuote(m.Last));
                // A first visit inside the period makes a new customer.
                if (string.CompareOrdinal(m.First, from) >= 0) sb.Append(",\"new\":true");
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // 消费习惯里的顾客概况："members":{区间内顾客数、新客/回头客、复购（≥2 次）、记名小票数与金额}
        void InsMembersSummary(StringBuilder sb, string from, string to, Dictionary<string, InsDay> live)
        {
            List<InsMember> all = InsMembers(from, to, live);
            int n = 0, fresh = 0, repeat = 0, tk = 0;
            double amt = 0;
            for (int i = 0; i < all.Count; i++)
            {
                InsMember m = all[i];
                if (m.PVisits <= 0) continue;
                n++;
                if (string.CompareOrdinal(m.First, from) >= 0) fresh++;
                if (m.PVisits >= 2) repeat++;
                tk += m.PVisits; amt += m.PAmt;
            }
            sb.Append(",\"members\":{\"all\":").Append(all.Count).Append(",\"n\":").Append(n)
              .Append(",\"new\":").Append(fresh).Append(",\"back\":").Append(n - fresh)
              .Append(",\"repeat\":").Append(repeat).Append(",\"tk\":").Append(tk)
              .Append(",\"amt\":").Append(RptM(amt)).Append(",\"avg\":").Append(RptM(tk > 0 ? amt / tk : 0)).Append('}');
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Per-code stock of a multi-code product (codestock.json): S shop and W warehouse stock by
        /// code (Main = the main barcode), N code names, Est the codes whose split is only an
        /// estimate (null = none), OkAt when the split was last confirmed, How how a migration
        /// made it, SetUids the last code-stock sets already applied.
        /// </summary>
        sealed class CodeAlloc
        {
            public int Id;
            public string Main = "";
            public Dictionary<string, double> S = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, double> W = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> N = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Est;
            public string EstWhy = "", EstAt = "", OkAt = "", How = "";
            public List<string> SetUids;
        }

        /// <summary>One product merge of the merge log, as the code-stock migration replays it.</summary>
        sealed class CodeMigMerge
        {
            public int IntoId, FromId;
            public string IntoBc = "", FromBc = "", IntoName = "", FromName = "";
            public double IntoShop, FromShop, IntoWh, FromWh;
        }

        /// <summary>The product a merge keeps, copied out of the index for re-targeting held rows.</summary>
        sealed class MergeInto
        {
            public int Id;
            public string Uid = "", Barcode = "", Name = "", NameZh = "", ShortCode = "", CodesJson = "[]";
            public double Price, Cost, Shop, Wh;
        }

        /// <summary>
        /// Which sale lines count as one product's sales (SoldRuleFor): its ids (the merged-away
        /// ones too), its codes and short code, and the cut times of code splits (CutFrom: codes
        /// this product gave away, CutNew: codes it took). PidElsewhere tells whether an id is
        /// another live product; ShortShared whether another product also answers the short code.
        /// </summary>
        internal sealed class SoldRule
        {
            public HashSet<string> Ids = new HashSet<string>(StringComparer.Ordinal);
            public List<string> Codes = new List<string>();
            public string ShortCode = "";
            public Dictionary<string, long> CutFrom, CutNew;
            public Func<string, bool> PidElsewhere;
            public Func<bool> ShortShared;

            private bool HasCode(string bc)
            {
                for (int i = 0; i < Codes.Count; i++)
                    if (string.Equals((Codes[i] ?? "").Trim(), bc, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }

            private static string NormId(string id)
            {
                string t = (id ?? "").Trim().Trim('"');
                return t == "0" || t == "null" ? "" : t;
            }

            /// <summary>
            /// A sale line (or aggregated row) of product_id pid and code bc: one of the ids, or no
            /// id that another live product holds and one of the codes (the short code only when no
            /// other product answers it).
            /// </summary>
            public bool Hit(string pid, string bc)
            {
                pid = NormId(pid);
                bc = (bc ?? "").Trim();
                if (pid.Length > 0)
                {
                    if (Ids.Contains(pid)) return true;
                    if (PidElsewhere != null && PidElsewhere(pid)) return false;
                }
                if (bc.Length == 0) return false;
                if (HasCode(bc)) return true;
                if (ShortCode.Length > 0 && string.Equals(ShortCode, bc, StringComparison.OrdinalIgnoreCase))
                    return ShortShared == null || !ShortShared();
                return false;
            }

            /// <summary>
            /// Hit for a ticket of time ms (Unix ms, 0 = unknown): from the cut of a code split on,
            /// the code's lines belong to the product that took it, whatever id the till wrote.
            /// </summary>
            public bool HitAt(string pid, string bc, long ms)
            {
                pid = NormId(pid);
                bc = (bc ?? "").Trim();
                long cut;
                if (bc.Length > 0 && ms > 0)
                {
                    if (CutNew != null && CutNew.TryGetValue(bc, out cut) && ms >= cut) return true;
                    if (CutFrom != null && CutFrom.TryGetValue(bc, out cut) && ms >= cut) return false;
                }
                return Hit(pid, bc);
            }

            /// <summary>A cache key of everything the rule matches on.</summary>
            public string Key()
            {
                List<string> ids = new List<string>(Ids);
                ids.Sort(StringComparer.Ordinal);
                List<string> codes = new List<string>();
                for (int i = 0; i < Codes.Count; i++) codes.Add((Codes[i] ?? "").Trim().ToLowerInvariant());
                codes.Sort(StringComparer.Ordinal);
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Join(",", ids.ToArray())).Append('|').Append(string.Join(",", codes.ToArray()))
                  .Append('|').Append(ShortCode.ToLowerInvariant());
                AppendCuts(sb, "<", CutFrom);
                AppendCuts(sb, ">", CutNew);
                return sb.ToString();
            }

            private static void AppendCuts(StringBuilder sb, string tag, Dictionary<string, long> cuts)
            {
                if (cuts == null || cuts.Count == 0) return;
                List<string> l = new List<string>();
                foreach (KeyValuePair<string, long> kv in cuts)
                    l.Add(kv.Key.ToLowerInvariant() + "@" + kv.Value.ToString(CultureInfo.InvariantCulture));
                l.Sort(StringComparer.Ordinal);
                sb.Append('|').Append(tag).Append(string.Join(",", l.ToArray()));
            }
        }

        // ---- Existencias por código (codestock.json, codestock-fix.jsonl) ----
        /// <summary>Product id → per-code split (guarded by _prodIdxLock).</summary>
        private Dictionary<int, CodeAlloc> _codeAlloc = new Dictionary<int, CodeAlloc>();
        /// <summary>Lines waiting for codestock-fix.jsonl (guarded by _prodIdxLock).</summary>
        private List<string> _codeFixLines = new List<string>();
        private readonly object _codeLoadGate = new object();
        private readonly object _codeSaveLock = new object();
        private string _codeMigratedAt = "";
        /// <summary>Short hash of the access code (shop.json), "" until read.</summary>
        private string _codeHash = "";

        // ---- Separaciones de código (product-splits.jsonl) y vínculos de stock ----
        private readonly object _splitPendLock = new object();
        private readonly object _splitCutLock = new object();
        private long _splitCutTicks = -1, _splitCutLen = -1;
        private readonly object _slFlushGate = new object();
        /// <summary>Linked products whose stock / price wait for the next StockLinkFlush.</summary>
        private readonly List<int> _slPushStock = new List<int>();
        private readonly List<int> _slPushPrice = new List<int>();

        // ---- Vendido (products-sold, product-sales) ----
        private readonly object _soldAllGate = new object();
        private readonly object _soldAllLock = new object();
        private long _soldAllBytes;
        /// <summary>Signature of the live sales already added to _soldAll.</summary>
        private string _soldAllLiveSig = "";
        private readonly object _soldMergeLock = new object();
        private long _soldMergeStamp;
        /// <summary>Sales noted since the last full scan, by sequence modulo PlRingCap (guarded by _plLock).</summary>
        private readonly object _plLock = new object();
        private readonly string[] _plRing = new string[PlRingCap];

        /// <summary>
        /// Sold quantity of the last CodeSoldDays days per product id and code, for the products
        /// that keep per-code stock. Lines without a code of their own count on the main code.
        /// withLive adds the sales still in live-tickets.json.
        /// </summary>
        private Dictionary<int, Dictionary<string, double>> CodeSoldMap(bool withLive)
        {
            Dictionary<int, Dictionary<string, double>> map = new Dictionary<int, Dictionary<string, double>>();
            if (!_codeAllocOn) return map;
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady) return map;
            string since = DateTime.Now.Date.AddDays(-CodeSoldDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            List<string> sales = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (withLive)
            {
                try { EnsureLiveTicketsLoaded(); } catch { }
                List<string> live;
                lock (_liveLock) live = new List<string>(_liveSales);
                for (int i = 0; i < live.Count; i++) CodeSoldTake(live[i], since, seen, sales);
            }
            byte[] file = null;
            try { file = PhoneSeedSalesBytes(); } catch { file = null; }
            if (file != null)
            {
                ShopTicketSync.ForEachSaleUid(file, delegate(int s, int e, string uid)
                {
                    if (uid.Length > 0 && seen.Contains(uid)) return true;
                    string one;
                    try { one = Encoding.UTF8.GetString(file, s, e - s + 1); } catch { return true; }
                    CodeSoldTake(one, since, seen, sales);
                    return true;
                });
            }
            lock (_prodIdxLock)
            {
                for (int i = 0; i < sales.Count; i++)
                {
                    List<string> items;
                    try { items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sales[i]), "items"); }
                    catch { continue; }
                    for (int k = 0; k < items.Count; k++)
                    {
                        string item = items[k];
                        string bc = PrinterBridge.JsonStr(item, "barcode");
                        string id = ShopTicketSync.JsonBare(item, "product_id");
                        if (id.Length == 0) id = ShopTicketSync.JsonBare(item, "id");
                        if (id == "0") id = "";
                        double qty = ParseNum(JsonNumber(item, "quantity"));
                        if (qty == 0) qty = ParseNum(JsonNumber(item, "qty"));
                        if (qty == 0) continue;
                        ProdLite p = FindProdLiteLocked(bc, id);
                        if (p == null || !CodeMulti(p)) continue;
                        string code = CodeStockLineCode(item, bc, p) ?? CodeListOf(p)[0];
                        Dictionary<string, double> m;
                        if (!map.TryGetValue(p.Id, out m)) { m = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); map[p.Id] = m; }
                        double cur;
                        m.TryGetValue(code, out cur);
                        m[code] = CodeR(cur + qty);
                    }
                }
            }
            return map;
        }

        // Keeps a sale of the window once (by uid).
        private static void CodeSoldTake(string sale, string since, HashSet<string> seen, List<string> sales)
        {
            if (string.IsNullOrEmpty(sale)) return;
            string uid = ShopTicketSync.JsonStr(sale, "uid");
            if (uid.Length > 0 && !seen.Add(uid)) return;
            string ymd = ShopTicketSync.SaleYmd(sale) ?? "";
            if (ymd.Length == 0 || string.CompareOrdinal(ymd, since) < 0) return;
            sales.Add(sale);
        }

        /// <summary>True when one code of a multi-code product has no shop stock left.</summary>
        private bool CodeStockAnyCodeOut(ProdLite p)
        {
            if (!_codeAllocOn || p == null || !CodeMulti(p)) return false;
            lock (_prodIdxLock)
            {
                CodeAlloc a = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
                if (a == null) return false;
                CodeNormLocked(p, a, p.StockShop, p.StockWh, null, "untracked", true);
                List<string> codes = CodeListOf(p);
                for (int i = 0; i < codes.Count; i++)
                {
                    double v;
                    if (!a.S.TryGetValue(codes[i], out v) || v <= CodeEps) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A stockouts item with the product's per-code fields, and codeOut = the codes with no
        /// shop stock, spliced in before its closing brace.
        /// </summary>
        private string CodeStockStockoutItem(string item, ProdLite p)
        {
            if (string.IsNullOrEmpty(item) || p == null || !_codeAllocOn) return item;
            int end = item.LastIndexOf('}');
            if (end < 0) return item;
            string part = CodeStockJsonPart(p);
            if (CodeMulti(p))
            {
                StringBuilder outs = new StringBuilder();
                lock (_prodIdxLock)
                {
                    CodeAlloc a = CodeAllocLocked(p, false, p.StockShop, p.StockWh);
                    if (a != null)
                    {
                        List<string> codes = CodeListOf(p);
                        for (int i = 0; i < codes.Count; i++)
                        {
                            double v;
                            if (a.S.TryGetValue(codes[i], out v) && v > CodeEps) continue;
                            if (outs.Length > 0) outs.Append(',');
                            outs.Append(JsonQuoteStr(codes[i]));
                        }
                    }
                }
                part += ",\"codeOut\":[" + outs + "]";
            }
            if (part.Length == 0) return item;
            string body = item.Substring(0, end).TrimEnd();
            if (body.EndsWith("{", StringComparison.Ordinal)) part = part.Substring(1);
            return body + part + item.Substring(end);
        }

        /// <summary>
        /// Sends one product's per-code stock to the live tickets, this host's clients and the
        /// peers (a stock row stamped with its code fields), like StockLinkFlush does for links.
        /// </summary>
        private void CodeStockPushOne(ProdLite p)
        {
            if (p == null || p.Id <= 0) return;
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            string row;
            lock (_prodIdxLock)
            {
                ProdLite cur = SlProdLocked(p.Id);
                if (cur == null) return;
                row = CodeStockStampRow(StocktakeLiveFromLite(cur, cur.StockShop, stamp), cur);
            }
            if (string.IsNullOrEmpty(row)) return;
            lock (_liveLock)
            {
                AdoptLiveStocksLocked(new List<string> { row });
                _liveMemRev++;
            }
            SaveLiveTicketsOutside();
            try { ScheduleLiveMerge(true); } catch { }
            string payload = "{\"stocks\":[" + row + "]}";
            NotifyLiveIngest(payload);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { PushIngestToPeers(payload, ""); } catch { }
            });
        }

        /// <summary>
        /// A slave's code-stock write, forwarded to the master (same route and query, same body);
        /// the master's reply is handed back and the slave pulls the new split soon after.
        /// </summary>
        private HttpRes CodeStockViaMaster(HttpReq req, string user, string api)
        {
            string path = req != null ? (req.Path ?? "") : "";
            int q = path.IndexOf('?');
            string url = api + (q >= 0 ? path.Substring(q) : "");
            string method = req != null && !string.IsNullOrEmpty(req.Method) ? req.Method : "POST";
            string body = BodyText(req != null ? req.Body : null);
            string remote = McsMasterFetch(method, url, method == "GET" ? "" : body, user);
            if (remote == null) return Json(200, "{\"ok\":false,\"error\":\"no_master\"}");
            string t = remote.TrimStart();
            if (t.Length == 0 || t[0] != '{') return Json(200, "{\"ok\":false,\"error\":\"master\"}");
            if (t.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { CodeStockSlavePullOnce(); } catch { }
                });
            }
            return Json(200, remote);
        }

        /// <summary>
        /// The value after the key that starts at keyAt (the index of its opening quote): a string
        /// without its quotes, or a bare token; "" when there is none.
        /// </summary>
        private static string FbEXtractToken(string s, int keyAt)
        {
            if (string.IsNullOrEmpty(s) || keyAt < 0 || keyAt >= s.Length) return "";
            int p = s.IndexOf('"', keyAt + 1);
            if (p < 0) return "";
            p = s.IndexOf(':', p + 1);
            if (p < 0) return "";
            p++;
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++;
            if (p >= s.Length) return "";
            if (s[p] == '"')
            {
                StringBuilder sb = new StringBuilder();
                for (int i = p + 1; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                    if (c == '"') return sb.ToString();
                    sb.Append(c);
                }
                return "";
            }
            int e = p;
            while (e < s.Length && s[e] != ',' && s[e] != '}' && s[e] != ']' && !char.IsWhiteSpace(s[e])) e++;
            string v = s.Substring(p, e - p);
            return v == "null" ? "" : v;
        }
    }
}

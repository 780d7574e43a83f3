using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HaiLocal = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>Catalogue sort order of one language: rank of each product, with the name and barcode it was ranked by.</summary>
        sealed class CatRankSnap
        {
            public Dictionary<ProdLite, int> Rank;
            public string[] Name;
            public string[] Bc;
        }

        /// <summary>A category rename or delete to sweep over the products; a null sub means every sub.</summary>
        sealed class CatalogMove
        {
            public string FromCat, FromSub, ToCat, ToSub;
        }

        /// <summary>A shop zone theme: zone names, category prefixes and strong/weak product words.</summary>
        sealed class ZnTheme
        {
            public string Key = "";
            public List<string> Names = new List<string>();
            public List<string> Cats = new List<string>();
            public List<string> Strong = new List<string>();
            public List<string> Weak = new List<string>();
        }

        /// <summary>One group of a zone: its name stems and example products by sub, category and rare word.</summary>
        sealed class ZnGrp
        {
            public string Name = "";
            public List<string> Stems = new List<string>();
            public Dictionary<string, List<string>> BySub = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<string>> ByCat = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<string>> ByTok = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }

        sealed class ZnGrpModel
        {
            public List<ZnGrp> Groups = new List<ZnGrp>();
        }

        /// <summary>One negative stock set to zero (negzero log line).</summary>
        sealed class NzRec
        {
            public string Uid = "", At = "", Id = "", Bc = "", Name = "";
            public double Before;
        }

        // ---- /api/catalog-counts and /api/catalog-products caches ----
        private readonly object _catCntGate = new object();
        private string _catCntJson = "";
        private string _catCntRev = "";
        private int _catCntCount;
        private readonly object _catProdGate = new object();
        private readonly Dictionary<string, ProdLite[]> _catProdCache = new Dictionary<string, ProdLite[]>(StringComparer.Ordinal);
        private string _catProdRev = "";
        private int _catProdCount;
        private readonly object _catRankGate = new object();
        private readonly object _catMoveGate = new object();
        private readonly Queue<List<CatalogMove>> _catMoveQueue = new Queue<List<CatalogMove>>();

        // ---- /api/catalog-find snapshot ----
        private readonly object _cfGate = new object();
        private string _cfRev = "";
        private int _cfCount;

        // ---- Zonas y existencias negativas ----
        private readonly object _znLock = new object();
        private string _znCntRev = "";
        private readonly object _nzLock = new object();
        private long _nzRecTicks, _nzRecBytes;

        // ---- Biblioteca manual de marcas (store\brand-manual.json) ----
        private readonly object _bmLock = new object();
        /// <summary>
        /// Write time ^ length of brand-manual.json when its rules were applied; -1 = never, so the
        /// first BmLoad applies them even when there is no file (0).
        /// </summary>
        private long _bmStamp = -1;
        /// <summary>The master's brand list as a slave last fetched it.</summary>
        private string _bmSlaveJson = "";

        /// <summary>A brand alias as the brand matcher sees it: upper-case words of letters and digits.</summary>
        private static string BmNorm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return string.Join(" ", AcRawTokens(s).ToArray());
        }

        /// <summary>
        /// Makes the manual brands the first ones the classifier tries: every name and alias of
        /// brand-manual.json becomes a token run, longest first; _acManNames lists the names.
        /// A null root clears them.
        /// </summary>
        private void BmApply(Dictionary<string, object> root)
        {
            List<AcBrand> brands = new List<AcBrand>();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            HaiLocal rows = BmRows(root);
            for (int i = 0; i < rows.Count; i++)
            {
                string name = MiniJson.Str(rows[i], "name").Trim();
                if (name.Length == 0) continue;
                names.Add(name);
                names.Add(name.ToUpperInvariant());
                List<string> aliases = BmAliases(rows[i]);
                string own = BmNorm(name);
                if (own.Length > 0 && aliases.IndexOf(own) < 0) aliases.Insert(0, own);
                for (int a = 0; a < aliases.Count; a++)
                {
                    List<string> toks = AcRawTokens(aliases[a]);
                    if (toks.Count == 0) continue;
                    AcBrand b = new AcBrand();
                    b.Name = name;
                    b.Toks = toks.ToArray();
                    brands.Add(b);
                }
            }
            // Longer aliases first, so "COCA COLA" is tried before "COCA".
            brands.Sort((x, y) => y.Toks.Length.CompareTo(x.Toks.Length));
            _acManBrands = brands;
            _acManNames = names;
        }

        /// <summary>{"ok":true,"brands":[{name,alias,n,...}]}: the manual brands, each with the number of products it names.</summary>
        private string BmListJson()
        {
            HaiLocal rows = BmLoad();
            Dictionary<string, int> counts = BmCounts();
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"brands\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                string name = MiniJson.Str(rows[i], "name").Trim();
                int n;
                counts.TryGetValue(name, out n);
                Dictionary<string, object> o = new Dictionary<string, object>(rows[i]);
                o["n"] = (double)n;
                if (i > 0) sb.Append(',');
                sb.Append(KbJson(o));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Products per manual brand (the brand the classifier gives them).
        private Dictionary<string, int> BmCounts()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<AcBrand> man = _acManBrands;
            if (man == null || man.Count == 0) return counts;
            ProdLite[] all = BmProducts();
            for (int i = 0; i < all.Length; i++)
            {
                string b = BmMatch(all[i], man);
                if (b == null) continue;
                int n;
                counts.TryGetValue(b, out n);
                counts[b] = n + 1;
            }
            return counts;
        }

        private ProdLite[] BmProducts()
        {
            try { EnsureProductIndex(); } catch { }
            lock (_prodIdxLock)
            {
                if (_prodList == null) return new ProdLite[0];
                List<ProdLite> l = new List<ProdLite>(_prodList.Count);
                for (int i = 0; i < _prodList.Count; i++) if (_prodList[i] != null && !_prodList[i].Gone) l.Add(_prodList[i]);
                return l.ToArray();
            }
        }

        // The first brand whose token run stands in the product name, as AcBrandOf matches.
        private static string BmMatch(ProdLite p, List<AcBrand> brands)
        {
            List<string> toks = AcRawTokens(AcName(p));
            for (int bi = 0; bi < brands.Count; bi++)
            {
                string[] bt = brands[bi].Toks;
                for (int s = 0; s + bt.Length <= toks.Count; s++)
                {
                    bool hit = true;
                    for (int t = 0; t < bt.Length; t++) if (toks[s + t] != bt[t]) { hit = false; break; }
                    if (hit) return brands[bi].Name;
                }
            }
            return null;
        }

        /// <summary>
        /// What a brand would catch before it is saved: ?name=&amp;alias=a,b gives the products whose
        /// name holds the name or an alias (first 50, newest first) and how many there are.
        /// </summary>
        private HttpRes BmPreview(string full)
        {
            string name = (QueryVal(full, "name") ?? "").Trim();
            List<string> aliases = new List<string>();
            string own = BmNorm(name);
            if (own.Length > 0) aliases.Add(own);
            foreach (string a in (QueryVal(full, "alias") ?? "").Split(','))
            {
                string v = BmNorm(a);
                if (v.Length > 0 && aliases.IndexOf(v) < 0) aliases.Add(v);
            }
            if (aliases.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"name\"}");
            List<AcBrand> probe = new List<AcBrand>();
            for (int i = 0; i < aliases.Count; i++)
            {
                AcBrand b = new AcBrand();
                b.Name = name;
                b.Toks = AcRawTokens(aliases[i]).ToArray();
                if (b.Toks.Length > 0) probe.Add(b);
            }
            probe.Sort((x, y) => y.Toks.Length.CompareTo(x.Toks.Length));
            ProdLite[] all = BmProducts();
            List<AcBrand> man = _acManBrands;
            int total = 0;
            StringBuilder sb = new StringBuilder();
            int shown = 0;
            for (int i = all.Length - 1; i >= 0; i--)
            {
                if (BmMatch(all[i], probe) == null) continue;
                total++;
                if (shown >= 50) continue;
                // Products another manual brand already names are flagged, so the user sees the clash.
                string other = man != null ? BmMatch(all[i], man) : null;
                string pj = ProdLiteObjectJson(all[i]);
                if (other != null && other != name && pj.EndsWith("}", StringComparison.Ordinal))
                    pj = pj.Substring(0, pj.Length - 1) + ",\"brandNow\":" + JsonQuote(other) + "}";
                if (shown++ > 0) sb.Append(',');
                sb.Append(pj);
            }
            return Json(200, "{\"ok\":true,\"name\":" + JsonQuote(name) + ",\"alias\":" + BmAliasJson(aliases)
                + ",\"total\":" + total.ToString(CultureInfo.InvariantCulture) + ",\"products\":[" + sb + "]}");
        }

        private static string BmAliasJson(List<string> aliases)
        {
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < aliases.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(aliases[i])); }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Adds or replaces one manual brand: {"name","alias":[..],"oldName"?}. A rename onto
        /// another brand's name is refused. The file is rewritten and the rules applied at once.
        /// </summary>
        private HttpRes BmSave(HttpReq req, Dictionary<string, object> o, string user)
        {
            string name = MiniJson.Str(o, "name").Trim();
            if (name.Length == 0 || name.Length > 60) return Json(200, "{\"ok\":false,\"error\":\"name\"}");
            string oldName = MiniJson.Str(o, "oldName").Trim();
            List<string> aliases = BmAliases(o);
            lock (_bmLock)
            {
                Dictionary<string, object> root = BmReadRootLocked();
                List<object> arr = MiniJson.Get(root, "brands") as List<object>;
                if (arr == null) { arr = new List<object>(); root["brands"] = arr; }
                int at = -1;
                for (int i = 0; i < arr.Count; i++)
                {
                    Dictionary<string, object> b = arr[i] as Dictionary<string, object>;
                    if (b == null) continue;
                    string bn = MiniJson.Str(b, "name").Trim();
                    bool mine = string.Equals(bn, oldName.Length > 0 ? oldName : name, StringComparison.OrdinalIgnoreCase);
                    if (!mine && oldName.Length > 0 && string.Equals(bn, name, StringComparison.OrdinalIgnoreCase))
                        return Json(200, "{\"ok\":false,\"error\":\"exists\"}");
                    if (mine && at < 0) at = i;
                }
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal);
                row["name"] = name;
                List<object> al = new List<object>();
                for (int i = 0; i < aliases.Count; i++) al.Add(aliases[i]);
                row["alias"] = al;
                row["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                row["by"] = (req != null && !string.IsNullOrEmpty(req.UserName)) ? req.UserName : (user ?? "");
                if (at >= 0) arr[at] = row; else arr.Add(row);
                if (!BmWriteLocked(root)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
            }
            return Json(200, BmListJson());
        }

        /// <summary>Removes one manual brand by {"name"}.</summary>
        private HttpRes BmDelete(HttpReq req, Dictionary<string, object> o, string user)
        {
            string name = MiniJson.Str(o, "name").Trim();
            if (name.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"name\"}");
            lock (_bmLock)
            {
                Dictionary<string, object> root = BmReadRootLocked();
                List<object> arr = MiniJson.Get(root, "brands") as List<object>;
                int removed = 0;
                if (arr != null)
                {
                    for (int i = arr.Count - 1; i >= 0; i--)
                    {
                        Dictionary<string, object> b = arr[i] as Dictionary<string, object>;
                        if (b != null && string.Equals(MiniJson.Str(b, "name").Trim(), name, StringComparison.OrdinalIgnoreCase)) { arr.RemoveAt(i); removed++; }
                    }
                }
                if (removed == 0) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
                if (!BmWriteLocked(root)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
            }
            return Json(200, BmListJson());
        }

        private Dictionary<string, object> BmReadRootLocked()
        {
            Dictionary<string, object> root = null;
            try
            {
                string f = BmFile();
                if (File.Exists(f)) root = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch { root = null; }
            return root ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        // Writes brand-manual.json, applies it and records its stamp, so BmLoad does not apply it twice.
        private bool BmWriteLocked(Dictionary<string, object> root)
        {
            string f = BmFile();
            try { Directory.CreateDirectory(StoreDir()); } catch { }
            if (!WriteAtomicOk(f, new UTF8Encoding(false).GetBytes(KbJson(root)))) return false;
            BmApply(root);
            try { _bmStamp = File.GetLastWriteTimeUtc(f).Ticks ^ new FileInfo(f).Length; } catch { _bmStamp = 0; }
            return true;
        }
    }
}

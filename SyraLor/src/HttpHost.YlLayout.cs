using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        private readonly object _ylLock = new object();
        /// <summary>Why the last layout push did not go through ("" when it did).</summary>
        private volatile string _ylErr = "";
        private volatile string _ylOkAt = "";

        /// <summary>The stored layout (beltario-layout.json), or null when there is none or it cannot be read. Under _ylLock.</summary>
        private Dictionary<string, object> YlRead()
        {
            try
            {
                string f = YlFile();
                if (!File.Exists(f)) return null;
                return WsParse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>The picture of a layout block ("head", "a&lt;id&gt;") in beltario-layout\.</summary>
        private string YlImgPath(string key)
        {
            StringBuilder sb = new StringBuilder();
            string k = key ?? "";
            for (int i = 0; i < k.Length && sb.Length < 40; i++)
            {
                char c = k[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_') sb.Append(c);
            }
            return Path.Combine(YlImgDir(), (sb.Length > 0 ? sb.ToString() : "_") + ".jpg");
        }

        private static Dictionary<string, object> YlBlock(string k, bool on)
        {
            Dictionary<string, object> w = new Dictionary<string, object>(StringComparer.Ordinal);
            w["k"] = k ?? "";
            w["on"] = on;
            return w;
        }

        /// <summary>
        /// Today's public offer prices by lower-case product code: the sheets that are on, not
        /// for members only and within their dates. The first sheet that lists a code wins.
        /// </summary>
        private Dictionary<string, object> YlPromoMap()
        {
            Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
            if (!File.Exists(PromoFile())) return m;
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            List<PromoSheet> sheets;
            lock (PromoSheetLock)
            {
                bool miss, fail;
                if (!ReadPromoSheets(out miss, out fail, out sheets) || fail || sheets == null) return m;
            }
            for (int i = 0; i < sheets.Count; i++)
            {
                PromoSheet sh = sheets[i];
                if (sh == null || !sh.On || sh.Member || sh.Barcodes == null || sh.Prices == null) continue;
                if ((sh.From ?? "").Length > 0 && string.CompareOrdinal(sh.From, today) > 0) continue;
                if ((sh.Until ?? "").Length > 0 && string.CompareOrdinal(sh.Until, today) < 0) continue;
                int n = Math.Min(sh.Barcodes.Count, sh.Prices.Count);
                for (int j = 0; j < n; j++)
                {
                    string b = (sh.Barcodes[j] ?? "").Trim().ToLowerInvariant();
                    if (b.Length == 0 || m.ContainsKey(b) || sh.Prices[j] <= 0) continue;
                    m[b] = Math.Round(sh.Prices[j], 2);
                }
            }
            return m;
        }

        /// <summary>A row for every product on offer today, in sheet order.</summary>
        private List<object> YlOfferItems(Dictionary<string, object> promo)
        {
            List<object> rows = new List<object>();
            if (promo == null) return rows;
            foreach (string b in promo.Keys)
            {
                Dictionary<string, object> r = YlRow(b, promo);
                if (r != null) rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// Rows for the products a block lists (a code, or {"b":code}); codes no longer in the
        /// catalogue are left out. At most YlMaxRec rows.
        /// </summary>
        private List<object> YlRows(List<object> items, Dictionary<string, object> promo)
        {
            List<object> rows = new List<object>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; items != null && i < items.Count && rows.Count < Math.Max(YlMaxRec, YlMaxActItems); i++)
            {
                string b = items[i] as string;
                if (b == null) b = WsStr(items[i] as Dictionary<string, object>, "b");
                b = (b ?? "").Trim();
                if (b.Length == 0 || !seen.Add(b)) continue;
                Dictionary<string, object> r = YlRow(b, promo);
                if (r != null) rows.Add(r);
            }
            return rows;
        }

        // b code, n name, z Chinese name, p price shown (the offer price when there is one),
        // r the usual price beside an offer price.
        private Dictionary<string, object> YlRow(string b, Dictionary<string, object> promo)
        {
            ProdLite p = null;
            try { p = FindProdLite(b, ""); } catch { p = null; }
            if (p == null || p.Gone) return null;
            string nm = (p.Name ?? "").Trim();
            if (nm.Length == 0) nm = (p.NameEs ?? "").Trim();
            Dictionary<string, object> r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["b"] = b;
            r["n"] = Cut(nm, 120);
            string zh = (p.NameZh ?? "").Trim();
            if (zh.Length > 0) r["z"] = Cut(zh, 80);
            object op;
            if (promo != null && promo.TryGetValue(b.ToLowerInvariant(), out op) && op is double)
            {
                r["p"] = (double)op;
                if (p.Price > 0) r["r"] = Math.Round(p.Price, 2);
            }
            else r["p"] = Math.Round(p.Price, 2);
            return r;
        }

        /// <summary>The shop's own photo of a product code (by code, then by the product), within the upload size.</summary>
        private byte[] YlOwnImg(string b)
        {
            try
            {
                byte[] img = ProductImages.ReadBarcode(_dataDir, b);
                if (img == null)
                {
                    ProdLite p = FindProdLite(b, "");
                    if (p != null && !p.Gone)
                    {
                        if (p.Id > 0) img = ProductImages.ReadFile(_dataDir, ProductImages.FileNameForId(p.Id.ToString(CultureInfo.InvariantCulture)));
                        string im = p.Image ?? "";
                        if (img == null && im.StartsWith("img/", StringComparison.OrdinalIgnoreCase)) img = ProductImages.ReadFile(_dataDir, im.Substring(4));
                    }
                }
                if (img == null || img.Length < AiqTokMax || img.Length > YlMaxImg || img[0] != 0xFF || img[1] != 0xD8) return null;
                return img;
            }
            catch { return null; }
        }

        private static string YlSha(byte[] b)
        {
            return Sha256Hex(b ?? new byte[0]);
        }
    }
}

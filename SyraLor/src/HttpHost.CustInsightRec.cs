/*
 * Builds product recommendations for one customer from that customer's analysis (CiGetAna), lets
 * staff hide or restore single recommended barcodes, lists liked families and superfamilies across
 * customers, filters the loyalty roster by taste, spending and absence, and loads, saves and
 * serves coupons. Recommendations, hide lists and coupons are all guarded by _ciLock. Hide lists
 * and coupons share one file written by CiSaveCouponsLocked, so a change to either goes through
 * that save. Recommendations are cached per customer, and CiHideOne drops that customer's entry so
 * the next request rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Los anulados del cliente (una copia); [] si no hay
        private List<string> CiHiddenOf(int cid)
        {
            // Returns a copy so the caller can read it after the lock is released while CiHideOne
            // keeps changing the stored list.
            lock (_ciLock) { CiEnsureLoadedLocked(); List<string> l; return _ciHide.TryGetValue(cid, out l) ? new List<string>(l) : new List<string>(); }
        }

        // Lo que se le recomienda: productos de las familias y superfamilias que le gustan,
        // que aún no ha comprado ni anulado.
        private CiRecCache CiGetRec(int cid)
        {
            // Ticks are 100 ns, so the 3,000,000,000-tick limit below keeps a cached result for
            // 300 seconds.
            long now = DateTime.UtcNow.Ticks;
            CiAna a = CiGetAna(cid);
            List<string> hid = CiHiddenOf(cid);
            // The cache key joins the analysis version and the hidden barcodes in stored order,
            // e.g. version 7 with hidden ["a","b"] gives "7|a,b", so hiding or restoring a barcode
            // also makes the key miss.
            string key = a.Ver.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + string.Join(",", hid.ToArray());
            lock (_ciLock) { CiRecCache hit; if (_ciRec.TryGetValue(cid, out hit) && hit.Key == key && now - hit.At < 3000000000L) return hit; }
            CiBuckets bk = CiGetBuckets();
            Dictionary<string, double> soldBc, soldId;
            CiPop(out soldBc, out soldId);
            HashSet<string> takenBc = new HashSet<string>(hid, StringComparer.Ordinal);   // lo anulado
            // tot sums only positive family weights and turns each source weight into a share;
            // when tot is 0 every source still adds its products, but with weight 0.
            double tot = 0; foreach (double v in a.Cat1.Values) { double x = v; if (x > 0) tot += x; }
            // === ADN: lo que le mueve. Las cinco familias y las cinco superfamilias de más peso. ===
            Dictionary<string, double> src = new Dictionary<string, double>(StringComparer.Ordinal);
            // Reads the top 10 "cat\tsub" entries but keeps at most 5 distinct sources; an empty
            // sub falls back to the whole family, so keys "12" and "12\t" both become "c1\t12" and
            // the second is skipped without counting.
            List<KeyValuePair<string, double>> c2 = CiTop(a.Cat2, 10);
            for (int i = 0, n = 0; i < c2.Count && n < 5; i++)
            {
                string[] t = c2[i].Key.Split('\t');
                if (t[0].Length == 0) continue;
                string lk = t.Length > 1 && t[1].Length > 0 ? "c2\t" + t[0] + "\t" + t[1] : "c1\t" + t[0];
                if (src.ContainsKey(lk)) continue;
                // Example: a Cat2 weight of 30 with tot 120 gives the source a weight of 0.25.
                src[lk] = tot > 0 ? c2[i].Value / tot : 0; n++;
            }
            List<KeyValuePair<string, double>> su = CiTop(a.Sup, 10);
            for (int i = 0, n = 0; i < su.Count && n < 5; i++)
            {
                if (su[i].Key.Length == 0) continue;
                // Superfamily sources are prefixed "s\t", so they never collide with the family
                // keys above.
                src["s\t" + su[i].Key] = tot > 0 ? su[i].Value / tot : 0; n++;
            }
            Dictionary<ProdLite, CiRecRow> map = new Dictionary<ProdLite, CiRecRow>();
            DateTime hoy = DateTime.Now.Date;
            foreach (KeyValuePair<string, double> kv in src)
            {
                List<ProdLite> vie = null; string lk = kv.Key;
                // Maps each source to its bucket: "c2\tX\tY" looks up Cat "2\tX\tY", "c1\tX" looks
                // up Cat "1\tX", and "s\tX" looks up Sup "X".
                if (lk.StartsWith("c2\t", StringComparison.Ordinal)) bk.Cat.TryGetValue("2\t" + lk.Substring(3), out vie);
                else if (lk.StartsWith("c1\t", StringComparison.Ordinal)) bk.Cat.TryGetValue("1\t" + lk.Substring(3), out vie);
                else bk.Sup.TryGetValue(lk.Substring(2), out vie);
                if (vie == null) continue;
                for (int i = 0; i < vie.Count; i++)
                {
                    ProdLite p = vie[i]; if (p == null || p.Gone || p.NoDiscount || p.Price <= 0) continue;
                    if (p.StockShop + p.StockWh <= 0) continue;   // no enseñar lo que no hay
                    // Barcodes are trimmed and lowercased, the same form CiHideOne stores, so
                    // hidden entries match; a product without a barcode is never recommended.
                    string b = (p.Barcode ?? "").Trim().ToLowerInvariant();
                    if (b.Length == 0 || a.BoughtBc.Contains(b) || takenBc.Contains(b) || a.BoughtId.Contains(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                    CiRecRow rw;
                    // A product reached from several sources adds up their weights, e.g. family
                    // 0.25 plus superfamily 0.1 gives 0.35; the map is keyed by the ProdLite
                    // instance.
                    if (map.TryGetValue(p, out rw)) rw.W += kv.Value;
                    else { rw = new CiRecRow(); rw.P = p; rw.W = kv.Value;
                        // Sales are looked up by barcode first and by id only when the barcode has
                        // no entry; if neither is found, Sold stays 0.
                        double sv; if (!soldBc.TryGetValue(b, out sv)) soldId.TryGetValue(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), out sv);
                        rw.Sold = sv; map[p] = rw; }
                }
            }
            // One intake snapshot serves every row, so all rows are dated against the same data.
            Dictionary<string, string> intake = CiIntakeSnapshot();
            foreach (CiRecRow rw in map.Values)
            {
                rw.In = CiIntakeDay(rw.P, intake);
                // Any sales make a row "hot"; otherwise an intake day at most 30 days old makes it
                // "new", and the rest are "like".
                if (rw.Sold > 0) { rw.Why = "hot"; continue; }
                rw.Why = CiDayAge(rw.In, hoy) <= 30 ? "new" : "like";
            }
            // Tres trozos, cada uno ordenado a su manera.
            List<CiRecRow> hot = new List<CiRecRow>(), big = new List<CiRecRow>(), like = new List<CiRecRow>();
            foreach (CiRecRow rw in map.Values)
            {
                if (rw.Why == "hot") hot.Add(rw);           // lo vendido
                else if (rw.Why == "new") big.Add(rw);       // lo que entró hace poco
                else like.Add(rw);                           // lo que encaja con su gusto
            }
            // Hot rows sort by sales, then weight; new rows by intake day descending as text;
            // liked rows by weight, then by CreatedAt descending as text.
            hot.Sort(delegate(CiRecRow x, CiRecRow y) { int c1 = y.Sold.CompareTo(x.Sold); return c1 != 0 ? c1 : y.W.CompareTo(x.W); });
            big.Sort(delegate(CiRecRow x, CiRecRow y) { int c1 = string.CompareOrdinal(y.In, x.In); return c1 != 0 ? c1 : y.W.CompareTo(x.W); });
            like.Sort(delegate(CiRecRow x, CiRecRow y) { int c1 = y.W.CompareTo(x.W); return c1 != 0 ? c1 : string.CompareOrdinal(y.P.CreatedAt ?? "", x.P.CreatedAt ?? ""); });
            List<CiRecRow> list = new List<CiRecRow>();
            // At most 20 hot rows go first, then new rows up to 30 in total, then the remaining
            // hot rows, then liked rows. Example: 25 hot, 4 new and 10 liked give 20 hot, 4 new, 5
            // more hot and 1 liked, for 30 rows.
            int ih = 0, ib = 0;
            while (ih < hot.Count && list.Count < 20) { list.Add(hot[ih]); ih++; }   // los vendidos
            while (ib < big.Count && list.Count < 30) list.Add(big[ib++]);
                                                                                       // luego lo nuevo
            while (ih < hot.Count && list.Count < 30) list.Add(hot[ih++]);
            // Si lo nuevo no llena, que lo gane lo vendido; y al final lo que le gusta.
            for (int il = 0; il < like.Count && list.Count < 30; il++) list.Add(like[il]);
            Dictionary<string, string> supM, supO; CiSupMaps(out supM, out supO);
            // "src" reports how many sources were used, up to 10 (5 family and 5 superfamily).
            StringBuilder j = new StringBuilder("{\"ok\":true,\"cid\":"); j.Append(cid).Append(",\"src\":").Append(src.Count).Append(",\"items\":[");
            for (int i = 0; i < list.Count; i++)
            {
                ProdLite p = list[i].P;
                if (i > 0) j.Append(',');
                string supKey = CiSupKey(p, supM, supO);
                // The name falls back to NameEs when Name is empty; stock is shop plus warehouse.
                j.Append("{\"b\":").Append(JsonQuote(p.Barcode ?? "")).Append(",\"id\":").Append(p.Id)
                 .Append(",\"name\":").Append(JsonQuote((p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "")))
                 .Append(",\"price\":").Append(LoyNum(p.Price))
                 .Append(",\"stock\":").Append(LoyNum(p.StockShop + p.StockWh))
                 .Append(",\"why\":").Append(JsonQuote(list[i].Why))
                 .Append(",\"sold\":").Append(LoyNum(list[i].Sold))
                 .Append(",\"in\":").Append(JsonQuote(list[i].In))
                 .Append(",\"cat\":").Append(JsonQuote(CiCatOf(p)))
                 .Append(",\"sub\":").Append(JsonQuote(CiSubOf(p)))
                 .Append(",\"sup\":").Append(JsonQuote(CiSupDisplay(supKey, p, supM)));
                // The image field is written only when the product has one.
                if ((p.Image ?? "").Length > 0) j.Append(",\"image\":").Append(JsonQuote(p.Image));
                j.Append('}');
            }
            j.Append("]}");
            // Se guarda el JSON junto con las filas.
            CiRecCache nw = new CiRecCache { Key = key, At = now, Json = j.ToString(), Rows = list };
            lock (_ciLock) _ciRec[cid] = nw;
            return nw;
        }

        private string CiRecJson(int cid)
        {
            // Refuses a non-positive customer id, a slave hub, and a product index that is not
            // ready, each as ok:false JSON instead of an HTTP error.
            if (cid <= 0) return "{\"ok\":false,\"error\":\"cid\"}";
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            EnsureProductIndex();
            if (!_prodIdxReady) return "{\"ok\":false,\"error\":\"index\"}";
            return CiGetRec(cid).Json;
        }

        // Anular / devolver una recomendación del cliente:
        // {cid, b, undo:0|1}.
        private HttpRes CiHideOne(string raw)
        {
            // The barcode is trimmed and lowercased like the recommendation barcodes, and must be
            // 1 to 64 characters long.
            int cid = LoyInt(raw, "cid", 0);
            string b = (ShopTicketSync.JsonStr(raw, "b") ?? "").Trim().ToLowerInvariant();
            bool undo = LoyBool(raw, "undo");
            if (cid <= 0 || b.Length == 0 || b.Length > 64) return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                List<string> l;
                if (!_ciHide.TryGetValue(cid, out l)) { l = new List<string>(); _ciHide[cid] = l; }
                // Undo removes the barcode; hiding adds it only once, so repeating a request
                // changes nothing.
                if (undo) l.Remove(b);
                else if (!l.Contains(b)) l.Add(b);
                while (l.Count > 500) l.RemoveAt(0);                 // tope por cliente
                // Dropping the cached entry and saving to the coupon file, which also holds hide
                // lists, both happen under the same lock as the list change.
                _ciRec.Remove(cid);                                  // la receta cocinada sobra
                CiSaveCouponsLocked();
            }
            return Json(200, "{\"ok\":true}");
        }

        // Las familias y superfamilias más gustadas del padrón.
        private string CiFacetsJson()
        {
            // Sums weights over every customer with at least one visit. Family keys must be
            // non-empty, and family-sub keys must not start or end with a tab. The first
            // superfamily name found is kept.
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            List<int> cids = CiCustIds();
            Dictionary<string, double> c1 = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, double> c2 = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, double> su = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < cids.Count; i++)
            {
                CiAna a = CiGetAna(cids[i]);
                foreach (KeyValuePair<string, double> kv in a.Cat1) if (kv.Key.Length > 0) CiAdd(c1, kv.Key, kv.Value);
                foreach (KeyValuePair<string, double> kv in a.Cat2)
                    if (!kv.Key.StartsWith("\t", StringComparison.Ordinal) && !kv.Key.EndsWith("\t", StringComparison.Ordinal))
                        CiAdd(c2, kv.Key, kv.Value);       // solo combos cat TAB sub válidos
                foreach (KeyValuePair<string, double> kv in a.Sup)
                { if (kv.Key.Length == 0) continue; CiAdd(su, kv.Key, kv.Value);
                  string nm; if (!names.ContainsKey(kv.Key) && a.SupName.TryGetValue(kv.Key, out nm)) names[kv.Key] = nm; }
            }
            OfferWebCatNames catNames = CiCatNames();
            StringBuilder j = new StringBuilder("{\"ok\":true,\"cats\":[");
            int n = 0;
            // The top 200 families and the top 300 family-sub pairs share the "cats" array, told
            // apart by the tab in "k"; n carries across both loops to place the commas.
            foreach (KeyValuePair<string, double> kv in CiTop(c1, 200))
            {
                if (n++ > 0) j.Append(',');
                j.Append("{\"k\":").Append(JsonQuote(kv.Key)).Append(',');
                CiCatNameJson(j, catNames, kv.Key, "");
                j.Append('}');
            }
            foreach (KeyValuePair<string, double> kv in CiTop(c2, 300))       // cat TAB sub
            {
                string[] pair = kv.Key.Split(new char[] { '\t' });
                if (n++ > 0) j.Append(',');
                j.Append("{\"k\":").Append(JsonQuote(kv.Key)).Append(',');
                CiCatNameJson(j, catNames, pair[0], pair.Length > 1 ? pair[1] : "");
                j.Append('}');
            }
            j.Append("],\"sups\":[");
            n = 0;
            foreach (KeyValuePair<string, double> kv in CiTop(su, 300))
            {
                string nm; names.TryGetValue(kv.Key, out nm);
                if (n++ > 0) j.Append(',');
                // A superfamily with no known name shows its key as the name.
                j.Append("{\"k\":").Append(JsonQuote(kv.Key)).Append(",\"name\":").Append(JsonQuote(nm ?? kv.Key)).Append('}');
            }
            j.Append("]}");
            return j.ToString();
        }

        private List<int> CiCustIds()
        {
            List<int> o = new List<int>();
            // Runs under _loyLock, not _ciLock, and keeps only customers with at least one visit.
            lock (_loyLock) { LoyEnsureLoaded(); foreach (LoyCust c in _loyCust.Values) if (c.Visits > 0) o.Add(c.Id); }
            return o;
        }

        // ¿Le mueve de verdad? Pesa al menos AcLexExtraK de lo suyo,
        // o está entre sus tres primeras.
        private static bool CiOften(Dictionary<string, double> m, string key, double pos)
        {
            double v;
            // A key counts when its weight is above 0.004 and is at least AcLexExtraK of pos, or
            // when fewer than three entries are larger by more than 0.0001. Example: for values 5,
            // 4, 4, 3, key 3 has three larger values and fails.
            if (!m.TryGetValue(key, out v) || v <= 0.004) return false;
            if (pos > 0 && v / pos >= AcLexExtraK) return true;
            int bigger = 0;
            foreach (double x in m.Values) if (x > v + 0.0001) bigger++;
            return bigger < 3;
        }

        private string CiPickJson(string cat, string sup, int away, string spentRaw)
        {
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            cat = (cat ?? "").Trim();
            sup = (sup ?? "").Trim().ToLowerInvariant();
            // Accepts a comma as the decimal mark; a failed parse leaves 0, which turns the
            // spending filter off.
            double minSpent = 0; double.TryParse((spentRaw ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out minSpent);
            string hoy = CiToday();
            List<int> cids = CiCustIds();
            Dictionary<int, CiVisit> vis = CiVisits(0);
            StringBuilder j = new StringBuilder("{\"ok\":true,\"rows\":[");
            // o counts the rows written, which are capped at 2000; skipped customers do not count.
            for (int i = 0, o = 0; i < cids.Count && o < 2000; i++)
            {
                int cid = cids[i];
                CiVisit v; if (!vis.TryGetValue(cid, out v)) v = new CiVisit();
                if (minSpent > 0 && v.Spent + 0.0001 < minSpent) continue;
                // The last visit comes from CiGap and falls back to v.Last. With no date at all,
                // since is -1, so any positive away filter excludes that customer.
                string gLast, gPrev; int gGone; double gap = CiGap(v.Days, out gPrev, out gLast, out gGone);
                string last = gLast; if (last.Length == 0) last = v.Last ?? "";
                int since = last.Length > 0 ? CiDaysBetween(last, hoy) : -1;
                if (away > 0 && since < away) continue;
                if (cat.Length > 0 || sup.Length > 0)
                {
                    CiAna a = CiGetAna(cid);
                    double tot = 0; foreach (double x in a.Cat1.Values) if (x > 0) tot += x;
                    if (cat.Length > 0)
                    {
                        // A tab in cat means a full "cat\tsub" key checked against Cat2, otherwise
                        // a family key checked against Cat1; both use the positive family total as
                        // pos.
                        bool full = cat.IndexOf('\t') >= 0;               // "cat\tsub" segura
                        if (!CiOften(full ? a.Cat2 : a.Cat1, cat, tot)) continue;
                    }
                    if (sup.Length > 0 && !CiOften(a.Sup, sup, tot)) continue;
                }
                if (o++ > 0) j.Append(',');
                j.Append("{\"cid\":").Append(cid).Append(",\"spent\":").Append(LoyNum(v.Spent))
                 .Append(",\"visits\":").Append(v.Visits).Append(",\"last\":").Append(JsonQuote(last))
                 .Append(",\"since\":").Append(since).Append(",\"gap\":").Append(LoyNum(gap))
                 .Append(",\"away\":").Append(CiIsAway(gap, since, gGone) ? "true" : "false").Append('}');
            }
            j.Append("]}");
            return j.ToString();
        }

        // ---------- cupones ----------

        private bool _ciLoadBad;

        private void CiLoadCouponsLocked()
        {
            // Loads once. A read that throws (file locked, I/O error) is tried again on the next
            // call, and CiSaveCouponsLocked leaves the file alone until a read succeeds; coupons
            // made meanwhile stay, after the file's own.
            if (_ciCoupons != null && !_ciLoadBad) return;
            if (_ciCoupons == null) _ciCoupons = new List<CiCoupon>();
            _ciLoadBad = false;
            try
            {
                string f = CiCouponFile();
                if (!File.Exists(f)) return;
                byte[] by = File.ReadAllBytes(f);
                List<string> objs = ShopTicketSync.ObjectsInArray(by, "coupons");
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // seen starts with the codes already in memory, so a file coupon whose code
                // already exists is dropped in favour of the in-memory one, and a repeated code in
                // the file keeps its first copy.
                for (int i = 0; i < _ciCoupons.Count; i++) seen.Add(_ciCoupons[i].Code);
                List<CiCoupon> got = new List<CiCoupon>();
                for (int i = 0; i < objs.Count; i++)
                {
                    CiCoupon c = CiParseCoupon(objs[i]);
                    if (c != null && seen.Add(c.Code)) got.Add(c);
                }
                _ciCoupons.InsertRange(0, got);
                List<string> hs = ShopTicketSync.ObjectsInArray(by, "hide");
                for (int i = 0; i < hs.Count; i++)
                {
                    int cid = LoyInt(hs[i], "cid", 0);
                    if (cid <= 0) continue;
                    // Hide lists are parsed by hand: the text between the first "[" after "b" and
                    // the next "]" is split on commas and stripped of quotes. Entries of more than
                    // 64 characters are dropped, and a loaded list replaces any in-memory list for
                    // that customer.
                    string o = hs[i]; int k = o.IndexOf("\"b\"", StringComparison.Ordinal);
                    int a = k >= 0 ? o.IndexOf('[', k) : -1, z = a >= 0 ? o.IndexOf(']', a) : -1;
                    if (a < 0 || z <= a) continue;
                    List<string> l = new List<string>();
                    foreach (string p in o.Substring(a + 1, z - a - 1).Split(','))
                    { string b = p.Trim().Trim('"'); if (b.Length > 0 && b.Length <= 64) l.Add(b); }
                    _ciHide[cid] = l;
                }
            }
            catch { _ciLoadBad = true; }
        }

        private static CiCoupon CiParseCoupon(string o)
        {
            CiCoupon c = new CiCoupon();
            // Codes are uppercased and must pass PromoCodeLong, or the coupon is discarded. Any
            // scope other than "any" becomes "own". Dups are capped at 50 and items at 60, and
            // items without a barcode are skipped.
            c.Code = (ShopTicketSync.JsonStr(o, "code") ?? "").Trim().ToUpperInvariant();
            if (!PromoCodeLong(c.Code)) return null;
            c.Cid = LoyInt(o, "cid", 0);
            c.Scope = ShopTicketSync.JsonStr(o, "scope") == "any" ? "any" : "own";
            c.From = PromoDiskDay(ShopTicketSync.JsonStr(o, "from"));
            c.Until = PromoDiskDay(ShopTicketSync.JsonStr(o, "until"));
            c.At = ShopTicketSync.JsonStr(o, "at");
            c.Batch = ShopTicketSync.JsonStr(o, "batch");
            c.Used = LoyBool(o, "used");
            c.UsedAt = ShopTicketSync.JsonStr(o, "usedAt");
            c.UsedSale = ShopTicketSync.JsonStr(o, "usedSale");
            c.UsedUid = ShopTicketSync.JsonStr(o, "usedUid");
            int d = o.IndexOf("\"dups\"", StringComparison.Ordinal);
            int a = d >= 0 ? o.IndexOf('[', d) : -1, z = a >= 0 ? o.IndexOf(']', a) : -1;
            if (a >= 0 && z > a)
                foreach (string p in o.Substring(a + 1, z - a - 1).Split(','))
                { string b = p.Trim().Trim('"'); if (b.Length > 0 && b.Length <= ProdCodeMaxLen && c.Dups.Count < 50) c.Dups.Add(b); }
            foreach (string it in ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(o), "items"))
            {
                if (c.Items.Count >= 60) break;
                CiItem x = new CiItem();
                x.B = (ShopTicketSync.JsonStr(it, "b") ?? "").Trim();
                if (x.B.Length == 0) continue;
                x.P = LoyDbl(it, "p", 0); x.R = LoyDbl(it, "r", 0);
                x.N = ShopTicketSync.JsonStr(it, "n") ?? "";
                c.Items.Add(x);
            }
            return c;
        }

        private static void CiCouponJson(StringBuilder sb, CiCoupon c, string today)
        {
            // Used takes precedence over not-yet-valid ("wait"), which takes precedence over
            // expired ("late"); days are compared as text, so today must use the same format as
            // From and Until.
            string state = c.Used ? "used" : (c.From.Length > 0 && String.CompareOrdinal(today, c.From) < 0) ? "wait"
                : (c.Until.Length > 0 && String.CompareOrdinal(today, c.Until) > 0) ? "late" : "ok";
            sb.Append("{\"code\":").Append(JsonQuote(c.Code)).Append(",\"cid\":").Append(c.Cid)
              .Append(",\"scope\":").Append(JsonQuote(c.Scope)).Append(",\"from\":").Append(JsonQuote(c.From))
              .Append(",\"until\":").Append(JsonQuote(c.Until)).Append(",\"at\":").Append(JsonQuote(c.At))
              .Append(",\"batch\":").Append(JsonQuote(c.Batch))
              .Append(",\"used\":").Append(c.Used ? "true" : "false").Append(",\"usedAt\":").Append(JsonQuote(c.UsedAt))
              .Append(",\"usedSale\":").Append(JsonQuote(c.UsedSale)).Append(",\"usedUid\":").Append(JsonQuote(c.UsedUid))
              .Append(",\"dups\":[");
            for (int i = 0; i < c.Dups.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(c.Dups[i])); }
            sb.Append(']').Append(",\"state\":").Append(JsonQuote(state)).Append(",\"items\":[");
            for (int i = 0; i < c.Items.Count; i++)
            {
                CiItem x = c.Items[i]; if (i > 0) sb.Append(',');
                sb.Append("{\"b\":").Append(JsonQuote(x.B)).Append(",\"p\":").Append(LoyNum(x.P))
                  .Append(",\"r\":").Append(LoyNum(x.R)).Append(",\"n\":").Append(JsonQuote(x.N)).Append('}');
            }
            sb.Append("]}");
        }
        private void CiSaveCouponsLocked()
        {
            // Writes nothing until a load has succeeded, so a failed read never overwrites the
            // file with partial data. The list is capped at 20000 by dropping the oldest entries,
            // empty hide lists are left out, and write errors are swallowed.
            if (_ciCoupons == null || _ciLoadBad) return;
            while (_ciCoupons.Count > 20000) _ciCoupons.RemoveAt(0);      // tope duro de disco
            StringBuilder sb = new StringBuilder("{\"coupons\":[");
            string today = CiToday();
            for (int i = 0; i < _ciCoupons.Count; i++)
            {
                if (i > 0) sb.Append(',');
                CiCouponJson(sb, _ciCoupons[i], today);
            }
            sb.Append("],\"hide\":[");
            int nh = 0;
            foreach (KeyValuePair<int, List<string>> kv in _ciHide)
            {
                if (kv.Value.Count == 0) continue;
                if (nh++ > 0) sb.Append(',');
                sb.Append("{\"cid\":").Append(kv.Key).Append(",\"b\":[");
                for (int i = 0; i < kv.Value.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(kv.Value[i])); }
                sb.Append("]}");
            }
            sb.Append("]}");
            try { Directory.CreateDirectory(StoreDir()); WriteAtomic(CiCouponFile(), Encoding.UTF8.GetBytes(sb.ToString())); }
            catch { }
        }

        private CiCoupon CiFindLocked(string code)
        {
            // The search runs from the end and ignores case, so the newest of two matching codes
            // is returned.
            for (int i = _ciCoupons.Count - 1; i >= 0; i--)               // el más nuevo gana si chocan
                if (String.Equals(_ciCoupons[i].Code, code, StringComparison.OrdinalIgnoreCase)) return _ciCoupons[i];
            return null;
        }

        private string CiNewCodeLocked()
        {
            // Tries ten fresh codes against the list; if all collide, an eleventh is returned
            // without checking.
            for (int i = 0; i < 10; i++) { string c = NewPromoCode(); if (CiFindLocked(c) == null) return c; }
            return NewPromoCode();
        }

        private string CiCouponsJson(int cid)
        {
            if (cid <= 0) return "{\"ok\":false,\"error\":\"cid\"}";
            string today = CiToday(); StringBuilder sb = new StringBuilder("{\"ok\":true,\"coupons\":[");
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                int n = 0;
                // Newest first, at most 200 coupons for this customer.
                for (int i = _ciCoupons.Count - 1; i >= 0 && n < 200; i--)
                { CiCoupon c = _ciCoupons[i]; if (c.Cid != cid) continue; if (n++ > 0) sb.Append(','); CiCouponJson(sb, c, today); }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Los cupones del cliente válidos HOY (no usados, dentro de fecha),
        // los más nuevos primero. Acotado a 20.
        private string CiActiveJson(int cid)
        {
            if (cid <= 0) return "{\"ok\":false,\"error\":\"cid\"}";
            string today = CiToday(); StringBuilder sb = new StringBuilder("{\"ok\":true,\"coupons\":[");
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                int n = 0;
                // The 20-coupon cap counts only coupons that pass the filters below.
                for (int i = _ciCoupons.Count - 1; i >= 0 && n < 20; i--)
                {
                    CiCoupon c = _ciCoupons[i];
                    if (c.Cid != cid || c.Used) continue;
                    if (c.From.Length > 0 && String.CompareOrdinal(today, c.From) < 0) continue;
                    if (c.Until.Length > 0 && String.CompareOrdinal(today, c.Until) > 0) continue;
                    if (n++ > 0) sb.Append(',');
                    CiCouponJson(sb, c, today);
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private string CiCodeJson(string code)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            // A malformed or unknown code still answers ok:true, just without a "coupon" field.
            if (!PromoCodeLong(code)) return "{\"ok\":true}";
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                CiCoupon c = CiFindLocked(code);
                if (c == null) return "{\"ok\":true}";
                StringBuilder sb = new StringBuilder("{\"ok\":true,\"coupon\":");
                CiCouponJson(sb, c, CiToday()); sb.Append('}');
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the first array after the quoted key and keeps positive integers, quoted or bare,
        /// once each and in order. Example: [3,"5",3,-1,x] gives [3,5]. A missing key or missing
        /// brackets give an empty list.
        /// </summary>
        private static List<int> CiReadIntArray(string raw, string key)
        {
            List<int> o = new List<int>();
            int k = raw.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            int a = k >= 0 ? raw.IndexOf('[', k) : -1, z = a >= 0 ? raw.IndexOf(']', a) : -1;
            if (a < 0 || z <= a) return o;
            HashSet<int> seen = new HashSet<int>();
            int v;
            foreach (string p in raw.Substring(a + 1, z - a - 1).Split(','))
                if (int.TryParse(p.Trim().Trim('"'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 && seen.Add(v)) o.Add(v);
            return o;
        }
    }
}

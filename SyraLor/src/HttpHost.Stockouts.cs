/*
 * Serves a per-supplier stock report and a stocktake import over HTTP. The report resolves the
 * requested supplier to a canonical bucket from the suppliers store. It then lists either the
 * bucket's low-stock products or, with mode=ok, its other products. It reads a snapshot of the
 * in-memory product index when that is ready, and otherwise scans the products array of the shop
 * file, still preferring cached counts per product. Item JSON is built as compact objects and
 * extended by splicing fields in before the closing brace. The stocktake path runs every apply
 * under one lock, skips rows already recorded by import id, Excel row key or purchase order,
 * applies the rest through the product index and then records what was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Entry point for the stock report: validates the supplier, fixes a form-encoded name,
        /// then picks the mode=ok listing, the index path or the shop-file scan, in that order.
        /// </summary>
        HttpRes HandleStockouts(HttpReq req)
        {
            // A null request reads as an empty path, so it falls through to the 400 reply below.
            string want = QueryVal(req != null ? req.Path : "", "supplier");
            if (want.Length == 0) {
                // Hand-browser / legacy callers may use the shorter `s` alias.
                want = QueryVal(req != null ? req.Path : "", "s");
            }
            // Trimming here means a value of only spaces counts as missing and gets the 400 reply.
            want = (want ?? "").Trim();
            if (want.Length == 0) {
                return Json(400, "{\"ok\":false,\"error\":\"supplier\"}");
            }
            // `+` is the form protocol for a literal space. If the name with `+` does not
            // resolve, retry with `+` read as a space.
            SupBucketTarget targ;
            if (want.IndexOf('+') >= 0) {
                targ = StockoutBucketTarget(want);
                // The space form is tried only when supplier maps exist and the literal name lands
                // on the unknown sentinel; without maps any name resolves to itself, so there is
                // nothing to retry.
                if (targ.HaveMaps && targ.Target == "\x01unknown") {
                    string wNoPlus = want.Replace('+', ' ').Trim();
                    // The rewrite is kept only if the space form resolves, e.g. "Blue+Farm"
                    // becomes "Blue Farm" when only the latter is known; otherwise the name with
                    // '+' stays.
                    if (wNoPlus.Length > 0 && StockoutBucketTarget(wNoPlus).Target != "\x01unknown") {
                        // Same supplier, but the caller form-encoded spaces as `+`.
                        want = wNoPlus;
                    }
                }
            }
            // The mode=ok listing gets the possibly rewritten name and resolves the bucket itself.
            if (string.Equals(QueryVal(req != null ? req.Path : "", "mode"), "ok", StringComparison.OrdinalIgnoreCase)) {
                return SupplierOkList(req, want);
            }
            // Only the exact value "1" turns on the extra maxStock and image fields.
            bool withMax = QueryVal(req != null ? req.Path : "", "max") == "1";
            // Resolved again from the final name, which may be the space form chosen above.
            SupBucketTarget targLegacy = StockoutBucketTarget(want);
            if (_prodIdxReady) {
                // A null result means the index was gone by the time of the snapshot, so control
                // drops to the shop-file scan.
                string fromList = StockoutsFromProdList(targLegacy, withMax);
                if (fromList != null) return Json(200, fromList);
            }
            return StockoutsFromShopFile(targLegacy, withMax);
        }

        /// <summary>
        /// Resolve the requested supplier to its bookkeeping bucket using the supplier
        /// canon maps built from the suppliers store. A name that resolves to no bucket
        /// and is not an "unassigned" token maps to the unknown sentinel.
        /// </summary>
        SupBucketTarget StockoutBucketTarget(string want)
        {
            // A missing or unreadable store leaves the bytes null; the maps are still filled from
            // them and may come out empty.
            byte[] suBytes = null;
            try {
                string suPath = SuppliersStoreFile();
                if (File.Exists(suPath)) suBytes = File.ReadAllBytes(suPath);
            } catch { suBytes = null; }
            var t = new SupBucketTarget();
            t.ByName = new Dictionary<string, string>(StringComparer.Ordinal);
            t.ByCode = new Dictionary<string, string>(StringComparer.Ordinal);
            FillSupplierCanonMaps(suBytes, t.ByName, t.ByCode);
            // Maps count as present when either the name map or the code map has an entry.
            t.HaveMaps = t.ByName.Count > 0 || t.ByCode.Count > 0;
            // Without maps names compare as trimmed lowercase, e.g. " Acme " becomes "acme". An
            // unassigned token becomes "", which is the unassigned bucket.
            t.Target = t.HaveMaps
                ? CanonSupplierBucket(want, t.ByName, t.ByCode)
                : (IsUnassignedSupplierToken(want) ? "" : (want ?? "").Trim().ToLowerInvariant());
            // The sentinel keeps an unresolved name out of the empty unassigned bucket, so it
            // cannot pick up products that have no supplier.
            if (t.Target.Length == 0 && !IsUnassignedSupplierToken(want)) {
                t.Target = "\x01unknown";
            }
            return t;
        }

        /// <summary>
        /// Return the products of a supplier bucket that are not out of stock (mode=ok).
        /// Paginated: <c>offset</c> (default <c>0</c>) and <c>limit</c> (default <c>80</c>,
        /// max <c>400</c>). Sorted ascending on <see cref="BarcodeTailSortKey"/>, then on
        /// the barcode. Returns <c>{ok:true, ready:true, mode:"ok", total:N, offset:O, items:[...]}</c>
        /// where <c>total</c> is the matched-row count.
        /// </summary>
        HttpRes SupplierOkList(HttpReq req, string want)
        {
            string qq = req != null ? req.Path : "";
            int offset = 0;
            // int.TryParse writes 0 on failure, so the guards below set the defaults: "abc" or 0
            // becomes ProdCodeMaxLen, 1000 becomes 400, -5 becomes offset 0.
            int limit = ProdCodeMaxLen;
            int.TryParse(QueryVal(qq, "offset"), out offset);
            int.TryParse(QueryVal(qq, "limit"), out limit);
            if (offset < 0) offset = 0;
            if (limit <= 0) limit = ProdCodeMaxLen;
            if (limit > 400) limit = 400;
            // Build errors are swallowed; readiness is checked right after instead.
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady || _prodList == null) {
                return Json(200, "{\"ok\":false,\"ready\":false,\"mode\":\"ok\",\"total\":0,\"items\":[]}");
            }
            byte[] suBytes2 = null;
            try {
                string suPath = SuppliersStoreFile();
                if (File.Exists(suPath)) suBytes2 = File.ReadAllBytes(suPath);
            } catch { suBytes2 = null; }
            var byName2 = new Dictionary<string, string>(StringComparer.Ordinal);
            var byCode2 = new Dictionary<string, string>(StringComparer.Ordinal);
            FillSupplierCanonMaps(suBytes2, byName2, byCode2);
            bool haveMaps = byName2.Count > 0 || byCode2.Count > 0;
            // Same resolution rule as StockoutBucketTarget, applied to the request name with
            // locally built maps.
            string target = haveMaps
                ? CanonSupplierBucket(want, byName2, byCode2)
                : (IsUnassignedSupplierToken(want) ? "" : want.Trim().ToLowerInvariant());
            if (target.Length == 0 && !IsUnassignedSupplierToken(want)) {
                target = "\x01unknown";
            }
            // Snapshot so the scan is not affected by live _prodList mutations.
            ProdLite[] snap;
            // The flag is checked again under the lock because the index can change between the
            // first check and taking the lock.
            lock (_prodIdxLock) {
                if (!_prodIdxReady || _prodList == null) {
                    return Json(200, "{\"ok\":false,\"ready\":false,\"mode\":\"ok\",\"total\":0,\"items\":[]}");
                }
                // ToArray copies only the references, so the ProdLite objects themselves stay
                // shared.
                snap = _prodList.ToArray();
            }
            var match = new List<KeyValuePair<string, ProdLite>>();
            for (int mi = 0; mi < snap.Length; mi++) {
                ProdLite p = snap[mi];
                if (p == null) continue;
                // Each product's supplier goes through the same maps and rules as the request, so
                // both land in comparable buckets. A product with no supplier matches a request
                // for the unassigned bucket "".
                string pBucket = haveMaps
                    ? CanonSupplierBucket(p.Supplier, byName2, byCode2)
                    : (IsUnassignedSupplierToken(p.Supplier) ? "" : (p.Supplier ?? "").Trim().ToLowerInvariant());
                if (!string.Equals(pBucket, target, StringComparison.Ordinal)) continue;
                // Uses the one-argument rule, so a low product whose warehouse stock covers the
                // need counts as ok and is listed.
                if (ProdLiteIsStockout(p)) continue;  // mode=ok = every product EXCEPT low-stock items
                string sort = BarcodeTailSortKey(p.Barcode);
                match.Add(new KeyValuePair<string, ProdLite>(sort, p));
            }
            // Ties on the tail key are broken by the full barcode, so equal tails still come out
            // in a fixed order.
            match.Sort((a, b) => {
                int c = string.CompareOrdinal(a.Key, b.Key);
                if (c != 0) return c;
                return string.CompareOrdinal(a.Value.Barcode ?? "", b.Value.Barcode ?? "");
            });
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"ready\":true,\"mode\":\"ok\"");
            // total counts every match before paging, so a client can work out how many pages
            // there are.
            sb.Append(",\"total\":").Append(match.Count);
            sb.Append(",\"offset\":").Append(offset);
            sb.Append(",\"items\":[");
            // Hold the index lock while the items are serialized.
            int slice = Math.Min(match.Count, offset + limit);
            // Serialization reads fields of the shared ProdLite objects, so it runs under the
            // index lock.
            lock (_prodIdxLock) {
                for (int k = offset; k < slice; k++) {
                    if (k > offset) sb.Append(',');
                    sb.Append(ProdLiteObjectJson(match[k].Value));
                }
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Sort key that ranks barcodes by their last two digits first, then by the
        /// preceding pair, and so on. Only digits count; an odd digit run is padded with
        /// a leading zero. A barcode without digits sorts last.
        /// </summary>
        static string BarcodeTailSortKey(string bc)
        {
            // Only ASCII digits are kept, e.g. "A-12345" keeps "12345".
            var digs = new System.Text.StringBuilder();
            for (int i = 0; bc != null && i < bc.Length; i++) {
                if (bc[i] >= '0' && bc[i] <= '9') digs.Append(bc[i]);
            }
            // U+FFFF compares ordinally above every digit, so barcodes with no digits sort last.
            if (digs.Length == 0) return "\uFFFF";
            // Pad an odd tail with a zero on the LEFT so the last-two-digit ranking is preserved.
            if (digs.Length % 2 == 1) digs.Insert(0, '0');
            // Now take the digit pairs from the end: that gives the trailing-digit-pair sort key.
            var s = digs.ToString();
            var key = new System.Text.StringBuilder(s.Length);
            // Example: "12345" becomes "012345", and the pairs "45", "23", "01" give "452301".
            // "9912" gives "1299", so it sorts before "...45".
            for (int i = s.Length; i > 0; i -= 2) {
                key.Append(s, i - 2, 2);
            }
            return key.ToString();
        }

        /// <summary>Pick matching products from the in-memory catalog (tiny slim index).</summary>
        string StockoutsFromProdList(SupBucketTarget match, bool withMax)
        {
            // Returns null when the index is not ready; the caller then scans the shop file.
            ProdLite[] snap;
            lock (_prodIdxLock) {
                if (!_prodIdxReady || _prodList == null) return null;
                snap = _prodList.ToArray();
            }
            var hits = new List<ProdLite>();
            for (int i = 0; i < snap.Length; i++) {
                ProdLite p = snap[i];
                if (p == null) continue;
                // A product is listed when it is low by the one-argument rule (warehouse cover
                // applied) or when CodeStockAnyCodeOut reports it.
                if (!ProdLiteIsStockout(p) && !CodeStockAnyCodeOut(p)) continue;
                if (!match.Matches(p.Supplier)) continue;
                hits.Add(p);
            }
            var sb = new StringBuilder();
            // Every hit is serialized, so total equals the number of items.
            sb.Append("{\"ok\":true,\"total\":").Append(hits.Count).Append(",\"items\":[");
            int o = 0;
            // The pieces read fields of the shared ProdLite objects, so they are built under the
            // index lock.
            lock (_prodIdxLock) {
                for (int i = 0; i < hits.Count; i++) {
                    ProdLite p = hits[i];
                    if (o > 0) sb.Append(',');
                    string piece = CompactStockLite(p);
                    // Each splice goes in before the last '}', so the fields appear in call order:
                    // maxStock, packQty, image, codes. packQty is always added, as 0 when unset.
                    if (withMax && p.HasMaxStock) piece = WithMaxStockField(piece, NumInv(p.MaxStock));
                    piece = WithPackQtyField(piece, p.PackQty);
                    // The EndsWith check makes sure the character cut off is the closing brace.
                    if (withMax && !string.IsNullOrEmpty(p.Image) && piece.EndsWith("}", StringComparison.Ordinal)) {
                        piece = piece.Substring(0, piece.Length - 1) + ",\"image\":" + JsonQuote(p.Image) + "}";
                    }
                    piece = WithStockoutCodes(piece, p.Codes);
                    piece = CodeStockStockoutItem(piece, p);
                    sb.Append(piece);
                    o++;
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Scan the shop file when the slim index is not ready yet.</summary>
        HttpRes StockoutsFromShopFile(SupBucketTarget match, bool withMax)
        {
            // A missing shop file is not an error: the reply is an empty ok list, and unlike the
            // index path it carries no total.
            string p = ShopFile();
            if (!File.Exists(p)) return Json(200, "{\"ok\":true,\"items\":[]}");
            byte[] raw;
            try {
                raw = File.ReadAllBytes(p);
            } catch {
                return Json(500, "{\"ok\":false,\"error\":\"read\"}");
            }
            // Each entry is one product object as raw JSON text.
            List<string> prods = ShopTicketSync.ObjectsInArray(raw, "products");
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"items\":[");
            int o = 0;
            for (int i = 0; i < prods.Count; i++) {
                string obj = prods[i];
                if (string.IsNullOrEmpty(obj)) continue;
                bool include;
                string itemJson;
                // A cached entry decides inclusion from its cached counts. maxStock and packQty
                // then still prefer memory, and codes come from the object.
                if (TryStockoutFromMemory(obj, match, out include, out itemJson)) {
                    if (!include) continue;
                    if (withMax) itemJson = WithMaxStockField(itemJson, StockoutMaxRaw(obj));
                    itemJson = WithPackQtyField(itemJson, StockoutPackOf(obj));
                    itemJson = WithStockoutCodes(itemJson, StockoutCodesOf(obj));
                    if (o > 0) sb.Append(',');
                    sb.Append(itemJson);
                    o++;
                    continue;
                }
                // Products not in the index are judged only by their own JSON fields and the raw
                // supplier text.
                if (!IsStockout(obj)) continue;
                string rawSup = PrinterBridge.JsonStr(obj, "supplier");
                if (!match.Matches(rawSup)) continue;
                if (o > 0) sb.Append(',');
                // maxStock is the object's raw text; when that is empty WithMaxStockField leaves
                // the item unchanged.
                string oj = withMax ? WithMaxStockField(CompactStockItem(obj), JsonNumber(obj, "maxStock")) : CompactStockItem(obj);
                oj = WithPackQtyField(oj, ParsePackQty(JsonNumber(obj, "packQty")));
                oj = WithStockoutCodes(oj, StockoutCodesOf(obj));
                sb.Append(oj);
                o++;
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
        /// <summary>
        /// Returns true when a cached product decided the row; include says whether it is listed
        /// and itemJson holds it. Returns false when no cache entry is usable, and the caller then
        /// judges the object alone.
        /// </summary>
        bool TryStockoutFromMemory(string obj, SupBucketTarget match, out bool include, out string itemJson)
        {
            include = false;
            itemJson = null;
            string bc = PrinterBridge.JsonStr(obj, "barcode");
            string idt = JsonNumber(obj, "id");
            // With no barcode and an id that is missing or "0" there is no key to look up.
            if (bc.Length == 0 && (idt.Length == 0 || idt == "0")) return false;
            bool catalog;
            string rawSup, title, zh, barcode, uid;
            double price, cost, shop, wh, minSt;
            int id;
            // The fields are copied out under the lock, so the decisions below work on one
            // consistent set without holding it.
            lock (_prodIdxLock) {
                // With both lookup maps null the index has never been built.
                if (_prodByBc == null && _prodById == null) return false;
                ProdLite cached = FindProdLiteLocked(bc, idt);
                if (cached == null) return false;
                catalog = ProdLiteIsCatalog(cached);
                rawSup = cached.Supplier ?? "";
                title = cached.NameEs;
                if (string.IsNullOrEmpty(title)) title = cached.Name;
                if (string.IsNullOrEmpty(title)) title = cached.NameZh;
                if (title == null) title = "";
                zh = cached.NameZh ?? "";
                barcode = cached.Barcode ?? "";
                uid = cached.Uid ?? "";
                price = cached.Price; cost = cached.Cost;
                shop = cached.StockShop; wh = cached.StockWh; minSt = cached.MinStock;
                id = cached.Id;
            }
            // For a catalog entry every value comes from the cache. The three-argument rule is
            // used, which does not run the warehouse-cover check.
            if (catalog) {
                if (!ProdLiteIsStockout(shop, wh, minSt)) return true;
                if (!match.Matches(rawSup)) return true;
                include = true;
                itemJson = CompactStockLite(title, zh, barcode, price, cost, shop, minSt, wh, id, uid);
                return true;
            }
            // For a non-catalog entry the cached supplier wins when it is non-empty; otherwise the
            // object's supplier is used.
            string objSup = PrinterBridge.JsonStr(obj, "supplier");
            if (rawSup.Length > 0) objSup = rawSup;
            if (!match.Matches(objSup)) return true;
            // A positive cached minStock wins, e.g. cache 0 and object "6" gives 6. Here the
            // supplier is checked before the stock.
            double min = ParseNum(JsonNumber(obj, "minStock"));
            if (minSt > 0) min = minSt;
            if (!ProdLiteIsStockout(shop, wh, min)) return true;
            include = true;
            // Names, price, cost, id and uid come from the object; the counts come from the cache.
            itemJson = CompactStockItemCounts(obj, shop, wh, min);
            return true;
        }
        /// <summary>
        /// Raw <c>maxStock</c> text: prefer the in-memory copy, else from <paramref name="obj"/>.
        /// </summary>
        string StockoutMaxRaw(string obj)
        {
            // Only a cache entry with HasMaxStock wins; otherwise the object's raw text is
            // returned, which may be empty.
            string bc = PrinterBridge.JsonStr(obj, "barcode");
            string idt = JsonNumber(obj, "id");
            lock (_prodIdxLock) {
                ProdLite c = (_prodByBc != null || _prodById != null) ? FindProdLiteLocked(bc, idt) : null;
                if (c != null && c.HasMaxStock)
                    return NumInv(c.MaxStock);
            }
            return JsonNumber(obj, "maxStock");
        }
        static string WithMaxStockField(string item, string maxRaw)
        {
            // An empty item or value leaves the item unchanged. Example: {"a":1} with "7" becomes
            // {"a":1,"maxStock":7}. The value is inserted verbatim, so it must already be JSON
            // number text.
            if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(maxRaw)) return item;
            int cut = item.LastIndexOf('}');
            if (cut < 0) return item;
            return item.Substring(0, cut) + ",\"maxStock\":" + maxRaw + item.Substring(cut);
        }
        static bool ProdLiteIsCatalog(ProdLite p)
        {
            // An entry counts as catalog when any name, the uid or the category is non-empty; one
            // with only a barcode, id and counts does not.
            if (p == null) return false;
            if (!string.IsNullOrEmpty(p.Name)) return true;
            if (!string.IsNullOrEmpty(p.NameEs)) return true;
            if (!string.IsNullOrEmpty(p.NameZh)) return true;
            if (!string.IsNullOrEmpty(p.Uid)) return true;
            if (!string.IsNullOrEmpty(p.Category)) return true;
            return false;
        }
        static bool ProdLiteIsStockout(ProdLite p)
        {
            // Example with the warehouse switch on: shop 2, wh 10, min 5, no max is low (2 < 5).
            // The need is 3 and 10 >= 3, so it is not reported. With max 20 the need is 18 and 10
            // < 18, so it stays a stockout.
            bool low = ProdLiteIsStockout(p.StockShop, p.StockWh, p.MinStock);
            if (low && p.StockWh > 0 && WhSwitchOn()) {
                double hasMax = p.HasMaxStock ? p.MaxStock : 0;
                if (WhCoversNeed(p.StockShop, p.StockWh, p.MinStock, hasMax))
                    return false; // backroom covers the need -- not an out-of-stock
            }
            return low;
        }
        /// <summary>
        /// True when the warehouse would cover this product's need.
        /// need = maxStock - stockShop (when set) or minStock - stockShop (fallback) or -stockShop.
        /// wh >= need  -->  covered.
        /// </summary>
        internal static bool WhCoversNeed(double shop, double wh, double min, double max)
        {
            // The need is measured to maxStock when that is set, else to minStock, else to zero,
            // e.g. shop 4, max 12 gives a need of 8.
            double need = max > 0 ? max - shop : (min > 0 ? min - shop : -shop);
            // The negated test is also true for a NaN need.
            if (!(need > 0)) return true;   // shelf already at/above the target
            // The small tolerance lets rounding noise such as 2.9999999 against a need of 3 still
            // count as covered.
            return wh >= need - 1e-7;     // backroom fully fills the shelf -- nothing to re-purchase
        }
        static bool ProdLiteIsStockout(double shop, double wh, double min)
        {
            // Example: shop 0, wh 4, min 0 is not low with the switch off (4 > 0) but is low with
            // it on (0 <= 0).
            double stock = WhSwitchOn() ? shop : shop + wh;
            if (min > 0) return stock < min;
            return stock <= 0;
        }
        static string CompactStockLite(ProdLite p)
        {
            // The title falls back from NameEs to Name to NameZh to "".
            string title = p.NameEs;
            if (string.IsNullOrEmpty(title)) title = p.Name;
            if (string.IsNullOrEmpty(title)) title = p.NameZh;
            if (title == null) title = "";
            return CompactStockLite(title, p.NameZh ?? "", p.Barcode ?? "", p.Price, p.Cost, p.StockShop, p.MinStock, p.StockWh, p.Id, p.Uid ?? "");
        }
        static string CompactStockLite(string name, string nameZh, string barcode, double price, double cost, double shop, double min, double wh, int id, string uid)
        {
            // Every item carries its own "ok":true, and both stock and stockShop hold the shelf
            // count.
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"name\":").Append(PrinterBridge.JsonQuote(name ?? ""));
            sb.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(nameZh ?? ""));
            sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(barcode ?? ""));
            sb.Append(",\"price\":").Append(NumInv(price));
            sb.Append(",\"cost\":").Append(NumInv(cost));
            sb.Append(",\"stock\":").Append(NumInv(shop));
            sb.Append(",\"stockShop\":").Append(NumInv(shop));
            sb.Append(",\"minStock\":").Append(NumInv(min));
            sb.Append(",\"stockWarehouse\":").Append(NumInv(wh));
            sb.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(uid ?? ""));
            sb.Append('}');
            return sb.ToString();
        }
        static string CompactStockItemCounts(string obj, double shop, double wh, double min)
        {
            // Names are taken from the object, with name_es, then name, then name_zh; the counts
            // come from the arguments.
            string name = PrinterBridge.JsonStr(obj, "name_es");
            if (name.Length == 0) name = PrinterBridge.JsonStr(obj, "name");
            if (name.Length == 0) name = PrinterBridge.JsonStr(obj, "name_zh");
            string nameZh = PrinterBridge.JsonStr(obj, "nameZh");
            if (nameZh.Length == 0) nameZh = PrinterBridge.JsonStr(obj, "name_zh");
            string priceS = JsonNumber(obj, "price");
            string cost = JsonNumber(obj, "cost");
            string idS = JsonNumber(obj, "id");
            string shopS = NumInv(shop);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"name\":").Append(PrinterBridge.JsonQuote(name));
            sb.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(nameZh));
            sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(obj, "barcode")));
            // Raw numeric text is copied verbatim, and an empty value is written as 0 so the JSON
            // stays valid.
            sb.Append(",\"price\":").Append(priceS.Length == 0 ? "0" : priceS);
            sb.Append(",\"cost\":").Append(cost.Length == 0 ? "0" : cost);
            sb.Append(",\"stock\":").Append(shopS);
            sb.Append(",\"stockShop\":").Append(shopS);
            sb.Append(",\"minStock\":").Append(NumInv(min));
            sb.Append(",\"stockWarehouse\":").Append(NumInv(wh));
            sb.Append(",\"id\":").Append(idS.Length == 0 ? "0" : idS);
            sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(obj, "uid")));
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>
        /// Matches on case-insensitive equality, or when wantLow occurs in the lowercased raw name;
        /// wantLow is expected to be want already lowercased.
        /// </summary>
        static bool SupplierMatches(string raw, string want, string wantLow)
        {
            if (string.Equals(raw, want, StringComparison.OrdinalIgnoreCase)) return true;
            string rLow = raw.ToLowerInvariant();
            if (rLow == wantLow) return true;
            // A substring match needs at least two characters, e.g. "ac" matches "Acme Foods", but
            // "a" only matches by equality.
            if (rLow.IndexOf(wantLow, StringComparison.Ordinal) >= 0 && wantLow.Length >= 2) return true;
            return false;
        }
        static bool IsStockout(string obj)
        {
            // When stockShop is absent the plain stock field is used; text that fails to parse
            // counts as 0.
            double shop = ParseNum(JsonNumber(obj, "stockShop"));
            if (JsonNumber(obj, "stockShop").Length == 0) shop = ParseNum(JsonNumber(obj, "stock"));
            double wh = ParseNum(JsonNumber(obj, "stockWarehouse"));
            double min = ParseNum(JsonNumber(obj, "minStock"));
            // Same low rule as the three-argument ProdLiteIsStockout, with no warehouse-cover
            // check.
            double stock = WhSwitchOn() ? shop : shop + wh;
            if (min > 0) return stock < min;
            return stock <= 0;
        }
        /// <summary>Case pack quantity: integer &gt;= 1, else 0.</summary>
        static int ParsePackQty(string s)
        {
            double d = ParseNum(s);
            // Example: "12.7" gives 12, while "0.5", NaN or anything above 1000000 gives 0.
            if (!(d >= 1) || d > 1000000) return 0;
            return (int)Math.Floor(d);
        }
        /// <summary>Splice <c>,"packQty":N</c> before trailing <c>}</c> of a JSON object.</summary>
        static string WithPackQtyField(string item, int pack)
        {
            // The field is always added; a negative count is written as 0.
            if (string.IsNullOrEmpty(item)) return item;
            int cut = item.LastIndexOf('}');
            if (cut < 0) return item;
            return item.Substring(0, cut) + ",\"packQty\":" + (pack > 0 ? pack : 0).ToString(CultureInfo.InvariantCulture) + item.Substring(cut);
        }
        /// <summary>packQty (case size): prefer memory copy, then the object.</summary>
        int StockoutPackOf(string obj)
        {
            // A cache entry returns its PackQty, even 0, without consulting the object.
            string bc = PrinterBridge.JsonStr(obj, "barcode");
            string idt = JsonNumber(obj, "id");
            lock (_prodIdxLock) {
                ProdLite c = (_prodByBc != null || _prodById != null) ? FindProdLiteLocked(bc, idt) : null;
                if (c != null) return c.PackQty;
            }
            return ParsePackQty(JsonNumber(obj, "packQty"));
        }
        static double ParseNum(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double d;
            // A value that fails to parse gives 0, the same as a real zero.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }
        static string CompactStockItem(string obj)
        {
            // All values are the object's raw text. stock and stockShop fill in for each other,
            // e.g. only "stock":4 gives 4 for both.
            string name = PrinterBridge.JsonStr(obj, "name_es");
            if (name.Length == 0) name = PrinterBridge.JsonStr(obj, "name");
            if (name.Length == 0) name = PrinterBridge.JsonStr(obj, "name_zh");
            string nameZh = PrinterBridge.JsonStr(obj, "nameZh");
            if (nameZh.Length == 0) nameZh = PrinterBridge.JsonStr(obj, "name_zh");
            string price = JsonNumber(obj, "price");
            string cost = JsonNumber(obj, "cost");
            string shop = JsonNumber(obj, "stockShop");
            string st = JsonNumber(obj, "stock");
            if (shop.Length == 0) shop = st;
            if (st.Length == 0) st = shop;
            string min = JsonNumber(obj, "minStock");
            string wh = JsonNumber(obj, "stockWarehouse");
            string idS = JsonNumber(obj, "id");
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"name\":").Append(PrinterBridge.JsonQuote(name));
            sb.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(nameZh));
            sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(obj, "barcode")));
            sb.Append(",\"price\":").Append(price.Length == 0 ? "0" : price);
            sb.Append(",\"cost\":").Append(cost.Length == 0 ? "0" : cost);
            sb.Append(",\"stock\":").Append(st.Length == 0 ? "0" : st);
            sb.Append(",\"stockShop\":").Append(shop.Length == 0 ? "0" : shop);
            sb.Append(",\"minStock\":").Append(min.Length == 0 ? "0" : min);
            sb.Append(",\"stockWarehouse\":").Append(wh.Length == 0 ? "0" : wh);
            sb.Append(",\"id\":").Append(idS.Length == 0 ? "0" : idS);
            sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(obj, "uid")));
            sb.Append('}');
            return sb.ToString();
        }

        HttpRes HandleStocktake(HttpReq req)
        {
            // An empty body and a body with no items both get the same 400 "empty" reply.
            byte[] payload = req != null ? req.Body : null;
            if (payload == null || payload.Length == 0)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            List<string> items = ShopTicketSync.ObjectsInArray(payload, "items");
            if (items.Count == 0)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string rawBody = Encoding.UTF8.GetString(payload);
            // Without an import id the apply still runs under the lock, but nothing is recorded
            // for repeats.
            string importId = StkImportIdOf(rawBody);
            if (importId.Length == 0) {
                lock (_stkImportLock) return HandleStocktakeApply(rawBody, items, req);
            }
            // The lookup, the apply and the record happen under one lock, so two requests with the
            // same id cannot both apply.
            lock (_stkImportLock) {
                string dup = StkImportDoneLocked(importId);
                if (dup != null) return Json(200, StkImportDupReply(dup));
                HttpRes res = HandleStocktakeApply(rawBody, items, req);
                // Only a 200 reply containing "ok":true is recorded, so a failed import can be
                // retried with the same id. A repeat gets a reply built from the stored text.
                if (res != null && res.Code == 200 && res.Body != null) {
                    string body = Encoding.UTF8.GetString(res.Body);
                    if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                        StkImportRememberLocked(importId, body);
                }
                return res;
            }
        }

        /// <summary>
        /// Overload with no request; who and when are then derived from the body alone.
        /// </summary>
        HttpRes HandleStocktakeApply(string rawBody, List<string> items)
        {
            return HandleStocktakeApply(rawBody, items, null);
        }

        HttpRes HandleStocktakeApply(string rawBody, List<string> items, HttpReq req)
        {
            // Per-item Excel-import dedup: already done; duplicate in this import.
            var skipDone = new List<string>();
            var applyItems = new List<string>();
            var applyKeys = new List<string>();
            var applyPos = new List<string>();
            var applyJobs = new List<string>();
            Dictionary<string, StkPoRec> poCur = new Dictionary<string, StkPoRec>(StringComparer.Ordinal);
            int poStaleN = 0;
            // The body-level job is read once and passed to each row's job lookup.
            string reqJob = StkPoJobOfBody(rawBody);
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int di = 0; di < items.Count; di++) {
                string item = items[di];
                string exPo = StkExcelPoOf(item, "");
                string exKey = StkExcelKeyRow(exPo, item);
                // A row without a purchase order gets no job.
                string iJob = exPo.Length > 0 ? StkPoJobOfRow(item, reqJob) : "";
                StkPoRec poSup;
                // Rows whose purchase order is refused are skipped. The order's record is kept for
                // the reply tail (the last row wins per order), and every such row adds to the
                // stale count.
                if (exPo.Length > 0 && !StkPoAllowLocked(exPo, iJob, out poSup)) {
                    skipDone.Add(PrinterBridge.JsonStr(item, "barcode"));
                    poCur[exPo] = poSup;
                    poStaleN++;
                    continue;
                }
                // A keyed row is skipped when its key was recorded before or already appeared
                // earlier in this body; rows without a key are never deduplicated this way.
                if (exKey.Length > 0 && (StkExcelDoneLocked(exKey) || seenKeys.Contains(exKey))) {
                    skipDone.Add(PrinterBridge.JsonStr(item, "barcode"));
                    continue;
                }
                // The key is added only when the row is queued, so its first occurrence is the one
                // applied.
                if (exKey.Length > 0) seenKeys.Add(exKey);
                // These four lists run in parallel: index i in each describes the same queued row.
                applyItems.Add(item);
                applyKeys.Add(exKey);
                applyPos.Add(exPo);
                applyJobs.Add(iJob);
            }
            // The tail listing skipped barcodes and purchase-order results is appended to every
            // reply below.
            string skipTail = StkExcelDoneTail(skipDone) + StkPoCheckedTail(poCur, poStaleN);
            // With nothing to apply and some rows skipped, a zero-count ok reply is built here
            // without calling the inner apply.
            if (applyItems.Count == 0 && skipDone.Count > 0) {
                return Json(200, "{\"ok\":true,\"count\":0,\"qtyAdd\":0,\"missingCount\":0,\"missing\":[],\"rows\":[]" + skipTail + "}");
            }
            HttpRes res = HandleStocktakeApplyInner(rawBody, applyItems);
            // After a clean apply, remember the excelKeys that were matched
            // so a re-import of the same sheet skips them.
            try {
                // The whole recording step is guarded; any failure is swallowed, so the apply
                // reply goes out unchanged.
                string applyJson = (res != null && res.Body != null) ? Encoding.UTF8.GetString(res.Body) : "";
                if (res != null && res.Code == 200 && applyJson.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) {
                    var missSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string[] missKeys = new string[] { "missing", "ambiguous" };
                    for (int mk = 0; mk < missKeys.Length; mk++) {
                        string mn = missKeys[mk];
                        // Example: for "missing" the pattern is 11 characters long, so the '['
                        // sits at mPos + 10 = mPos + mn.Length + 3. The substring runs from there
                        // to the first ']' inclusive.
                        int mPos = applyJson.IndexOf("\"" + mn + "\":[", StringComparison.Ordinal);
                        if (mPos < 0) continue;
                        int mEnd = applyJson.IndexOf(']', mPos);
                        if (mEnd < 0) continue;
                        List<string> objs = HeldStkArrayItems(applyJson.Substring(mPos + mn.Length + 3, mEnd - (mPos + mn.Length + 3) + 1));
                        for (int oi = 0; oi < objs.Count; oi++)
                            missSet.Add(HeldStkUnquote(objs[oi].Trim()).Trim());
                    }
                    string who = "";
                    string when = "";
                    StkPoWho(req, rawBody, out who, out when);
                    // Rows whose trimmed barcode is reported missing or ambiguous are not
                    // recorded, so a re-import tries them again; this comparison ignores case.
                    for (int i2 = 0; i2 < applyItems.Count; i2++) {
                        // Keyless rows are not recorded, and so neither is their purchase order.
                        if (applyKeys[i2].Length == 0) continue;
                        string bcRaw = PrinterBridge.JsonStr(applyItems[i2], "barcode").Trim();
                        if (missSet.Contains(bcRaw)) continue;
                        StkExcelRememberLocked(applyKeys[i2]);
                        StkPoRememberLocked(applyPos[i2], applyJobs[i2], who, when);
                    }
                }
            } catch {}
            // The skip tail is added even when the apply failed.
            return StkExcelAppendTail(res, skipTail);
        }

        HttpRes HandleStocktakeApplyInner(string rawBody, List<string> items)
        {
            // Note the intake items before the shop-file check, so they are
            // recorded even when there is no shop file yet.
            try { CiNoteIntakeItems(items); } catch { }
            // True only when the body actually carries a supplier field.
            bool supWasSent = JsonHasField(rawBody, "supplier");
            // sup stays "" when the field is absent or holds an unassigned token. supWasSent is
            // passed along separately, so the index step can tell a missing field from a cleared
            // one.
            string sup = "";
            if (supWasSent) {
                sup = PrinterBridge.JsonStr(rawBody, "supplier");
                if (IsUnassignedSupplierToken(sup)) sup = "";
            }
            string shopPath = ShopFile();
            // This check comes after the intake note, so a missing shop file still gets the items
            // noted before the 404 reply.
            if (!File.Exists(shopPath)) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            // Load the live shop cache first so the product index is built from it.
            try { EnsureLiveTicketsLoaded(); } catch { }
            // The index is built only when it is not ready, and its readiness is checked again
            // right after.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) {
                // Index could not be built; do not apply anything.
                return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            }
            // A null result means the index step produced no reply; that is answered with 200 and
            // ok:false, error "none".
            HttpRes fast = TryStocktakeFromIndex(items, supWasSent, sup, shopPath);
            if (fast != null) return fast;
            return Json(200, "{\"ok\":false,\"error\":\"none\"}");
        }
    }
}

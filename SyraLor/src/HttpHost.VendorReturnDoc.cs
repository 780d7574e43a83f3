/*
 * Serves the vendor-return endpoint and the store files around it for the partial HttpHost. A
 * return request is checked for a repeated client uid. Then, under the shop write lock, each row
 * lowers shop or warehouse stock in both the shop.json product object and the live product index.
 * The changed products, stock rows and a numbered return document are written, adopted into live
 * state and broadcast to listeners, and also to peers unless this host is a slave. The file also
 * caches a member promo price list, merges peer return documents and recovers shop.json once at
 * boot.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds a JSON array of member promo prices, one object per barcode, and caches it. The
        /// cache key is today's local date plus the promo file's write ticks and length (or
        /// "none"/"err"), so the list is rebuilt when the file changes or the day rolls over and
        /// expired sheets drop out. Returns false only when the sheets cannot be read; then rev
        /// stays "" and body "[]".
        /// </summary>
        private bool PromoMemberSnapshot(out string rev, out string body)
        {
            rev = "";
            body = "[]";
            string path = PromoFile();
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string stamp = today;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists)
                    stamp += "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                        + "|" + fi.Length.ToString(CultureInfo.InvariantCulture);
                else
                    stamp += "|none";
            }
            catch { stamp += "|err"; }
            // A hit also needs a non-empty rev, so a cache that has never been filled cannot match
            // by accident.
            lock (PromoMemberGate)
            {
                if (stamp == _promoMemberStamp && _promoMemberRev.Length > 0)
                {
                    rev = _promoMemberRev;
                    body = _promoMemberBody;
                    return true;
                }
            }
            // A missing file is cached as an empty list under its "|none" stamp, so callers still
            // get a stable rev.
            if (!File.Exists(path))
            {
                PromoMemberKeep(stamp, "[]", out rev, out body);
                return true;
            }
            bool ok, bad;
            List<PromoSheet> list;
            lock (PromoSheetLock)
                ReadPromoSheets(out ok, out bad, out list);
            // A failed read leaves the cache untouched, so the next call tries again.
            if (bad || list == null) return false;
            StringBuilder sb = new StringBuilder("[");
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                PromoSheet s = list[i];
                if (s == null || !s.Member) continue;
                string from = s.From ?? "";
                string until = s.Until ?? "";
                // Dates are compared as ordinal strings, which orders them correctly only when
                // they are exactly 10 characters in the same yyyy-MM-dd form as today. Reversed
                // ranges and sheets that ended before today are skipped; a sheet ending today is
                // kept, and so is one that has not started yet.
                if (from.Length != 10 || until.Length != 10) continue;
                if (string.CompareOrdinal(until, from) < 0) continue;
                if (string.CompareOrdinal(until, today) < 0) continue;
                // Barcodes and prices are paired by index and the longer list is cut off, so 3
                // barcodes with 2 prices give 2 items.
                int cnt = Math.Min(s.Barcodes == null ? 0 : s.Barcodes.Count, s.Prices == null ? 0 : s.Prices.Count);
                for (int r = 0; r < cnt; r++)
                {
                    string bc = (s.Barcodes[r] ?? "").Trim();
                    double pr = s.Prices[r];
                    // A blank barcode or a NaN, infinite or negative price skips the row; a zero
                    // price is kept.
                    if (bc.Length == 0 || double.IsNaN(pr) || double.IsInfinity(pr) || pr < 0) continue;
                    if (n++ > 0) sb.Append(',');
                    // Item keys are b (barcode), p (price rounded to 2 places), f and u (sheet
                    // dates) and s (sheet code).
                    sb.Append("{\"b\":").Append(JsonQuote(bc))
                        .Append(",\"p\":").Append(NumInv(Math.Round(pr, 2)))
                        .Append(",\"f\":").Append(JsonQuote(from))
                        .Append(",\"u\":").Append(JsonQuote(until))
                        .Append(",\"s\":").Append(JsonQuote(s.Code ?? ""))
                        .Append('}');
                }
            }
            sb.Append(']');
            PromoMemberKeep(stamp, sb.ToString(), out rev, out body);
            return true;
        }

        /// <summary>
        /// The rev is the first 16 hex characters of the SHA-256 of the body, so an unchanged list
        /// keeps the same rev even after the stamp changes. Stamp, rev and body are stored together
        /// under the gate so readers never see a mixed set.
        /// </summary>
        private void PromoMemberKeep(string stamp, string items, out string rev, out string body)
        {
            string full = Sha256Hex(Encoding.UTF8.GetBytes(items));
            rev = full.Length > 16 ? full.Substring(0, 16) : full;
            body = items;
            lock (PromoMemberGate)
            {
                _promoMemberStamp = stamp;
                _promoMemberRev = rev;
                _promoMemberBody = items;
            }
        }

        /// <summary>
        /// Expects a JSON body with an items array and optional supplier, supplierCode, uid and
        /// fromWh. Empty input returns 400 before any file is touched.
        /// </summary>
        private HttpRes HandleVendorReturn(HttpReq req)
        {
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length == 0)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            List<string> rows = ShopTicketSync.ObjectsInArray(body, "items");
            if (rows.Count == 0)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string raw = Encoding.UTF8.GetString(body);
            string supplier = PrinterBridge.JsonStr(raw, "supplier").Trim();
            string supplierCode = PrinterBridge.JsonStr(raw, "supplierCode").Trim();
            // A supplier code that resolves replaces the given supplier name; an unknown code
            // keeps the name as sent.
            if (supplierCode.Length > 0 && !IsUnassignedSupplierToken(supplierCode))
            {
                string byCode = SupplierNameForCode(supplierCode);
                if (byCode.Length > 0) supplier = byCode;
            }
            string uid = PrinterBridge.JsonStr(raw, "uid").Trim();
            bool fromWh = JsonFlagTrue(raw, "fromWh");
            // This check runs after the code lookup, so a valid code can still rescue an empty or
            // unassigned supplier name.
            if (IsUnassignedSupplierToken(supplier))
                return Json(400, "{\"ok\":false,\"error\":\"supplier\"}");
            string shopPath = ShopFile();
            if (!File.Exists(shopPath))
                return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            List<string> updated = new List<string>();
            List<string> liveRows = new List<string>();
            List<string> retLines = new List<string>();
            int touched = 0;
            double totalQty = 0;
            string docJson = "";
            string respJson = "";
            string doc = "";
            string respFixed = "";
            // Everything from the duplicate check to recording the uid happens under
            // _shopWriteLock, so two submissions with the same uid cannot both change stock.
            lock (_shopWriteLock)
            {
                if (uid.Length > 0)
                {
                    // A known uid returns the stored response with a dup flag and status 200, and
                    // stock is not changed again.
                    string dupLocked = VendorReturnDoneLocked(uid);
                    if (dupLocked.Length > 0)
                        return Json(200, dupLocked);
                }
                string shop;
                try { shop = File.ReadAllText(shopPath, Encoding.UTF8); }
                catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
                for (int i = 0; i < rows.Count; i++)
                {
                    string row = rows[i];
                    if (string.IsNullOrEmpty(row)) continue;
                    string barcode = PrinterBridge.JsonStr(row, "barcode");
                    if (barcode.Length == 0) continue;
                    // Rows with no barcode or with no matching product are skipped and count
                    // toward nothing.
                    string product = FindProductObjectAnyCode(shop, barcode);
                    if (string.IsNullOrEmpty(product)) continue;
                    // A product already changed by an earlier row of this request continues from
                    // that changed copy, so repeated barcodes accumulate.
                    string prevId = JsonNumber(product, "id");
                    for (int u = updated.Count - 1; prevId.Length > 0 && u >= 0; u--)
                        if (JsonNumber(updated[u], "id") == prevId) { product = updated[u]; break; }
                    // Quantity keys are tried in order: qty, then quantity, then add. The first
                    // key present wins even if it fails to parse, and any value of zero or below
                    // skips the row.
                    string qtyS = JsonNumber(row, "qty");
                    if (qtyS.Length == 0) qtyS = JsonNumber(row, "quantity");
                    if (qtyS.Length == 0) qtyS = JsonNumber(row, "add");
                    double qty = 0;
                    double.TryParse(qtyS, NumberStyles.Any, CultureInfo.InvariantCulture, out qty);
                    if (qty <= 0) continue;
                    // Shop stock is read from stockShop, falling back to stock; if both are
                    // missing it parses as 0.
                    string cur = JsonNumber(product, "stockShop");
                    if (cur.Length == 0) cur = JsonNumber(product, "stock");
                    double before = 0;
                    double.TryParse(cur, NumberStyles.Any, CultureInfo.InvariantCulture, out before);
                    double wh = double.NaN;
                    bool retLocked = false;
                    try
                    {
                        // The ref flag makes the finally block release the lock only if it was
                        // actually taken. Lock order here is _shopWriteLock, then _prodIdxLock.
                        Monitor.Enter(_prodIdxLock, ref retLocked);
                        ProdLite liveLite = null;
                        // The index entry is used only when the index is ready and its id matches
                        // the product's id. Otherwise the stock values from the file are used.
                        if (_prodIdxReady && _prodByBc != null)
                        {
                            liveLite = FindProdLiteLocked(barcode, "");
                            string liveIdR = JsonNumber(product, "id");
                            if (liveLite != null && liveIdR.Length > 0 &&
                                liveLite.Id.ToString(CultureInfo.InvariantCulture) != liveIdR)
                                liveLite = null;
                        }
                        // Live stock overrides the file's values, since the index may hold changes
                        // that are newer than shop.json.
                        if (liveLite != null)
                        {
                            before = liveLite.StockShop;
                            wh = liveLite.StockWh;
                        }
                        // A warehouse return changes only warehouse stock. The stock op records
                        // shop stock as unchanged, and the warehouse source is the live entry,
                        // else the stockWarehouse field, else 0.
                        if (fromWh)
                        {
                            double whNow = liveLite != null ? liveLite.StockWh : 0;
                            if (liveLite == null)
                                double.TryParse(JsonNumber(product, "stockWarehouse"),
                                    NumberStyles.Any, CultureInfo.InvariantCulture, out whNow);
                            // For example, warehouse stock 10 and qty 3 give StockFloor(7).
                            double wn = StockFloor(whNow - qty);
                            wh = wn;
                            if (liveLite != null)
                            {
                                liveLite.StockWh = wn;
                                CodeStockOpLocked(liveLite,
                                    CodeStockLineCode(row, barcode, liveLite),
                                    liveLite.StockShop, liveLite.StockShop, "vret-wh", null);
                            }
                        }
                        else
                        {
                            // Without a live entry, shop stock changes only in the file, and no
                            // stock op is logged.
                            double after = StockFloor(before - qty);
                            if (liveLite != null) liveLite.StockShop = after;
                            if (liveLite != null)
                                CodeStockOpLocked(liveLite,
                                    CodeStockLineCode(row, barcode, liveLite),
                                    before, after, "vret", null);
                        }
                    }
                    finally { if (retLocked) Monitor.Exit(_prodIdxLock); }
                    // This repeats the in-lock result from the same before value. Warehouse
                    // returns leave shop stock at before.
                    double after2 = fromWh ? before : StockFloor(before - qty);
                    string outS = after2.ToString(CultureInfo.InvariantCulture);
                    // stockShop and stock are kept equal.
                    product = PutJsonNumber(product, "stockShop", outS);
                    product = PutJsonNumber(product, "stock", outS);
                    // wh is still NaN when there is no live entry and the return is not from the
                    // warehouse; in that case stockWarehouse is left as it was. It is written for
                    // warehouse returns, or when the field already exists.
                    if (!double.IsNaN(wh) && (fromWh || JsonNumber(product, "stockWarehouse").Length > 0))
                        product = PutJsonNumber(product, "stockWarehouse", NumInv(wh));
                    string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    product = PutJsonString(product, "updatedAt", stamp);
                    product = PutJsonString(product, "stockUpdatedAt", stamp);
                    updated.Add(product);
                    // The live row carries a delta of 0 for warehouse returns and -qty for shop
                    // returns.
                    liveRows.Add(StocktakeLiveRow(product, before, fromWh ? 0 : -qty, after2));
                    string idJ = JsonNumber(product, "id");
                    string name = PrinterBridge.JsonStr(product, "name");
                    if (name.Length == 0) name = PrinterBridge.JsonStr(row, "name");
                    string nameEs = PrinterBridge.JsonStr(product, "nameEs");
                    string nameCa = PrinterBridge.JsonStr(product, "nameCa");
                    StringBuilder rb = new StringBuilder();
                    // A document line holds product_id (0 if missing), barcode, names, qty and,
                    // only when it is positive and finite, cost with up to 4 decimals; for
                    // example, 1.23456 becomes 1.2346.
                    rb.Append("{\"product_id\":").Append(idJ.Length == 0 ? "0" : idJ);
                    rb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(product, "barcode")));
                    rb.Append(",\"name\":").Append(PrinterBridge.JsonQuote(name));
                    if (nameEs.Length > 0) rb.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote(nameEs));
                    if (nameCa.Length > 0) rb.Append(",\"nameCa\":").Append(PrinterBridge.JsonQuote(nameCa));
                    rb.Append(",\"qty\":").Append(qty.ToString(CultureInfo.InvariantCulture));
                    double cost;
                    if (double.TryParse(JsonNumber(product, "cost"), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out cost) && cost > 0 && !double.IsInfinity(cost))
                        rb.Append(",\"cost\":").Append(cost.ToString("0.####", CultureInfo.InvariantCulture));
                    rb.Append('}');
                    retLines.Add(rb.ToString());
                    totalQty += qty;
                    touched++;
                }
                // If no row was applied, nothing is written and the uid is not remembered, so a
                // retry is processed again.
                if (touched == 0)
                    return Json(200, "{\"ok\":false,\"error\":\"none\"}");
                byte[] outBytes = Encoding.UTF8.GetBytes(shop);
                // Updated products are merged into the shop bytes read under this lock and written
                // atomically before the document, so a failed document write still leaves stock
                // changed.
                outBytes = ShopTicketSync.UpsertProducts(outBytes, updated);
                WriteAtomic(shopPath, outBytes);
                DateTime now = DateTime.Now;
                // Local time is used, and it sets both created_at and the day part of the document
                // number.
                string stamp2 = now.ToString("yyyy-MM-dd HH:mm:ss");
                doc = "";
                // A failure here is swallowed. The response is still ok, with an empty number and
                // no document in the ingest payload.
                try { docJson = PersistVendorReturnDoc(supplier, stamp2, retLines, uid, out doc); }
                catch { docJson = ""; doc = ""; }
                respJson = "{\"ok\":true,\"count\":" + touched + ",\"qty\":"
                    + totalQty.ToString(CultureInfo.InvariantCulture) + ",\"number\":"
                    + JsonQuote(docJson) + "}";
                // The first successful response is kept for this uid so that retries get it back
                // with dup.
                if (uid.Length > 0) RememberVendorReturnDoneLocked(uid, respJson);
                // Builds the ingest payload with products, stocks and vendorReturns arrays; it is
                // used for local listeners and peers.
                StringBuilder ing = new StringBuilder();
                ing.Append("{\"products\":[");
                for (int pi = 0; pi < updated.Count; pi++)
                {
                    if (pi > 0) ing.Append(',');
                    ing.Append(updated[pi]);
                }
                ing.Append("],\"stocks\":[");
                for (int si = 0; si < liveRows.Count; si++)
                {
                    if (si > 0) ing.Append(',');
                    ing.Append(liveRows[si]);
                }
                ing.Append("],\"vendorReturns\":[");
                if (!string.IsNullOrEmpty(doc)) ing.Append(doc);
                ing.Append("]}");
                respFixed = ing.ToString();
            }
            // After the shop lock is released, the index, live state, listeners and peers are
            // updated. Errors from the index patch are ignored.
            try { PatchProdLites(updated, liveRows, null); }
            catch { }
            lock (_liveLock)
            {
                AdoptLiveProductsLocked(updated);
                AdoptLiveStocksLocked(liveRows);
                if (!string.IsNullOrEmpty(doc))
                {
                    List<string> vrdocs = new List<string>();
                    vrdocs.Add(doc);
                    AdoptLiveVendorReturnsLocked(vrdocs);
                }
                SaveLiveTicketsLocked();
                RebuildRecentSalesCacheLocked();
            }
            NotifyLiveIngest(respFixed);
            // Peers are pushed on the thread pool, so a slow or failing peer does not delay the
            // response.
            if (HubKind() != "slave")
            {
                string push = respFixed;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { PushIngestToPeers(push, ""); } catch { }
                });
            }
            return Json(200, respJson);
        }

        /// <summary>
        /// Keeps the first response for each uid in a FIFO of at most 2000 entries. Adding the
        /// 2001st uid evicts the oldest one.
        /// </summary>
        private void RememberVendorReturnDoneLocked(string uid, string resp)
        {
            if (string.IsNullOrEmpty(uid) || _vrDoneByUid.ContainsKey(uid)) return;
            _vrDoneByUid[uid] = resp ?? "";
            _vrDoneOrder.Enqueue(uid);
            while (_vrDoneOrder.Count > 2000)
                _vrDoneByUid.Remove(_vrDoneOrder.Dequeue());
        }

        /// <summary>
        /// Checks the memory cache first, then scans the return documents on disk, using a plain
        /// substring test before parsing. Returns "" when the uid is unknown.
        /// </summary>
        private string VendorReturnDoneLocked(string uid)
        {
            string hit;
            if (_vrDoneByUid.TryGetValue(uid, out hit) && !string.IsNullOrEmpty(hit))
                return hit.Replace("{\"ok\":true,", "{\"ok\":true,\"dup\":true,");
            string path = Path.Combine(_dataDir, "store", "supplier-returns.json");
            if (!File.Exists(path)) return "";
            byte[] raw;
            try { raw = File.ReadAllBytes(path); }
            catch { return ""; }
            if (raw == null || raw.Length < 2) return "";
            string file;
            try { file = Encoding.UTF8.GetString(raw); }
            catch { return ""; }
            if (file.IndexOf(uid, StringComparison.Ordinal) < 0) return "";
            // Both root keys are accepted: returns, then supplierReturns.
            List<string> recs = ShopTicketSync.ObjectsInArray(raw, "returns");
            if (recs.Count == 0) recs = ShopTicketSync.ObjectsInArray(raw, "supplierReturns");
            for (int i = 0; i < recs.Count; i++)
            {
                string rec = recs[i];
                if (string.IsNullOrEmpty(rec)) continue;
                if (ShopTicketSync.JsonStr(rec, "clientUid") != uid) continue;
                List<string> items = ShopTicketSync.ObjectsInArray(
                    Encoding.UTF8.GetBytes(rec), "items");
                double qty = 0;
                for (int j = 0; j < items.Count; j++)
                {
                    double q;
                    if (double.TryParse(JsonNumber(items[j], "qty"),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out q))
                        qty += q;
                }
                // Rebuilds the original response from the stored document: count is its number of
                // items, qty is their sum, and number is its number. It is then cached so later
                // repeats skip the file.
                string resp = "{\"ok\":true,\"count\":" + items.Count + ",\"qty\":"
                    + qty.ToString(CultureInfo.InvariantCulture) + ",\"number\":"
                    + JsonQuote(ShopTicketSync.JsonStr(rec, "number")) + "}";
                RememberVendorReturnDoneLocked(uid, resp);
                return resp.Replace("{\"ok\":true,", "{\"ok\":true,\"dup\":true,");
            }
            return "";
        }

        /// <summary>
        /// Looks up a supplier name in the reverse map built from the suppliers store, using the
        /// trimmed, lower-cased code. Numeric codes are retried without leading zeros and, for
        /// single digits, with one zero added, so "007" tries "007", "7" and "07". Any error gives
        /// "".
        /// </summary>
        private string SupplierNameForCode(string code)
        {
            try
            {
                string path = SuppliersStoreFile();
                if (!File.Exists(path)) return "";
                var byId = new Dictionary<string, string>(StringComparer.Ordinal);
                var rev = new Dictionary<string, string>(StringComparer.Ordinal);
                FillSupplierCanonMaps(File.ReadAllBytes(path), byId, rev);
                string k = code.Trim().ToLowerInvariant();
                string hit;
                if (rev.TryGetValue(k, out hit) && !string.IsNullOrEmpty(hit)) return hit;
                int num;
                if (int.TryParse(k, out num))
                {
                    string n = num.ToString(CultureInfo.InvariantCulture);
                    if (rev.TryGetValue(n, out hit) && !string.IsNullOrEmpty(hit)) return hit;
                    if (n.Length < 2 && rev.TryGetValue("0" + n, out hit) && !string.IsNullOrEmpty(hit))
                        return hit;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the new document number and passes the document JSON out. The id is milliseconds
        /// since the Unix epoch, and the uid is "dp-" plus that id plus 6 hex characters of a new
        /// Guid.
        /// </summary>
        private string PersistVendorReturnDoc(string supplier, string stamp, List<string> items,
            string clientUid, out string docJson)
        {
            docJson = "";
            // With no items, nothing is written and "" is returned.
            if (items == null || items.Count == 0) return "";
            string dir = Path.Combine(_dataDir, "store");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "supplier-returns.json");
            List<string> docs = new List<string>();
            byte[] raw = null;
            if (File.Exists(path))
            {
                try { raw = File.ReadAllBytes(path); } catch { raw = null; }
                if (raw != null && raw.Length > 2)
                {
                    docs = ShopTicketSync.ObjectsInArray(raw, "returns");
                    if (docs.Count == 0)
                        docs = ShopTicketSync.ObjectsInArray(raw, "supplierReturns");
                }
            }
            // The number is allocated from the documents already in the file, and this runs under
            // the caller's shop write lock.
            string number = AllocVendorReturnNumber(docs, stamp);
            long docId = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            string uid = "dp-" + docId.ToString(CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"id\":").Append(docId);
            sb.Append(",\"uid\":").Append(JsonQuote(uid));
            sb.Append(",\"number\":").Append(JsonQuote(number));
            sb.Append(",\"supplier\":").Append(JsonQuote(supplier ?? ""));
            if (!string.IsNullOrEmpty(clientUid)) sb.Append(",\"clientUid\":").Append(JsonQuote(clientUid));
            sb.Append(",\"items\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(items[i]);
            }
            sb.Append("],\"created_at\":").Append(JsonQuote(stamp ?? ""));
            sb.Append('}');
            docJson = sb.ToString();
            // When the file has content but no objects under either root key, yet it mentions
            // "uid" or "number", the new document is spliced in after the first '[' so the rest of
            // the file is kept as it is. If there is no '[', nothing is written but the number is
            // still returned.
            if (docs.Count == 0 && raw != null && raw.Length > 20)
            {
                string orig;
                try { orig = Encoding.UTF8.GetString(raw); } catch { orig = ""; }
                if (orig.IndexOf("\"uid\"", StringComparison.Ordinal) >= 0
                    || orig.IndexOf("\"number\"", StringComparison.Ordinal) >= 0)
                {
                    int b = orig.IndexOf('[');
                    if (b >= 0)
                    {
                        string next = orig.Substring(0, b + 1) + docJson + "," + orig.Substring(b + 1);
                        WriteAtomic(path, Encoding.UTF8.GetBytes(next));
                        return number;
                    }
                    return number;
                }
            }
            // Otherwise the file is rewritten as {"returns":[...]} with the new document first and
            // empty entries dropped; any other root keys are not carried over.
            StringBuilder root = new StringBuilder();
            root.Append("{\"returns\":[");
            root.Append(docJson);
            for (int j = 0; j < docs.Count; j++)
            {
                if (string.IsNullOrEmpty(docs[j])) continue;
                root.Append(',');
                root.Append(docs[j]);
            }
            root.Append("]}");
            WriteAtomic(path, Encoding.UTF8.GetBytes(root.ToString()));
            return number;
        }

        /// <summary>
        /// A document's identity is its uid, else its number, else its bare id; "" means it has no
        /// key.
        /// </summary>
        private static string VendorReturnDocKey(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            string uid = ShopTicketSync.JsonStr(json, "uid");
            if (uid.Length > 0) return uid;
            string number = ShopTicketSync.JsonStr(json, "number");
            if (number.Length > 0) return number;
            return ShopTicketSync.JsonBare(json, "id");
        }

        /// <summary>
        /// Adds peer documents whose keys are not already present, with keys compared
        /// case-insensitively. Duplicates within the incoming batch are dropped too, and documents
        /// without a key are ignored. New documents go first, in incoming order.
        /// </summary>
        private void MergeIncomingVendorReturns(List<string> docs)
        {
            if (docs == null || docs.Count == 0) return;
            string dir = Path.Combine(_dataDir, "store");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "supplier-returns.json");
            List<string> ours = new List<string>();
            byte[] raw = null;
            if (File.Exists(path))
            {
                try { raw = File.ReadAllBytes(path); } catch { raw = null; }
                if (raw != null && raw.Length > 2)
                {
                    ours = ShopTicketSync.ObjectsInArray(raw, "returns");
                    if (ours.Count == 0)
                        ours = ShopTicketSync.ObjectsInArray(raw, "supplierReturns");
                }
            }
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < ours.Count; i++)
            {
                string k = VendorReturnDocKey(ours[i]);
                if (k.Length != 0 && !seen.ContainsKey(k)) seen[k] = true;
            }
            var extra = new List<string>();
            for (int i = 0; i < docs.Count; i++)
            {
                string doc = docs[i];
                if (string.IsNullOrEmpty(doc)) continue;
                string k = VendorReturnDocKey(doc);
                if (k.Length == 0 || seen.ContainsKey(k)) continue;
                seen[k] = true;
                extra.Add(doc);
            }
            if (extra.Count == 0) return;
            // This uses the same splice fallback as PersistVendorReturnDoc for a file that cannot
            // be parsed under either key.
            if (ours.Count == 0 && raw != null && raw.Length > 20)
            {
                string orig;
                try { orig = Encoding.UTF8.GetString(raw); } catch { orig = ""; }
                if (orig.IndexOf("\"uid\"", StringComparison.Ordinal) >= 0
                    || orig.IndexOf("\"number\"", StringComparison.Ordinal) >= 0)
                {
                    int b = orig.IndexOf('[');
                    if (b >= 0)
                    {
                        StringBuilder ins = new StringBuilder();
                        for (int j = 0; j < extra.Count; j++)
                        {
                            if (j > 0) ins.Append(',');
                            ins.Append(extra[j]);
                        }
                        ins.Append(',');
                        string next = orig.Substring(0, b + 1) + ins.ToString() + orig.Substring(b + 1);
                        WriteAtomic(path, Encoding.UTF8.GetBytes(next));
                    }
                    return;
                }
            }
            StringBuilder root = new StringBuilder();
            root.Append("{\"returns\":[");
            for (int j = 0; j < extra.Count; j++)
            {
                if (j > 0) root.Append(',');
                root.Append(extra[j]);
            }
            for (int i = 0; i < ours.Count; i++)
            {
                if (string.IsNullOrEmpty(ours[i])) continue;
                root.Append(',');
                root.Append(ours[i]);
            }
            root.Append("]}");
            WriteAtomic(path, Encoding.UTF8.GetBytes(root.ToString()));
        }

        /// <summary>
        /// Builds DP-yyyyMMdd-NNNN from the first 10 characters of the stamp with dashes removed,
        /// falling back to today's local date. The sequence is the highest same-day number + 1:
        /// existing DP-&lt;day&gt;-0007 and DP-&lt;day&gt;-0012 give DP-&lt;day&gt;-0013. The
        /// prefix match ignores case, suffixes that are not numbers are skipped, and numbers above
        /// 9999 simply get wider.
        /// </summary>
        private static string AllocVendorReturnNumber(List<string> docs, string stamp)
        {
            string day = "";
            if (stamp != null && stamp.Length >= 10)
                day = stamp.Substring(0, 10).Replace("-", "");
            if (day.Length != 8) day = DateTime.Now.ToString("yyyyMMdd");
            string pref = "DP-" + day + "-";
            int max = 0;
            if (docs != null)
                for (int i = 0; i < docs.Count; i++)
                {
                    string n = PrinterBridge.JsonStr(docs[i], "number");
                    if (n.Length <= pref.Length) continue;
                    if (n.IndexOf(pref, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    int seq;
                    if (int.TryParse(n.Substring(pref.Length), out seq) && seq > max) max = seq;
                }
            return pref + (max + 1).ToString("0000");
        }

        public string ShopFile() { return Path.Combine(_dataDir, "shop.json"); }

        public string ImportShopFrom(string src)
        {
            return ImportShopFrom(src, "");
        }

        /// <summary>
        /// Returns a JSON status. Only paths that IsShopZipPath accepts are imported, and an
        /// exception becomes an error carrying its message.
        /// </summary>
        public string ImportShopFrom(string src, string devMode)
        {
            try
            {
                if (string.IsNullOrEmpty(src))
                    return "{\"ok\":false,\"error\":\"cancelled\"}";
                if (!File.Exists(src))
                    return "{\"ok\":false,\"error\":\"missing\"}";
                string full = Path.GetFullPath(src);
                if (!IsShopZipPath(full))
                    return "{\"ok\":false,\"error\":\"zip only\"}";
                return ImportShopFromZip(full, devMode ?? "");
            }
            catch (Exception ex)
            {
                return "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}";
            }
        }

        /// <summary>
        /// Takes the build gate first and then the index lock, so no build can run while the maps
        /// are cleared and the ready flag is dropped. Errors are swallowed.
        /// </summary>
        private void InvalidateProdIndexAfterShopFile()
        {
            try
            {
                lock (_prodIdxBuildGate)
                {
                    lock (_prodIdxLock)
                    {
                        _prodIdxReady = false;
                        _prodByBc = null;
                        _prodById = null;
                        _prodByGram = null;
                        _prodByTail = null;
                        _prodByName = null;
                        _prodList = null;
                        _prodByCode = null;
                        AiqResetLocked();
                        _prodIdxTicks = 0;
                        _prodIdxBytes = -1;
                    }
                    try { DropProdQuickMap(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The event is copied to a local first, so an unsubscribe after the null check cannot
        /// cause a null call. The handler runs on the thread pool with its exceptions ignored.
        /// </summary>
        private void NotifyShopChanged()
        {
            QueueUiShopChanged();
            Action cb = ShopChanged;
            if (cb == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { cb(); } catch { }
            });
        }

        /// <summary>
        /// Runs recovery once, then returns shop.json as raw text. Error JSON is returned when the
        /// file is missing, empty or unreadable.
        /// </summary>
        public string ShopBootJson()
        {
            try
            {
                EnsureShopRecovered();
                string path = ShopFile();
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    return "{\"ok\":false,\"error\":\"missing\"}";
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch { return "{\"ok\":false,\"error\":\"read\"}"; }
        }

        /// <summary>
        /// The length is capped at int.MaxValue; a missing file or any error gives 0.
        /// </summary>
        public int ShopBootBytes()
        {
            try
            {
                string path = ShopFile();
                if (!File.Exists(path)) return 0;
                long len = new FileInfo(path).Length;
                if (len > int.MaxValue) return int.MaxValue;
                return (int)len;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The flag is checked both before and inside the lock and is set before the attempts, so
        /// recovery runs at most once per instance, even when it throws.
        /// </summary>
        public void EnsureShopRecovered()
        {
            if (_shopRecoverTried != 0) return;
            lock (_shopWriteLock)
            {
                if (_shopRecoverTried != 0) return;
                _shopRecoverTried = 1;
                try { RecoverShopFromBackupLocked(); } catch { }
                try { UnwrapShopEnvelopeLocked(); } catch { }
            }
        }

        /// <summary>
        /// bestKnown is the largest size among candidates that pass ShopFileLooksOk. The main file
        /// is kept if it looks okay and a restore mark exists, or if it is at least half of
        /// bestKnown. For example, best 1,000,000 and main 400,000 gives 800,000, which is below
        /// best, so a restore is tried. Candidates under half of bestKnown are skipped, and the
        /// first successful restore wins.
        /// </summary>
        private void RecoverShopFromBackupLocked()
        {
            string path = ShopFile();
            List<string> zips = ListShopRecoveryCandidates();
            long bestKnown = 0;
            for (int k = 0; k < zips.Count; k++)
            {
                try
                {
                    if (!ShopFileLooksOk(zips[k])) continue;
                    long l = new FileInfo(zips[k]).Length;
                    if (l > bestKnown) bestKnown = l;
                }
                catch { }
            }
            bool mainOk = ShopFileLooksOk(path);
            long mainLen = 0;
            try { if (File.Exists(path)) mainLen = new FileInfo(path).Length; } catch { }
            if (mainOk && HasRestoreMark()) return;
            if (mainOk)
            {
                if (bestKnown <= 0 || mainLen * 2L >= bestKnown) return;
            }
            for (int i = 0; i < zips.Count; i++)
            {
                string z = zips[i];
                try
                {
                    if (!ShopFileLooksOk(z)) continue;
                    long sl = new FileInfo(z).Length;
                    if (bestKnown > 0 && sl * 2L < bestKnown) continue;
                    if (RestoreShopFromLocked(z)) return;
                }
                catch { }
            }
            // Older backup zips are tried only when the main file does not look okay.
            if (mainOk) return;
            List<string> legacy = ListBackupZips();
            for (int j = 0; j < legacy.Count; j++)
                if (RestoreShopFromZipLocked(legacy[j])) return;
        }
    }
}

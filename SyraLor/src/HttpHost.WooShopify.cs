/*
 * Reads catalog items and orders from a Woo REST store and a Shopify GraphQL store, sums refunded
 * quantities per order line, and writes stock levels back to either store. The map methods walk
 * the remote catalog one page per call. Each keeps its progress in a dictionary that the caller
 * hands back on the next call. The pull methods read orders changed since a stored cursor and
 * record progress under _wsLock. The item keys built while mapping ("p<id>",
 * "v<parent>:<variation>" or a Shopify variant id) match the RemoteKey on order lines and the keys
 * the push methods decode. Every Shopify call goes through ShopifyGql, which turns the API's
 * throttle data into a suggested wait in seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Returns one page of items per call. If the queue of variable parents in b["varQ"] is not
        /// empty, the page is the variations of the first queued parent. Otherwise it is the next
        /// page of products, and any variable products found there are queued. The state in b
        /// (varQ, varPage, page, prodDone, noManageParent) must persist between calls. For example,
        /// a products page with 100 rows and two variable products sets page=2 and varQ=[a,b], and
        /// the next call reads a's variations.
        /// </summary>
        List<WsItem> WooMapPage(WsConn c, Dictionary<string, object> b, out bool more, out string err) {
            more = true; err = "";
            var list = new List<WsItem>();
            // The list is stored back into b so that parents queued below are still present on the
            // next call.
            var varQ = WsArr(WsGet(b, "varQ")); b["varQ"] = varQ;

            if (varQ.Count > 0) {
                // manage_stock can come back as the string "parent"; such a variation follows its
                // parent product's setting.
                string pid = WsS(varQ[0]);
                int pg = Math.Max(1, (int)WsNum(b, "varPage"));
                WsResp r = WooReq(c, "GET", "products/" + pid + "/variations?per_page=100&page=" + pg + "&_fields=id,sku,global_unique_id,meta_data,name,manage_stock", null);
                // A 404 counts as an empty page, so that parent is dropped from the queue and the
                // run goes on. Other failures return null with err set.
                if (!r.Ok && r.Status != 404) { err = WsRespErr(r); return null; }
                var arr = r.Ok ? WsParse(r.Body) as List<object> : new List<object>();
                if (arr == null) { err = "format"; return null; }
                for (int i = 0; i < arr.Count; i++) {
                    var v = arr[i] as Dictionary<string, object>;
                    if (v == null) continue;
                    var it = new WsItem();
                    it.Key = "v" + pid + ":" + WsStr(v, "id");
                    it.Sku = WsStr(v, "sku").Trim(); it.Codes = WooCodes(v); it.Name = WsStr(v, "name"); it.Extra = pid;
                    object ms = WsGet(v, "manage_stock");
                    // A JSON bool is used as is. "parent" reads the noManageParent flags that the
                    // product branch records. Any other value counts as managed only when it is
                    // "1".
                    bool on = ms is bool ? (bool)ms : WsS(ms) == "parent" ? !WsDict(b, "noManageParent").ContainsKey(pid) : WsS(ms) == "1";
                    it.NoManage = !on;
                    list.Add(it);
                }
                // A full page of 100 may have more after it, so the same parent is read again at
                // the next page. For 250 variations, pages 1 and 2 are full, page 3 returns 50,
                // and only then is the parent dequeued and varPage reset to 1.
                if (arr.Count >= 100) b["varPage"] = (double)(pg + 1);
                else { varQ.RemoveAt(0); b["varPage"] = 1.0; }
                // Queued variations keep the walk going even after the product pages are finished.
                more = varQ.Count > 0 || !WsBool(b, "prodDone");
                return list;
            }
            // Reached only with an empty queue, so a finished product walk means the whole map is
            // done.
            if (WsBool(b, "prodDone")) { more = false; return list; }
            int pn = Math.Max(1, (int)WsNum(b, "page"));
            WsResp rp = WooReq(c, "GET", "products?per_page=100&page=" + pn + "&status=any&_fields=id,name,sku,type,global_unique_id,meta_data,variations,manage_stock", null);
            if (!rp.Ok) { err = WsRespErr(rp); return null; }
            var prods = WsParse(rp.Body) as List<object>;
            if (prods == null) { err = "format"; return null; }
            for (int i = 0; i < prods.Count; i++) {
                var p = prods[i] as Dictionary<string, object>;
                if (p == null) continue;
                var it = new WsItem();
                it.Key = "p" + WsStr(p, "id"); it.Sku = WsStr(p, "sku").Trim(); it.Codes = WooCodes(p); it.Name = WsStr(p, "name");
                it.NoManage = !WsBool(p, "manage_stock");
                // The parent still appears as an item, flagged Parent, and its variations follow
                // on later calls.
                if (WsStr(p, "type") == "variable" || WsArr(WsGet(p, "variations")).Count > 0) {
                    it.Parent = true;
                    if (it.NoManage) WsDict(b, "noManageParent")[WsStr(p, "id")] = true;  // noManageParent is keyed by product id -- the variation branch reads it by the variation's parent id
                    varQ.Add(WsStr(p, "id"));
                }
                list.Add(it);
            }
            // A short page ends the product walk. With 37 products, prodDone becomes true, and
            // more then depends only on whether any parents were queued.
            b["page"] = (double)(pn + 1); if (prods.Count < 100) b["prodDone"] = true;
            more = varQ.Count > 0 || prods.Count >= 100;
            return list;
        }

        /// <summary>
        /// Reads one page of 20 orders, sorted by modification time ascending, from the position
        /// stored in st ("cursor", "page", "baseline"). It maps status, totals, refunds and lines,
        /// then records the next position. It returns null with err set if the request or the
        /// parsing fails.
        /// </summary>
        List<WsOrder> WooPull(WsConn c, Dictionary<string, object> st, out string err) {
            err = "";
            string cursor = WsStr(st, "cursor");
            int pg = Math.Max(1, (int)WsLong(WsStr(st, "page")));
            string url = "orders?status=any&orderby=modified&order=asc&per_page=" + 20 + "&page=" + pg + "&dates_are_gmt=true&_fields=id,number,status,date_created_gmt,date_modified_gmt,total,line_items,refunds";
            // The modified_after filter is added only once a cursor exists, so the first pull
            // starts from the oldest order.
            if (cursor.Length > 0) url += "&modified_after=" + Uri.EscapeDataString(WsMinus1s(cursor));
            WsResp r = WooReq(c, "GET", url, null);
            if (!r.Ok) { err = WsRespErr(r); return null; }
            var arr = WsParse(r.Body) as List<object>;
            if (arr == null) { err = "format"; return null; }
            long baseline = WsLong(WsStr(st, "baseline"));
            var list = new List<WsOrder>();
            string maxMod = "";
            for (int i = 0; i < arr.Count; i++) {
                var o = arr[i] as Dictionary<string, object>;
                if (o == null) continue;
                var w = new WsOrder();
                w.Id = WsStr(o, "id"); w.Number = WsStr(o, "number"); w.Status = WsStr(o, "status");
                // "pending" and any status not listed here are neither Sold nor Cancelled.
                w.Sold = w.Status == "processing" || w.Status == "completed" || w.Status == "on-hold";
                w.Cancelled = w.Status == "cancelled" || w.Status == "refunded" || w.Status == "failed" || w.Status == "trash";
                // Old compares numeric order ids against the baseline id, so orders at or below it
                // are flagged Old.
                w.Old = WsLong(w.Id) <= baseline;
                w.Total = WsNum(o, "total"); w.Modified = WsStr(o, "date_modified_gmt");
                var refunds = WsArr(WsGet(o, "refunds"));
                w.RefundN = refunds.Count;
                double ramt = 0;
                // Each refund total is taken as an absolute value, so the sum does not depend on
                // the sign the store uses. Refunds of -5 and -2.5 give a RefundAmt of 7.5.
                for (int ri = 0; ri < refunds.Count; ri++) ramt += Math.Abs(WsNum(refunds[ri] as Dictionary<string, object>, "total"));
                w.RefundAmt = Math.Round(ramt, 2);
                maxMod = WsMaxStr(maxMod, w.Modified);
                var lis = WsArr(WsGet(o, "line_items"));
                for (int j = 0; j < lis.Count; j++) {
                    var li = lis[j] as Dictionary<string, object>;
                    if (li == null) continue;
                    var ln = new WsLine();
                    ln.LineId = WsStr(li, "id");
                    string pid = WsStr(li, "product_id"); string vid = WsStr(li, "variation_id");
                    // The key is built in the same format as WooMapPage. A variation_id of "0" or
                    // empty means a simple product, so pid 12 with vid 34 gives "v12:34", and vid
                    // 0 gives "p12".
                    ln.RemoteKey = vid.Length > 0 && vid != "0" ? "v" + pid + ":" + vid : "p" + pid;
                    ln.Sku = WsStr(li, "sku").Trim(); ln.Name = WsStr(li, "name"); ln.Qty = WsNum(li, "quantity");
                    double tt = WsNum(li, "total") + WsNum(li, "total_tax");
                    // The unit price includes tax. A total of 20 plus total_tax of 4 over 3 units
                    // gives 8. A zero quantity falls back to the listed price.
                    ln.Unit = ln.Qty > 0 ? Math.Round(tt / ln.Qty, 4) : WsNum(li, "price");
                    w.Lines.Add(ln);
                }
                list.Add(w);
            }
            // Written under _wsLock, like the other st updates here. A full page of 20 is passed
            // as the sign that more rows may follow, together with the newest modification time
            // seen and the next page number.
            lock (_wsLock) WsAdvanceByTime(st, "cursor", "page", arr.Count >= 20, maxMod, "1", (pg + 1).ToString(CultureInfo.InvariantCulture));
            return list;
        }

        // "rk:"-prefixed keys cover refund lines without a _refunded_item_id meta entry.
        Dictionary<string, double> WooRefundLines(WsConn c, string orderId, out string err) {
            err = "";
            WsResp r = WooReq(c, "GET", "orders/" + orderId + "/refunds?per_page=100&_fields=id,line_items", null);
            if (!r.Ok) { err = WsRespErr(r); return null; }
            var arr = WsParse(r.Body) as List<object>;
            if (arr == null) { err = "format"; return null; }
            var res = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int i = 0; i < arr.Count; i++) {
                var lis = WsArr(WsGet(arr[i] as Dictionary<string, object>, "line_items"));
                for (int j = 0; j < lis.Count; j++) {
                    var li = lis[j] as Dictionary<string, object>;
                    if (li == null) continue;
                    double q = Math.Abs(WsNum(li, "quantity"));
                    // Quantities are made positive first, so lines with zero quantity are the only
                    // ones skipped.
                    if (q <= 0) continue;
                    string key = "";
                    var meta = WsArr(WsGet(li, "meta_data"));
                    for (int k = 0; k < meta.Count; k++) {
                        var md = meta[k] as Dictionary<string, object>;
                        // If several entries carry the key, the last one wins.
                        if (WsStr(md, "key") == "_refunded_item_id") key = WsStr(md, "value");
                    }
                    if (key.Length == 0) {
                        string pid = WsStr(li, "product_id"); string vid = WsStr(li, "variation_id");
                        key = "rk:" + (vid.Length > 0 && vid != "0" ? "v" + pid + ":" + vid : "p" + pid);
                    }
                    // TryGetValue leaves prev at 0 for a new key, so the first refund starts the
                    // sum.
                    double prev; res.TryGetValue(key, out prev);
                    res[key] = prev + q;
                }
            }
            return res;
        }

        // One batch request per parent product.
        bool[] WooPush(WsConn c, List<string> keys, List<Dictionary<string, object>> ents, List<double> qty, out string err) {
            // Keys are grouped by endpoint. "p<id>" keys go to group "", which maps to
            // products/batch. Variation keys are grouped by parent id, taken from ents[i]["x"] or,
            // failing that, parsed out of the key. "v12:34" lands in group "12" and is sent as id
            // 34 to products/12/variations/batch.
            err = "";
            var res = new bool[keys.Count];
            var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++) {
                string pid = keys[i].StartsWith("v", StringComparison.Ordinal) ? WsStr(ents[i], "x") : "";
                if (keys[i].StartsWith("v", StringComparison.Ordinal) && pid.Length == 0) {
                    int cut = keys[i].IndexOf(':');
                    // cut > 1 requires at least one character between the "v" and the colon before
                    // a parent id is taken.
                    if (cut > 1) pid = keys[i].Substring(1, cut - 1);
                }
                List<int> g;
                if (!groups.TryGetValue(pid, out g)) { g = new List<int>(); groups[pid] = g; }
                g.Add(i);
            }
            bool sentAny = false;
            foreach (var grp in groups) {
                var sb = new StringBuilder();
                sb.Append("{\"update\":[");
                for (int k = 0; k < grp.Value.Count; k++) {
                    int ri = grp.Value[k];
                    string key = keys[ri];
                    // Strips the key down to the bare remote id: the part after the colon for
                    // variations, or everything after the leading "p".
                    key = key.StartsWith("v", StringComparison.Ordinal) ? key.Substring(key.IndexOf(':') + 1) : key.Substring(1);
                    if (k > 0) sb.Append(',');
                    // Each row sets only stock_quantity, with the quantity formatted by WsNumStr.
                    sb.Append("{\"id\":").Append(WsLong(key)).Append(",\"stock_quantity\":").Append(WsNumStr(qty[ri])).Append('}');
                }
                sb.Append("]}");
                string path = grp.Key == "" ? "products/batch" : "products/" + grp.Key + "/variations/batch";
                WsResp r = WooReq(c, "POST", path, sb.ToString());
                // A failed request records its error and moves on to the next group. The rows of
                // the failed group stay false.
                if (!r.Ok) { err = WsRespErr(r); continue; }
                sentAny = true;
                // a row can come back with an "error" entry inside a successful batch response
                var parsed = WsParse(r.Body) as Dictionary<string, object>;
                var up = WsArr(WsGet(parsed, "update"));
                var failedIds = new HashSet<string>(StringComparer.Ordinal);
                for (int fi = 0; fi < up.Count; fi++) {
                    var fe = up[fi] as Dictionary<string, object>;
                    if (fe != null && WsGet(fe, "error") != null) failedIds.Add(WsStr(fe, "id"));
                }
                for (int k = 0; k < grp.Value.Count; k++) {
                    int ri = grp.Value[k];
                    string key = keys[ri];
                    key = key.StartsWith("v", StringComparison.Ordinal) ? key.Substring(key.IndexOf(':') + 1) : key.Substring(1);
                    // A row succeeds unless the response reports an error for its id. Ids are
                    // compared as strings.
                    res[ri] = !failedIds.Contains(key);
                    if (!res[ri] && err.Length == 0) err = "push";
                }
            }
            // Returns null only when no batch request got through and an error was recorded.
            // Otherwise err can still hold the last group's failure or "push" alongside the
            // per-row results. An empty key list returns an empty array.
            if (!sentAny && err.Length > 0) return null;
            return res;
        }

// ---- Shopify ------------------------------------------------------------

        static bool ShopifyVerAtLeast(string ver, string min) {
            // Compares the "YYYY-MM" prefix ordinally. Zero-padded months make ordinal order
            // follow year and then month. Strings shorter than seven characters, including empty
            // ones, count as meeting the minimum.
            ver = (ver ?? "").Trim();
            if (ver.Length < 7) return true;
            return string.CompareOrdinal(ver.Substring(0, 7), min) >= 0;
        }

        // Pull the API-version segment back out of an already-built GraphQL URL ("/admin/api/YYYY-MM/").
        static string ShopifyVerOf(string graphqlUrl) {
            var u = graphqlUrl ?? "";
            int i = u.IndexOf("/admin/api/", StringComparison.Ordinal);
            if (i < 0) return ShopifyDefaultApiVer;
            i += "/admin/api/".Length;
            // Returns the text between "/admin/api/" and the next slash. If the marker or the
            // closing slash is missing, or the segment is empty, it falls back to
            // ShopifyDefaultApiVer.
            int e = u.IndexOf('/', i);
            return e > i ? u.Substring(i, e - i) : ShopifyDefaultApiVer;
        }

        /// <summary>
        /// Posts one GraphQL request to c.Base with the access token. It returns the "data" object,
        /// or null with err set to "throttled", "auth", "format", a truncated "gql: " message or
        /// the HTTP error. slowSec is the number of seconds the caller should pause before the next
        /// call.
        /// </summary>
        Dictionary<string, object> ShopifyGql(WsConn c, string query, string varsJson, out string err, out int slowSec) {
            err = ""; slowSec = 0;
            var hdr = new Dictionary<string, string>();
            hdr["X-Shopify-Access-Token"] = c.Key;
            // varsJson is inserted without quoting, so callers must pass a complete JSON object.
            // The query text is quoted.
            string body = "{\"query\":" + JsonQuote(query) + (string.IsNullOrEmpty(varsJson) ? "" : ",\"variables\":" + varsJson) + "}";
            WsResp r = WsHttp("POST", c.Base, hdr, body, null);
            if (r.Status == 429) { err = "throttled"; slowSec = 10; return null; }
            if (!r.Ok) { err = WsRespErr(r); return null; }
            var root = WsParse(r.Body) as Dictionary<string, object>;
            if (root == null) { err = "format"; return null; }
            // requestedQueryCost can be 0 or absent, and restoreRate missing -- fall back to defaults
            // so the computed sleep is never negative or a division by zero.
            var ts = WsPath(root, "extensions.cost.throttleStatus") as Dictionary<string, object>;
            if (ts != null) {
                double avail = WsNum(ts, "currentlyAvailable");
                double restore = WsNum(ts, "restoreRate");
                double requested = WsD(WsPath(root, "extensions.cost.requestedQueryCost"));
                if (requested <= 0) requested = 100;
                if (restore <= 0) restore = 50;
                // Keeps headroom for two more queries of the same cost. With requested 100,
                // available 150 and restore 50, the wait is ceil((200-150)/50) = 1 second.
                if (avail < requested * 2) slowSec = (int)Math.Ceiling((requested * 2 - avail) / restore);
            }
            var arr0 = WsArr(WsGet(root, "errors"));
            // Only the first error is examined. A throttled error waits at least 5 seconds.
            if (arr0.Count > 0) {
                var e0 = arr0[0] as Dictionary<string, object>;
                string code = WsS(WsPath(e0, "extensions.code"));
                if (code == "THROTTLED") {
                    err = "throttled";
                    if (slowSec < 5) slowSec = 5;
                    return null;
                }
                if (code == "ACCESS_DENIED") { err = "auth"; return null; }
                err = "gql: " + WsStr(e0, "message");
                // Messages are cut to 160 characters.
                if (err.Length > 160) err = err.Substring(0, 160);
                return null;
            }
            Dictionary<string, object> dt = WsGet(root, "data") as Dictionary<string, object>;
            if (dt == null) { err = "format"; return null; }
            return dt;
        }

        // The numbering baseline is created_at; the sync pointer is updated_at.
        bool ShopifyBaseline(WsConn c, out string baseline, out string cursor, out string err) {
            // Sends two aliased queries in one request: a is the newest order by creation time and
            // b is the newest by update time. A store with no orders returns true with both
            // strings empty.
            baseline = ""; cursor = "";
            int slow;
            Dictionary<string, object> root = ShopifyGql(c, "{ a: orders(first:1, sortKey:CREATED_AT, reverse:true){ edges{ node{ id createdAt } } } b: orders(first:1, sortKey:UPDATED_AT, reverse:true){ edges{ node{ id updatedAt } } } }", null, out err, out slow);
            if (root == null) return false;
            var a = WsArr(WsPath(root, "a.edges")); if (a.Count > 0) baseline = WsS(WsPath(a[0], "node.createdAt"));
            var b = WsArr(WsPath(root, "b.edges")); if (b.Count > 0) cursor = WsS(WsPath(b[0], "node.updatedAt"));
            return true;
        }

        /// <summary>
        /// Pages through product variants 100 at a time, keeping the GraphQL endCursor in
        /// b["cursor"]. Each item's Key is the variant id and its Extra is the inventory item id.
        /// </summary>
        List<WsItem> ShopifyMapPage(WsConn c, Dictionary<string, object> b, out bool more, out string err) {
            more = false;
            string cur = WsStr(b, "cursor");
            int slow;
            Dictionary<string, object> root = ShopifyGql(c, "query($after:String){ productVariants(first:100, after:$after){ edges{ node{ id sku barcode displayName inventoryItem{ id } } } pageInfo{ hasNextPage endCursor } } }", "{\"after\":" + (cur.Length > 0 ? JsonQuote(cur) : "null") + "}", out err, out slow);
            if (root == null) return null;
            var list = new List<WsItem>();
            var ed = WsArr(WsPath(root, "productVariants.edges"));
            for (int i = 0; i < ed.Count; i++) {
                var n = WsPath(ed[i], "node") as Dictionary<string, object>;
                if (n == null) continue;
                var it = new WsItem();
                it.Key = WsStr(n, "id"); it.Sku = WsStr(n, "sku").Trim(); it.Codes = WsCodes(WsStr(n, "barcode")); it.Name = WsStr(n, "displayName");
                it.Extra = WsS(WsPath(n, "inventoryItem.id"));
                list.Add(it);
            }
            more = WsBool(WsPath(root, "productVariants.pageInfo") as Dictionary<string, object>, "hasNextPage");
            // The endCursor is stored even on the last page, and more tells the caller whether to
            // continue.
            b["cursor"] = WsS(WsPath(root, "productVariants.pageInfo.endCursor"));
            // The throttle wait happens here, capped at 10 seconds, before the page is returned.
            if (slow > 0) System.Threading.Thread.Sleep(Math.Min(slow, 10) * 1000);
            return list;
        }

        /// <summary>
        /// Reads 10 orders per call, sorted by update time. The query is limited to orders updated
        /// at or after WsMinus1s(cursor), and st["page"] holds the GraphQL cursor within that
        /// result set. It returns null with err set on any failed request. In that case st is left
        /// unchanged.
        /// </summary>
        List<WsOrder> ShopifyPull(WsConn c, Dictionary<string, object> st, out string err, out int slow) {
            string cur = WsStr(st, "cursor");
            string after = WsStr(st, "page");
            string q = cur.Length > 0 ? "updated_at:>='" + WsMinus1s(cur) + "'" : "";
            Dictionary<string, object> root = ShopifyGql(c, "query($q:String,$after:String){ orders(first:" + 10 + ", sortKey:UPDATED_AT, query:$q, after:$after){ edges{ node{ id name createdAt updatedAt cancelledAt displayFinancialStatus totalPriceSet{ shopMoney{ amount } } totalRefundedSet{ shopMoney{ amount } } refunds(first:20){ id } lineItems(first:20){ pageInfo{ hasNextPage endCursor } edges{ node{ id name sku quantity currentQuantity variant{ id sku barcode } originalUnitPriceSet{ shopMoney{ amount } } } } } } } pageInfo{ hasNextPage endCursor } } }", "{\"q\":" + (q.Length > 0 ? JsonQuote(q) : "null") + ",\"after\":" + (after.Length > 0 ? JsonQuote(after) : "null") + "}", out err, out slow);
            if (root == null) return null;
            string baseline = WsStr(st, "baseline");
            var list = new List<WsOrder>();
            string maxMod = "";
            var orders = WsArr(WsPath(root, "orders.edges"));
            for (int i = 0; i < orders.Count; i++) {
                var od = WsPath(orders[i], "node") as Dictionary<string, object>;
                if (od == null) continue;
                var w = new WsOrder();
                w.Id = WsStr(od, "id"); w.Number = WsStr(od, "name");
                string fin = WsStr(od, "displayFinancialStatus").ToUpperInvariant();
                w.Status = fin;
                w.Cancelled = WsStr(od, "cancelledAt").Length > 0;
                // An order is Sold unless it is cancelled or its financial status is PENDING,
                // EXPIRED or VOIDED. Cancellation overrides the reported status.
                w.Sold = !w.Cancelled && fin != "PENDING" && fin != "EXPIRED" && fin != "VOIDED";
                if (w.Cancelled) w.Status = "CANCELLED";
                string created = WsStr(od, "createdAt");
                // ISO timestamps compare correctly as ordinal strings. An empty baseline marks no
                // order Old.
                w.Old = baseline.Length > 0 && string.CompareOrdinal(created, baseline) <= 0;
                w.Total = WsD(WsPath(od, "totalPriceSet.shopMoney.amount")); w.Modified = WsStr(od, "updatedAt");
                var refundsList = WsArr(WsGet(od, "refunds"));
                w.RefundN = refundsList.Count;
                if (WsPath(od, "totalRefundedSet.shopMoney.amount") != null) w.RefundAmt = WsD(WsPath(od, "totalRefundedSet.shopMoney.amount"));
                maxMod = WsMaxStr(maxMod, w.Modified);
                bool ratesOk = ShopifyAddLines(w, WsArr(WsPath(od, "lineItems.edges")));
                // Extra line pages are fetched only for orders that are not Old: up to 20 more
                // requests of 50 lines each after the first 20.
                if (WsBool(WsPath(od, "lineItems.pageInfo") as Dictionary<string, object>, "hasNextPage") && !w.Old) {
                    string ic = WsS(WsPath(od, "lineItems.pageInfo.endCursor"));
                    for (int p = 0; p < 20 && ic.Length > 0; p++) {
                        Dictionary<string, object> r2 = ShopifyGql(c, "query($id:ID!,$a:String){ order(id:$id){ lineItems(first:50, after:$a){ pageInfo{ hasNextPage endCursor } edges{ node{ id name sku quantity currentQuantity variant{ id sku barcode } originalUnitPriceSet{ shopMoney{ amount } } } } } } }", "{\"id\":" + JsonQuote(w.Id) + ",\"a\":" + JsonQuote(ic) + "}", out err, out int s2);
                        // A failure on any line page drops the whole pull, so no cursor moves and
                        // the batch is retried in full.
                        if (r2 == null) return null;
                        if (!ShopifyAddLines(w, WsArr(WsPath(r2, "order.lineItems.edges")))) ratesOk = false;
                        ic = WsBool(WsPath(r2, "order.lineItems.pageInfo") as Dictionary<string, object>, "hasNextPage") ? WsS(WsPath(r2, "order.lineItems.pageInfo.endCursor")) : "";
                        if (s2 > slow) slow = s2;
                    }
                }
                // An empty Refunded map is attached only when every line carried currentQuantity.
                // Otherwise Refunded is left unset here.
                if (ratesOk) w.Refunded = new Dictionary<string, double>(StringComparer.Ordinal);
                list.Add(w);
            }
            bool hasNext = WsBool(WsPath(root, "orders.pageInfo") as Dictionary<string, object>, "hasNextPage");
            // The endCursor is passed only while more pages remain. Otherwise an empty page cursor
            // is passed along with the newest update time seen.
            lock (_wsLock) WsAdvance(st, hasNext, maxMod, hasNext ? WsS(WsPath(root, "orders.pageInfo.endCursor")) : "");
            return list;
        }

        // Returns false when a line lacks currentQuantity and the ordered quantity had to be used.
        static bool ShopifyAddLines(WsOrder w, List<object> edges) {
            bool ok = true;
            for (int i = 0; i < edges.Count; i++) {
                var n = WsPath(edges[i], "node") as Dictionary<string, object>;
                if (n == null) continue;
                var ln = new WsLine();
                ln.LineId = WsStr(n, "id");
                ln.RemoteKey = WsS(WsPath(n, "variant.id"));
                string vs = WsS(WsPath(n, "variant.sku")).Trim();
                // The variant's SKU takes precedence over the SKU stored on the line.
                ln.Sku = vs.Length > 0 ? vs : WsStr(n, "sku").Trim();
                ln.Codes = WsCodes(WsS(WsPath(n, "variant.barcode")));
                ln.Name = WsStr(n, "name");
                if (WsGet(n, "currentQuantity") != null) ln.Qty = WsNum(n, "currentQuantity");
                else { ln.Qty = WsNum(n, "quantity"); ok = false; }
                ln.Unit = WsD(WsPath(n, "originalUnitPriceSet.shopMoney.amount"));
                w.Lines.Add(ln);
            }
            return ok;
        }

        /// <summary>
        /// Sums refunded units per order line gid across up to 20 refunds of 50 lines each. Lines
        /// with no id or a zero quantity are skipped.
        /// </summary>
        Dictionary<string, double> ShopifyRefundLines(WsConn c, string orderGid, out string err) {
            Dictionary<string, object> root = ShopifyGql(c, "query($id:ID!){ order(id:$id){ refunds(first:20){ refundLineItems(first:50){ edges{ node{ quantity lineItem{ id } } } } } } }", "{\"id\":" + JsonQuote(orderGid) + "}", out err, out int slow);
            if (root == null) return null;
            var res = new Dictionary<string, double>(StringComparer.Ordinal);
            var refunds = WsArr(WsPath(root, "order.refunds"));
            for (int i = 0; i < refunds.Count; i++) {
                var rli = WsArr(WsPath(refunds[i], "refundLineItems.edges"));
                for (int j = 0; j < rli.Count; j++) {
                    var nd = WsPath(rli[j], "node") as Dictionary<string, object>;
                    string id = WsS(WsPath(nd, "lineItem.id")); double q = Math.Abs(WsNum(nd, "quantity"));
                    if (id.Length == 0 || q <= 0) continue;
                    double prev; res.TryGetValue(id, out prev); res[id] = prev + q;
                }
            }
            return res;
        }

        bool[] ShopifyPush(WsConn c, Dictionary<string, object> st, List<string> keys, List<Dictionary<string, object>> ents, List<double> qty, out string err, ref int slow) {
            err = "";
            // The location comes from the connection if set, then from the locId cached in st. If
            // neither exists, the first location is queried and cached in st.
            string loc = c.Location;
            if (loc.Length == 0) lock (_wsLock) loc = WsStr(st, "locId");
            if (loc.Length == 0) {
                Dictionary<string, object> lroot = ShopifyGql(c, "{ locations(first:1){ edges{ node{ id } } } }", null, out err, out int slow1);
                if (lroot == null) return null;
                var ls = WsArr(WsPath(lroot, "locations.edges"));
                if (ls.Count == 0) { err = "location"; return null; }
                loc = WsS(WsPath(ls[0], "node.id"));
                lock (_wsLock) st["locId"] = loc;
            }
            // From 2026-04 on, changeFromQuantity replaces ignoreCompareQuantity.
            string ver = ShopifyVerOf(c.Base);
            var res = new bool[keys.Count];
            var idxs = new List<int>();
            var sb = new StringBuilder();
            bool newCorr = ShopifyVerAtLeast(ver, "2026-04");
            for (int i = 0; i < keys.Count; i++) {
                // Rows without an inventory item id in ents[i]["x"] are not sent and stay false.
                string item = WsStr(ents[i], "x"); if (item.Length == 0) continue;
                if (idxs.Count > 0) sb.Append(',');
                sb.Append("{\"inventoryItemId\":").Append(JsonQuote(item)).Append(",\"locationId\":").Append(JsonQuote(loc));
                // The quantity is truncated to a whole number, so 4.9 is sent as 4.
                sb.Append(",\"quantity\":").Append((long)qty[i]);
                if (newCorr) sb.Append(",\"changeFromQuantity\":null");
                sb.Append('}');
                idxs.Add(i);
            }
            // With nothing to send, every row is false and err stays empty.
            if (idxs.Count == 0) return res;
            Dictionary<string, object> root;
            int slow2;
            // Each call uses a new GUID as the idempotency key, so a repeated call is treated as a
            // separate change.
            if (newCorr)
                root = ShopifyGql(c, "mutation($input: InventorySetQuantitiesInput!, $k: String!){ inventorySetQuantities(input:$input) @idempotent(key:$k){ userErrors{ field message } } }", "{\"input\":{\"name\":\"available\",\"reason\":\"correction\",\"quantities\":[" + sb.ToString() + "]},\"k\":" + JsonQuote(Guid.NewGuid().ToString("N")) + "}", out err, out slow2);
            else
                root = ShopifyGql(c, "mutation($input: InventorySetQuantitiesInput!){ inventorySetQuantities(input:$input){ userErrors{ field message } } }", "{\"input\":{\"name\":\"available\",\"reason\":\"correction\",\"ignoreCompareQuantity\":true,\"quantities\":[" + sb.ToString() + "]}}", out err, out slow2);
            if (slow2 > slow) slow = slow2;
            if (root == null) return null;
            var bad = new HashSet<int>();
            bool unattributed = false;
            var ues = WsArr(WsPath(root, "inventorySetQuantities.userErrors"));
            for (int i = 0; i < ues.Count; i++) {
                var u = ues[i] as Dictionary<string, object>;
                var fl = WsArr(WsGet(u, "field"));
                int idx = -1;
                // userErrors field paths look like ["input","quantities","2",...]. The number
                // after "quantities" is a position in the sent list, which idxs maps back to a key
                // index.
                for (int j = 0; j + 1 < fl.Count; j++) if (WsS(fl[j]) == "quantities") { int.TryParse(WsS(fl[j + 1]), out idx); break; }
                if (idx >= 0 && idx < idxs.Count) bad.Add(idx);
                else unattributed = true;
                if (err.Length == 0) err = "push: " + WsStr(u, "message");
            }
            // Any error that cannot be tied to a row marks every sent row as failed. err keeps
            // only the first error message.
            for (int i = 0; i < idxs.Count; i++) res[idxs[i]] = !unattributed && !bad.Contains(i);
            return res;
        }
    }
}

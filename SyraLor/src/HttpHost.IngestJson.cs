using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns the product object with stockShop, stock and stockWarehouse taken from the index
        /// entry found by barcode or id, and with stockSet removed. Empty input and deleted
        /// tombstones come back unchanged. When no index entry is found, only stockSet is dropped
        /// and any pushed stock values stay as they were.
        /// </summary>
        string PutIndexStock(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return obj;
            // A deleted flag written as a bare true or 1 marks a tombstone, and no stock fields
            // are written onto it.
            string deleted = ShopTicketSync.JsonBare(obj, "deleted");
            if (deleted == "true" || deleted == "1") return obj;

            string bc = ShopTicketSync.JsonStr(obj, "barcode");
            // The id is read as a bare token first and then as a quoted string, so both 42 and
            // "42" reach IndexStockProd.
            string id = ShopTicketSync.JsonBare(obj, "id");
            if (id.Length == 0) id = ShopTicketSync.JsonStr(obj, "id");

            ProdLite lite = IndexStockProd(bc, id);
            if (lite == null) return DropJsonObjectKey(obj, "stockSet");

            // Both stockShop and stock carry the shop quantity. For example, StockShop 5 and
            // StockWh 12 give stockShop 5, stock 5 and stockWarehouse 12.
            string shop = NumInv(lite.StockShop);
            string wh = NumInv(lite.StockWh);
            obj = PutJsonNumber(obj, "stockShop", shop);
            obj = PutJsonNumber(obj, "stock", shop);
            obj = PutJsonNumber(obj, "stockWarehouse", wh);
            return DropJsonObjectKey(obj, "stockSet");
        }

        /// <summary>
        /// Turns the items of each sale into stock patch rows built with ProdLiteStockPatchJson
        /// from the indexed product. A later item for the same product overwrites the earlier row
        /// in place, so the list holds one row per product in first-seen order. Sales whose items
        /// can't be read are skipped because the exception is caught.
        /// </summary>
        List<string> IndexStockRows(List<string> sales)
        {
            var outL = new List<string>();
            if (sales == null) return outL;
            for (int i = 0; i < sales.Count; i++)
            {
                List<string> items;
                // ObjectsInArray takes bytes, so each sale string is encoded as UTF-8 before its
                // items array is extracted.
                try { items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sales[i]), "items"); }
                catch { continue; }
                if (items == null) continue;
                for (int k = 0; k < items.Count; k++)
                {
                    string item = items[k];
                    string bc = PrinterBridge.JsonStr(item, "barcode");
                    string pid = ShopTicketSync.JsonBare(item, "product_id");
                    // product_id is preferred, and the item's own id is used only when product_id
                    // is absent.
                    if (pid.Length == 0) pid = ShopTicketSync.JsonBare(item, "id");
                    // An item with no barcode and no id, or with id "0", cannot be looked up, so
                    // it adds no row.
                    if (bc.Length == 0 && (pid.Length == 0 || pid == "0")) continue;
                    ProdLite lite = IndexStockProd(bc, pid);
                    if (lite == null) continue;
                    string row = ProdLiteStockPatchJson(lite);
                    // The duplicate search is a linear scan, so the cost grows with the square of
                    // the number of rows.
                    int dup = -1;
                    for (int d = 0; d < outL.Count; d++)
                        if (SameLiveProduct(outL[d], row)) { dup = d; break; }
                    if (dup >= 0) outL[dup] = row;
                    else outL.Add(row);
                }
            }
            return outL;
        }

        /// <summary>
        /// Copies the non-empty base rows, then merges each non-empty extra row, replacing a
        /// matching row in place or appending it. Extra rows win, and duplicates within extra also
        /// collapse. Example: stocks [A1,B] with extra [A2,C] gives [A2,B,C]. A null stocks list
        /// yields just the de-duplicated extras.
        /// </summary>
        static List<string> MergeStockRows(List<string> stocks, List<string> extra)
        {
            var outS = new List<string>();
            if (stocks != null)
                for (int i = 0; i < stocks.Count; i++)
                    if (!string.IsNullOrEmpty(stocks[i])) outS.Add(stocks[i]);
            if (extra == null) return outS;
            for (int i = 0; i < extra.Count; i++)
            {
                if (string.IsNullOrEmpty(extra[i])) continue;
                int dup = -1;
                for (int k = 0; k < outS.Count; k++)
                    if (SameLiveProduct(outS[k], extra[i])) { dup = k; break; }
                if (dup >= 0) outS[dup] = extra[i];
                else outS.Add(extra[i]);
            }
            return outS;
        }

        /// <summary>
        /// When any row in the batch is a supplier delete, the whole batch goes through
        /// ApplySupplierDeletesNow and is not merged. Otherwise the rows are merged into the store.
        /// </summary>
        void SlaveApplyPushedSuppliers(List<string> rows)
        {
            if (rows == null || rows.Count == 0) return;
            if (HasSupplierDelete(rows))
            {
                ApplySupplierDeletesNow(rows);
                return;
            }
            // snapSup starts null and is passed by ref; this method does not read its value after
            // the call.
            byte[] snapSup = null;
            MergeStoreSuppliersLocked(rows, ref snapSup);
        }

        /// <summary>
        /// Rewrites a pushed body so the server's stock figures take precedence. Product rows get
        /// index stock through PutIndexStock, and stock rows from deducted sales are merged into
        /// the stocks array, replacing conflicting pushed rows. An empty raw body is returned as
        /// is.
        /// </summary>
        string AuthoritativePushJson(string raw, List<string> products, List<string> stocks,
            List<string> deductedSales)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            // The copy of the product list is made only when the first product actually changes.
            // If none change, raw keeps its original text and the products array is not rewritten.
            if (products != null && products.Count > 0)
            {
                List<string> fixedProds = null;
                for (int i = 0; i < products.Count; i++)
                {
                    string p = products[i];
                    if (string.IsNullOrEmpty(p)) continue;
                    string f = PutIndexStock(p);
                    // String != compares contents, so a product that PutIndexStock left textually
                    // identical does not trigger a rewrite.
                    if (f != p)
                    {
                        if (fixedProds == null) fixedProds = new List<string>(products);
                        fixedProds[i] = f;
                    }
                }
                if (fixedProds != null)
                    raw = ReplaceIngestArrayJson(raw, "products", fixedProds);
            }
            // With no resolvable deducted-sale items, only the product fixes apply and the stocks
            // array is left as pushed.
            List<string> deductRows = IndexStockRows(deductedSales);
            if (deductRows.Count == 0) return raw;

            // Replace conflicting stock rows (not skip add — stale JS row would win in PutPushedStocks).
            var outS = new List<string>();
            // This follows the same replace-in-place rule as MergeStockRows, with the sale-derived
            // rows as the winning side.
            if (stocks != null)
                for (int i = 0; i < stocks.Count; i++)
                    if (!string.IsNullOrEmpty(stocks[i])) outS.Add(stocks[i]);
            for (int i = 0; i < deductRows.Count; i++)
            {
                int dup = -1;
                for (int k = 0; k < outS.Count; k++)
                    if (SameLiveProduct(outS[k], deductRows[i])) { dup = k; break; }
                if (dup >= 0) outS[dup] = deductRows[i];
                else outS.Add(deductRows[i]);
            }
            // FireDbOp may send a bare ticket object {ticket_number,items,...} without sales[] wrapper.
            // Wrap it in a sales[] object before adding stocks[].
            if (FindIngestArrayAt(raw, "stocks") < 0 && FindIngestArrayAt(raw, "sales") < 0
                && IsBareSaleJson(raw))
                raw = "{\"sales\":[" + raw.Trim() + "]}";
            // This replaces an existing stocks array or adds one before the closing brace. A
            // wrapped bare ticket becomes {"sales":[ticket],"stocks":[...]}.
            return EnsureIngestArrayJson(raw, "stocks", outS);
        }

        /// <summary>
        /// Treats text as a single bare ticket when it is an object containing a "ticket_number"
        /// key and none of heldTickets, heldVendorReturns or nextSeries, which are keys
        /// AttachLiveExtras writes into responses. These are plain substring checks, so a nested
        /// ticket_number also counts.
        /// </summary>
        static bool IsBareSaleJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            string t = json.Trim();
            if (!t.StartsWith("{")) return false;
            return t.IndexOf("\"ticket_number\"", StringComparison.Ordinal) >= 0
                && t.IndexOf("\"heldTickets\"", StringComparison.Ordinal) < 0
                && t.IndexOf("\"heldVendorReturns\"", StringComparison.Ordinal) < 0
                && t.IndexOf("\"nextSeries\"", StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Returns the index of the '[' for the first occurrence of the quoted key, matched
        /// case-insensitively, that is followed by optional whitespace, a colon and a '['.
        /// Occurrences without a colon, such as string values, or whose value is not an array are
        /// skipped. The search ignores nesting, so {"a":{"stocks":[1]}} still returns the inner
        /// '['. Returns -1 on empty input or when nothing matches.
        /// </summary>
        static int FindIngestArrayAt(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return -1;
            string pat = "\"" + key + "\"";
            int p = 0;
            while (p < json.Length)
            {
                int k = json.IndexOf(pat, p, StringComparison.OrdinalIgnoreCase);
                if (k < 0) return -1;
                int i = k + pat.Length;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                // The search resumes just past this occurrence, so a later key can still match.
                if (i >= json.Length || json[i] != ':') { p = k + pat.Length; continue; }
                i++;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] != '[') { p = k + pat.Length; continue; }
                return i;
            }
            return -1;
        }

        /// <summary>
        /// When the array exists, it is always replaced, even with an empty or null list, which
        /// writes []. Otherwise an array is added only when there are items and the text is one
        /// object with only whitespace outside its braces (a BOM is also allowed before the opening
        /// brace).
        /// </summary>
        static string EnsureIngestArrayJson(string json, string key, List<string> items)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return json;
            if (FindIngestArrayAt(json, key) >= 0) return ReplaceIngestArrayJson(json, key, items);
            if (items == null || items.Count == 0) return json;

            // The first '{' and last '}' bound the object. Any other leading or trailing text,
            // such as a top-level array, leaves the input unchanged.
            int end = json.LastIndexOf('}');
            int start = json.IndexOf('{');
            if (start < 0 || end <= start) return json;
            for (int i = 0; i < start; i++)
            {
                char ch = json[i];
                if (ch != ' ' && ch != '\t' && ch != '\n' && ch != '\r' && ch != '\uFEFF')
                    return json;
            }
            for (int k = end + 1; k < json.Length; k++)
            {
                char ch = json[k];
                if (ch != ' ' && ch != '\t' && ch != '\n' && ch != '\r') return json;
            }
            // Walks back over whitespace before the closing brace. If this lands on the opening
            // brace, the object is empty and no comma is written. For example, "{ }" becomes
            // {"stocks":[a] } and {"a":1} becomes {"a":1,"stocks":[a]}.
            int last = end - 1;
            while (last > start && (json[last] == ' ' || json[last] == '\t' || json[last] == '\n' || json[last] == '\r'))
                last--;
            bool empty = (last == start);
            var sb = new StringBuilder(json.Length + 64);
            sb.Append(json, 0, last + 1);
            if (!empty) sb.Append(',');
            sb.Append('"').Append(key).Append("\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(items[i]);
            }
            sb.Append(']');
            sb.Append(json, last + 1, json.Length - last - 1);
            return sb.ToString();
        }

        /// <summary>
        /// Removes the stock, stockShop, stockWarehouse and stockUpdatedAt members, then whatever
        /// DropCodeStockKeys removes. stockSet is not touched here.
        /// </summary>
        static string DropProductStockKeys(string obj)
        {
            obj = DropJsonObjectKey(obj, "stockShop");
            obj = DropJsonObjectKey(obj, "stockWarehouse");
            obj = DropJsonObjectKey(obj, "stockUpdatedAt");
            obj = DropJsonObjectKey(obj, "stock");
            obj = DropCodeStockKeys(obj);
            return obj;
        }

        /// <summary>
        /// Removes every member whose key matches case-insensitively, together with one
        /// neighbouring comma. After each cut the scan restarts at the cut point, so repeated keys
        /// are all removed. Only spaces and tabs may sit between the key and its colon; a line
        /// break there means the key is not matched.
        /// </summary>
        static string DropJsonObjectKey(string obj, string key)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return obj;
            string pat = "\"" + key + "\"";
            int pos = 0;
            while (pos < obj.Length)
            {
                int k = obj.IndexOf(pat, pos, StringComparison.OrdinalIgnoreCase);
                if (k < 0) return obj;
                int i = k + pat.Length;
                while (i < obj.Length && (obj[i] == ' ' || obj[i] == '\t')) i++;
                if (i >= obj.Length || obj[i] != ':') { pos = k + pat.Length; continue; }
                i++;
                while (i < obj.Length && (obj[i] == ' ' || obj[i] == '\t' || obj[i] == '\n' || obj[i] == '\r')) i++;
                // If SkipJsonValueAt does not advance, there is no readable value, and the text is
                // returned as it stands.
                int vEnd = SkipJsonValueAt(obj, i);
                if (vEnd <= i) return obj;

                int dropStart = k;
                int dropEnd = vEnd;
                // Member preceded by a comma (middle / last in object)
                int b = k - 1;
                while (b >= 0 && (obj[b] == ' ' || obj[b] == '\t' || obj[b] == '\n' || obj[b] == '\r')) b--;
                bool consumedComma = false;
                if (b >= 0 && obj[b] == ',')
                {
                    dropStart = b;
                    consumedComma = true;
                }
                // With no comma before, the member is first in the object, so a following comma is
                // taken instead. {"b":2,"a":1} becomes {"a":1}, and a sole member {"b":2} becomes
                // {}.
                if (!consumedComma)
                {
                    // First member: consume trailing comma after value
                    int a = dropEnd;
                    while (a < obj.Length && (obj[a] == ' ' || obj[a] == '\t')) a++;
                    if (a < obj.Length && obj[a] == ',') dropEnd = a + 1;
                }
                obj = obj.Substring(0, dropStart) + obj.Substring(dropEnd);
                pos = dropStart;
            }
            return obj;
        }

        /// <summary>
        /// Returns the index just past the JSON value starting at i. For a string, a backslash
        /// skips the next character, and an unterminated string runs to the end. Arrays go through
        /// SkipJsonArrayStr. Objects count brace depth, ignoring braces inside strings. Scalars end
        /// at a comma, a closing bracket or brace, or whitespace, so "true," gives i+4.
        /// Out-of-range input, or a position already on a delimiter, returns i unchanged.
        /// </summary>
        static int SkipJsonValueAt(string json, int i)
        {
            if (json == null || i < 0 || i >= json.Length) return i;
            char c = json[i];
            if (c == '"')
            {
                i++;
                while (i < json.Length)
                {
                    if (json[i] == '\\' && i + 1 < json.Length) { i += 2; continue; }
                    if (json[i] == '"') return i + 1;
                    i++;
                }
                return i;
            }
            if (c == '[') return SkipJsonArrayStr(json, i);
            if (c == '{')
            {
                int depth = 0;
                bool inStr = false, esc = false;
                for (; i < json.Length; i++)
                {
                    char ch = json[i];
                    if (inStr)
                    {
                        if (esc) { esc = false; continue; }
                        if (ch == '\\') { esc = true; continue; }
                        if (ch == '"') inStr = false;
                        continue;
                    }
                    if (ch == '"') { inStr = true; continue; }
                    if (ch == '{') depth++;
                    else if (ch == '}')
                    {
                        depth--;
                        if (depth == 0) return i + 1;
                    }
                }
                return i;
            }
            while (i < json.Length)
            {
                char ch = json[i];
                if (ch == ',' || ch == '}' || ch == ']' || ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n') break;
                i++;
            }
            return i;
        }

        /// <summary>
        /// Uses the same key search as FindIngestArrayAt, then swaps the whole bracketed text of
        /// the first matching array for the items joined by commas. A null list writes []. If no
        /// array key is found, the input is returned unchanged.
        /// </summary>
        static string ReplaceIngestArrayJson(string json, string key, List<string> items)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return json;
            string pat = "\"" + key + "\"";
            int p = 0;
            while (p < json.Length)
            {
                int k = json.IndexOf(pat, p, StringComparison.OrdinalIgnoreCase);
                if (k < 0) return json;
                int i = k + pat.Length;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] != ':') { p = k + pat.Length; continue; }
                i++;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] != '[') { p = k + pat.Length; continue; }
                int end = SkipJsonArrayStr(json, i);
                if (end <= i) return json;
                var sb = new StringBuilder();
                sb.Append('[');
                if (items != null)
                    for (int n = 0; n < items.Count; n++)
                    {
                        if (n > 0) sb.Append(',');
                        sb.Append(items[n]);
                    }
                sb.Append(']');
                return json.Substring(0, i) + sb.ToString() + json.Substring(end);
            }
            return json;
        }

        /// <summary>
        /// Empties the first "stocks" array. 8 is the length of the quoted key. The cut starts at
        /// the key itself, so "Stocks" : [1,2] becomes "stocks":[], with the key lower-cased and
        /// the spacing removed.
        /// </summary>
        static string DropIngestStocksJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            int p = 0;
            while (p < json.Length)
            {
                int k = json.IndexOf("\"stocks\"", p, StringComparison.OrdinalIgnoreCase);
                if (k < 0) return json;
                int i = k + 8;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] != ':') { p = k + 8; continue; }
                i++;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] != '[') { p = k + 8; continue; }
                int end = SkipJsonArrayStr(json, i);
                if (end <= i) return json;
                return json.Substring(0, k) + "\"stocks\":[]" + json.Substring(end);
            }
            return json;
        }

        // Skip '[' ... ']' with nested braces/strings
        static int SkipJsonArrayStr(string json, int i)
        {
            // Only square brackets affect the depth, and brackets inside strings are ignored.
            // Returns i unchanged when not on '[', and json.Length when the brackets never
            // balance.
            if (json == null || i < 0 || i >= json.Length || json[i] != '[') return i;
            int depth = 0;
            bool inStr = false, esc = false;
            for (; i < json.Length; i++)
            {
                char ch = json[i];
                if (inStr)
                {
                    if (esc) { esc = false; continue; }
                    if (ch == '\\') { esc = true; continue; }
                    if (ch == '"') inStr = false;
                    continue;
                }
                if (ch == '"') { inStr = true; continue; }
                if (ch == '[') depth++;
                else if (ch == ']')
                {
                    depth--;
                    if (depth == 0) return i + 1;
                }
            }
            return i;
        }

        /// <summary>Keep only deleted tombstone rows from a full product snapshot.</summary>
        static List<string> KeepDeletedProducts(List<string> products)
        {
            // Returns the original row strings whose deleted member is a bare true or 1, the same
            // test PutIndexStock uses. A null list gives an empty result.
            var outL = new List<string>();
            if (products == null) return outL;
            for (int i = 0; i < products.Count; i++)
            {
                string obj = products[i];
                if (string.IsNullOrEmpty(obj)) continue;
                string del = ShopTicketSync.JsonBare(obj, "deleted");
                if (del == "true" || del == "1") outL.Add(obj);
            }
            return outL;
        }

        /// <summary>
        /// With no request there are no seq, epoch or cold-resync parameters, so this builds the
        /// snapshot form without liveEpoch or liveSeq.
        /// </summary>
        string AttachLiveExtras(string salesJson)
        {
            return AttachLiveExtras(salesJson, null);
        }

        /// <summary>
        /// Appends live data members to a sales JSON object. Query seq or epoch selects delta mode,
        /// built from notes newer than sinceSeq. Query rseq or rs=1 marks a cold POS pull, which
        /// gets a snapshot plus resync fields and the current sequence. Without any of these, a
        /// plain snapshot is used. Lists are copied under _liveLock, and everything slower runs
        /// outside it on the copies.
        /// </summary>
        string AttachLiveExtras(string salesJson, HttpReq req)
        {
            bool useSeq = false;
            long sinceSeq = 0;
            string srvEpoch = "";
            bool posCold = false;
            long posColdSeq = 0;
            string posColdEpoch = "";
            string resync = "";
            if (req != null)
            {
                // An rseq value that can't be parsed leaves posColdSeq at 0, but it still marks
                // the pull as cold.
                string rq = QueryVal(req.Path, "rseq");
                posColdEpoch = QueryVal(req.Path, "repoch");
                if (rq.Length > 0 || QueryVal(req.Path, "rs") == "1")
                {
                    posCold = true;
                    long.TryParse(rq, out posColdSeq);
                }
            }
            if (req != null)
            {
                string q = QueryVal(req.Path, "seq");
                srvEpoch = QueryVal(req.Path, "epoch");
                // An epoch without seq still selects delta mode, with sinceSeq 0.
                if (q.Length > 0 || srvEpoch.Length > 0)
                {
                    useSeq = true;
                    long.TryParse(q, out sinceSeq);
                }
            }

            List<string> deltaProducts = null, catalog = null, suppliers = null, stocks, vouchers;
            var noteCust = new List<string>();
            var noteStock = new List<string>();
            long noteSeq = 0;
            string nEpoch = "";
            List<string> extraVendorRetns = new List<string>();
            List<string> extraInvoices = new List<string>();
            // Copy under lock
            List<string> recent, live;
            lock (_liveLock)
            {
                // CopyLiveNotesLocked fills the products, catalog, suppliers, customers and stock
                // lists with notes after sinceSeq, and returns the sequence to report back.
                if (useSeq)
                {
                    deltaProducts = new List<string>();
                    catalog = new List<string>();
                    suppliers = new List<string>();
                    resync = LiveResyncFieldsLocked(srvEpoch, sinceSeq);
                    noteSeq = CopyLiveNotesLocked(sinceSeq, srvEpoch,
                        deltaProducts, catalog, suppliers, noteCust, noteStock);
                    nEpoch = _liveEpoch ?? "";
                }
                else
                {
                    // Snapshot mode prefers the _recent lists when they hold rows, and falls back
                    // to the full _live lists otherwise.
                    deltaProducts = _recentProducts.Count > 0
                        ? new List<string>(_recentProducts)
                        : new List<string>(_liveProducts);
                    catalog = _recentCatalog.Count > 0
                        ? new List<string>(_recentCatalog)
                        : new List<string>(_liveCatalog);
                    suppliers = _recentSuppliers.Count > 0
                        ? new List<string>(_recentSuppliers)
                        : new List<string>(_liveSuppliers);
                    // A cold pull gets resync fields and the current _liveNoteSeq, so the client
                    // has a sequence and epoch for its next delta request.
                    if (posCold)
                    {
                        resync = LiveResyncFieldsLocked(posColdEpoch, posColdSeq);
                        noteSeq = _liveNoteSeq;
                        nEpoch = _liveEpoch ?? "";
                    }
                }
                // Recent and live stock rows, vouchers, vendor returns and invoices are copied in
                // every mode, not only in snapshot mode.
                recent = new List<string>(_recentStocks);
                live = new List<string>(_liveStocks);
                vouchers = _recentVouchers.Count > 0
                    ? new List<string>(_recentVouchers)
                    : new List<string>(_liveVouchers);
                extraVendorRetns = new List<string>(_liveVendorReturns);
                extraInvoices = new List<string>(_liveInvoices);
            }
            if (!useSeq && catalog.Count == 0)
            {
                // Cold grid only: sidecar catalog must not ride on useSeq delta pulls.
                try
                {
                    // The catalog is read from the catalog store file with each row's image member
                    // removed. Any failure is swallowed and leaves the catalog empty.
                    byte[] cb = ReadBytesOrNull(CatalogStoreFile());
                    if (cb != null)
                    {
                        catalog = ShopTicketSync.ObjectsInArray(cb, "catalog");
                        for (int i = 0; i < catalog.Count; i++)
                            catalog[i] = DropJsonObjectKey(catalog[i], "image");
                    }
                }
                catch { }
            }
            // Pull-time stock union: note stock rows join the live rows.
            if (noteStock.Count > 0)
            {
                // Note stock rows are appended after the live rows before UnionLiveStockRows
                // combines them with the recent rows.
                var mergeS = new List<string>(live.Count + noteStock.Count);
                mergeS.AddRange(live);
                mergeS.AddRange(noteStock);
                live = mergeS;
            }
            stocks = UnionLiveStockRows(recent, live);
            // A failure leaves deltaProducts as it was copied.
            try { deltaProducts = RowsWithIndexStock(deltaProducts); }
            catch { }

            // Stock rows for items in the outgoing sales are added to the stocks list. A failure
            // leaves the list as built so far.
            try { AppendSaleItemStocks(stocks, salesJson); }
            catch { }

            // Each boot fragment is fetched separately. A failure yields an empty string, which
            // omits that key from the response.
            string heldJson = "";
            try { heldJson = HeldTicketsBootJson(); }
            catch { heldJson = ""; }
            string heldVendorRetJson = "";
            try { heldVendorRetJson = HeldVendorReturnsBootJson(); }
            catch { heldVendorRetJson = ""; }
            string seriesJson = "";
            try { seriesJson = SeriesBootJson(); }
            catch { seriesJson = ""; }

            // Customers may arrive by async push only (IDB demand / 200ms drain); never return early.
            if (!useSeq && !posCold && noteCust.Count == 0
                && deltaProducts.Count == 0 && catalog.Count == 0
                && suppliers.Count == 0 && stocks.Count == 0 && vouchers.Count == 0
                && extraVendorRetns.Count == 0
                && extraInvoices.Count == 0 && string.IsNullOrEmpty(heldJson)
                && string.IsNullOrEmpty(heldVendorRetJson)
                && string.IsNullOrEmpty(seriesJson))
                return salesJson;

            // Delta and cold pulls always get a body, even with no sales, so that liveEpoch and
            // liveSeq are always sent.
            if (string.IsNullOrEmpty(salesJson)) salesJson = "{\"ok\":true,\"sales\":[],\"n\":0}";

            var sb = new StringBuilder(salesJson);
            // The final '}' is removed and each member is appended with a leading comma. salesJson
            // therefore needs to end in '}' and already hold at least one member, as the default
            // {"ok":true,...} does.
            if (sb.Length > 0 && sb[sb.Length - 1] == '}') sb.Length -= 1;

            // Each array key is written only when its list has rows.
            if (deltaProducts.Count > 0)
            {
                sb.Append(",\"products\":[");
                for (int i = 0; i < deltaProducts.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(deltaProducts[i]);
                }
                sb.Append(']');
            }
            if (catalog.Count > 0)
            {
                sb.Append(",\"catalog\":[");
                for (int i = 0; i < catalog.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(catalog[i]);
                }
                sb.Append(']');
            }
            if (suppliers.Count > 0)
            {
                sb.Append(",\"suppliers\":[");
                for (int i = 0; i < suppliers.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(suppliers[i]);
                }
                sb.Append(']');
            }
            if (noteCust.Count > 0)
            {
                sb.Append(",\"customers\":[");
                for (int i = 0; i < noteCust.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(noteCust[i]);
                }
                sb.Append(']');
            }
            if (stocks.Count > 0)
            {
                sb.Append(",\"stocks\":[");
                for (int i = 0; i < stocks.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(stocks[i]);
                }
                sb.Append(']');
            }
            if (vouchers.Count > 0)
            {
                sb.Append(",\"vouchers\":[");
                for (int i = 0; i < vouchers.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(vouchers[i]);
                }
                sb.Append(']');
            }
            // No key when empty — else React replaces local vendor returns with [].
            if (extraVendorRetns.Count > 0)
            {
                sb.Append(",\"vendorReturns\":[");
                for (int i = 0; i < extraVendorRetns.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(extraVendorRetns[i]);
                }
                sb.Append(']');
            }
            // Held tickets, held vendor returns and series are inserted as raw JSON values,
            // exactly as their boot methods returned them.
            if (!string.IsNullOrEmpty(heldJson))
            {
                sb.Append(",\"heldTickets\":");
                sb.Append(heldJson);
            }
            if (!string.IsNullOrEmpty(heldVendorRetJson))
            {
                sb.Append(",\"heldVendorReturns\":");
                sb.Append(heldVendorRetJson);
            }
            if (extraInvoices.Count > 0)
            {
                sb.Append(",\"invoices\":[");
                for (int i = 0; i < extraInvoices.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(extraInvoices[i]);
                }
                sb.Append(']');
            }
            if (!string.IsNullOrEmpty(seriesJson))
            {
                sb.Append(",\"nextSeries\":");
                sb.Append(seriesJson);
            }
            if (useSeq || posCold)
            {
                // The epoch is quoted with JsonQuote and the sequence is formatted in invariant
                // culture. The resync fragment from LiveResyncFieldsLocked is appended as is after
                // them.
                sb.Append(",\"liveEpoch\":").Append(JsonQuote(nEpoch));
                sb.Append(",\"liveSeq\":").Append(noteSeq.ToString(CultureInfo.InvariantCulture));
                sb.Append(resync);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Serves recent sales. A valid from or to date, all=1/true, or a count n above
        /// ProdCodeMaxLen with no dates hands off to HandleRecentSalesRange. Otherwise the response
        /// comes from the in-memory cache or list and goes through RecentSalesRes. n defaults to
        /// 40, and after defaults to 0 when it is absent or unparseable.
        /// </summary>
        HttpRes HandleRecentSales(HttpReq req)
        {
            int n = 40;
            int nq;
            if (int.TryParse(QueryVal(req != null ? req.Path : "", "n"), out nq)) n = nq;
            long after = 0;
            long.TryParse(QueryVal(req != null ? req.Path : "", "after"), out after);
            // A YmdQuery result of exactly 10 characters is taken as a usable date bound.
            string fromQ = YmdQuery(QueryVal(req != null ? req.Path : "", "from"));
            string toQ = YmdQuery(QueryVal(req != null ? req.Path : "", "to"));
            string allQ = QueryVal(req != null ? req.Path : "", "all");
            bool wantAll = allQ == "1" || string.Equals(allQ, "true", StringComparison.OrdinalIgnoreCase)
                || (fromQ.Length != 10 && toQ.Length != 10 && n > ProdCodeMaxLen);
            if (fromQ.Length == 10 || toQ.Length == 10 || wantAll)
            {
                string slowQ = QueryVal(req != null ? req.Path : "", "slow");
                bool slow = slowQ == "1" || string.Equals(slowQ, "true", StringComparison.OrdinalIgnoreCase);
                // An all-request without dates clears both bounds and swaps n for the RangeListCap
                // limit, which is given 100000.
                if (wantAll && fromQ.Length != 10 && toQ.Length != 10)
                {
                    fromQ = "";
                    toQ = "";
                    n = ShopTicketSync.RangeListCap("", "", 100000);
                }
                return HandleRecentSalesRange(fromQ, toQ, n, slow);
            }

            // Prefill reads the in-memory ticket list; sales-*.json is the IDB mirror — the
            // pre-pull workSet cache must not shadow a live push.
            string json = null;
            lock (_liveLock)
            {
                // The cached bytes serve only requests with no after value and n within
                // ProdCodeMaxLen. Other requests are built from _recentSalesList with n and after.
                if (_recentSalesFromDisk)
                {
                    if (_recentSalesCache != null && after <= 0 && n <= ProdCodeMaxLen)
                        json = Encoding.UTF8.GetString(_recentSalesCache);
                    else if (_recentSalesList.Count > 0)
                        json = ShopTicketSync.RecentSalesJsonFromList(_recentSalesList, n, after);
                }
            }
            if (json == null)
            {
                // EnsureRecentSalesCache runs outside the lock, and the same cache-or-list choice
                // is then retried under it.
                EnsureRecentSalesCache();
                lock (_liveLock)
                {
                    if (after <= 0 && n <= ProdCodeMaxLen && _recentSalesCache != null)
                        json = Encoding.UTF8.GetString(_recentSalesCache);
                    else if (_recentSalesList.Count > 0)
                        json = ShopTicketSync.RecentSalesJsonFromList(_recentSalesList, n, after);
                }
            }
            // When both sources are empty, an empty sales object is returned.
            if (json == null) json = "{\"ok\":true,\"sales\":[],\"n\":0}";
            return RecentSalesRes(req, json);
        }

        /// <summary>
        /// Builds the final response in a fixed order: live extras first, then the gap-fill page,
        /// then customers for remote guests. Each optional step swallows its own failure.
        /// </summary>
        HttpRes RecentSalesRes(HttpReq req, string salesJson)
        {
            string combined = AttachLiveExtras(salesJson, req);
            List<string> fill = null;
            try { fill = TakeGapFillPage(req); }
            catch { fill = null; }
            if (fill != null && fill.Count > 0)
                combined = AppendGapFillJson(combined, fill);
            // Guest mirror: customers not on Live bulk (PULL FIRST). Loopback skips this walk.
            string cust = QueryVal(req != null ? req.Path : "", "cust");
            // Customers are added only when cust is 1 or true and the caller is not loopback. A
            // null request skips this step.
            if (cust == "1" || string.Equals(cust, "true", StringComparison.OrdinalIgnoreCase))
            {
                if (req != null && !IsLoopbackIp(req.RemoteIp))
                {
                    try
                    {
                        string cj = CustomersBootJson();
                        combined = SpliceCustomersBoot(combined, cj);
                    }
                    catch { }
                }
            }
            return Json(200, combined);
        }

        /// <summary>
        /// Splices the members of a braced boot object in front of the final '}' of json. For
        /// example, {"ok":true} with {"customers":[c]} gives {"ok":true,"customers":[c]}. A boot
        /// that is not braced, or that has nothing inside its braces, leaves json unchanged. The
        /// added leading comma requires json to already hold a member.
        /// </summary>
        static string SpliceCustomersBoot(string json, string boot)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(boot)) return json;
            string t = boot.Trim();
            if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}') return json;
            t = t.Substring(1, t.Length - 2);
            if (t.Length == 0) return json;
            int end = json.LastIndexOf('}');
            if (end < 0) return json;
            return json.Substring(0, end) + "," + t + json.Substring(end);
        }

        static string AppendGapFillJson(string json, List<string> fill)
        {
            if (fill == null || fill.Count == 0) return json;
            // An empty json starts as {"ok":true}. The text always ends with "]}", whether or not
            // a brace was removed first.
            if (string.IsNullOrEmpty(json)) json = "{\"ok\":true}";
            var sb = new StringBuilder(json);
            if (sb.Length > 0 && sb[sb.Length - 1] == '}') sb.Length -= 1;
            sb.Append(",\"fillProducts\":[");
            for (int i = 0; i < fill.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(fill[i]);
            }
            sb.Append("]}");
            return sb.ToString();
        }

        static bool ProductsAreGapFill(List<string> products)
        {
            // Returns true only when there is at least one non-empty row and every non-empty row
            // passes IsGapFill. ["",g] gives true, while an empty list or an all-empty list gives
            // false.
            if (products == null || products.Count == 0) return false;
            int n = 0;
            for (int i = 0; i < products.Count; i++)
            {
                string o = products[i];
                if (string.IsNullOrEmpty(o)) continue;
                n++;
                if (!ShopTicketSync.IsGapFill(o)) return false;
            }
            return n > 0;
        }

        /// <summary>Gap-fill rows missing from disk/RAM — disk only, no fillProducts boot.</summary>
        List<string> GapFillRowsToWrite(List<string> products)
        {
            // Returns null, not an empty list, when nothing needs writing. Each row is checked
            // under _prodIdxLock with GapFillRowNeedsDiskLocked.
            if (products == null || products.Count == 0) return null;
            List<string> need = null;
            lock (_prodIdxLock)
            {
                for (int i = 0; i < products.Count; i++)
                {
                    string o = products[i];
                    if (string.IsNullOrEmpty(o) || !GapFillRowNeedsDiskLocked(o)) continue;
                    if (need == null) need = new List<string>();
                    need.Add(o);
                }
            }
            return need;
        }

        static bool GapTextDiff(string obj, string key, string have, bool allowEmpty)
        {
            // Returns false when the quoted key does not appear anywhere in obj, using a
            // case-insensitive substring test. A blank value also counts as no difference unless
            // allowEmpty is set. Otherwise the value is compared ordinally with have, where null
            // counts as "", so "Tea" against "tea" differs.
            if (string.IsNullOrEmpty(obj) || obj.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            string v = ShopTicketSync.JsonStr(obj, key);
            if (!allowEmpty && v.Trim().Length == 0) return false;
            return !string.Equals(v, have ?? "", StringComparison.Ordinal);
        }

        static bool GapObjNumDiff(string obj, string key, double have)
        {
            // A missing, empty, null or unparseable value counts as no difference. Values differ
            // only when they are at least 0.0001 apart, so 2.5 against 2.50005 is equal and 2.5
            // against 2.6 differs.
            if (string.IsNullOrEmpty(obj) || obj.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            string raw = ShopTicketSync.JsonBare(obj, key).Trim();
            if (raw.Length == 0 || raw == "null") return false;
            double v;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            return Math.Abs(v - have) >= 0.0001;
        }
    }
}

/*
 * Scans and edits large JSON documents held as UTF-8 bytes without parsing them into objects.
 * Sales arrays are walked one object at a time into a SupSalesAgg, either streamed from a file or
 * read from an in-memory array. Product objects have their "stockShop", "stock" and
 * "stockWarehouse" values rewritten by byte splicing inside the product's span, found by id or
 * barcode. Each patch returns a new array and moves an inclusive end offset `to` by the length
 * change, so callers must keep the returned array and later searches stay inside the same object.
 * Sale lines with no matching product are queued as capped messages under a lock, and
 * TakeStockSkips drains them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
namespace SyraLor {
    public static partial class ShopTicketSync {
        // ✅ Lee el archivo en streaming y emite cada venta a un SupSalesAgg (sin cargar todo en RAM).
        //    Devuelve true si encontró el array "sales".
        public static bool StreamSalesFileToSupAgg(string path, string dFrom, string dTo, SupSalesAgg a) {
            if (string.IsNullOrEmpty(path) || a == null || !File.Exists(path)) return false;
            // FileShare.ReadWrite | FileShare.Delete lets the file be opened even while another
            // handle is writing to it or deleting it.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024)) {
                // The 1 MiB buffer holds one read; obj gathers the bytes of the single sale object
                // that is open, which may span several reads.
                byte[] buf = new byte[1024 * 1024];
                MemoryStream obj = new MemoryStream(4096);
                int depth = 0;
                // depth counts open braces and brackets outside strings. With the root object at
                // depth 1, the "sales" array is at depth 2 and each sale object is at depth 3.
                bool inStr = false, esc = false, inSales = false, inObj = false, done = false;
                // lastKey holds the most recent string closed at depth 1 outside the sales array,
                // so a '[' right after "sales": can be recognised.
                StringBuilder curStr = null; string lastKey = "";
                bool salesFound = false;
                int n;
                while (!done && (n = fs.Read(buf, 0, buf.Length)) > 0) {
                    // When an object is already open from the previous buffer, its bytes continue
                    // at index 0 of this one; -1 means nothing here is pending.
                    int runStart = inObj ? 0 : -1; // inicio (en este buffer) del fragmento aún no acumulado
                    for (int i = 0; i < n; i++) {
                        byte b = buf[i];
                        if (inStr) {
                            if (curStr != null) { // estamos leyendo un valor de texto de primer nivel → capturarlo
                                // An escaped byte is appended as written, so a key containing
                                // escapes is compared in its raw form.
                                if (esc) { esc = false; curStr.Append((char)b); }
                                else if (b == (byte)'\\') esc = true;
                                else if (b == (byte)'"') { inStr = false; lastKey = curStr.ToString(); curStr = null; }
                                else curStr.Append((char)b);
                            } else { if (esc) esc = false; else if (b == (byte)'\\') esc = true; else if (b == (byte)'"') inStr = false; }
                            continue;
                        }
                        // Strings are captured only at depth 1 outside the sales array; all other
                        // strings are skipped byte by byte, so braces inside them never change
                        // depth.
                        if (b == (byte)'"') { inStr = true; esc = false; if (depth == 1 && !inSales) curStr = new StringBuilder(); continue; }
                        if (b == (byte)'{' || b == (byte)'[') {
                            depth++;
                            // Only the first array whose preceding top-level string is "sales" is
                            // used; later "sales" arrays are ignored because salesFound stays
                            // true.
                            if (b == (byte)'[' && depth == 2 && !salesFound && lastKey == "sales") { inSales = true; salesFound = true; }
                            else if (b == (byte)'{' && inSales && depth == 3) { inObj = true; runStart = i; }
                        } else if (b == (byte)'}' || b == (byte)']') {
                            depth--;
                            // A '}' that brings depth back to 2 closes a sale object. Its last
                            // fragment is appended, the bytes are copied out and obj is cleared
                            // for the next sale.
                            if (inObj && depth == 2 && b == (byte)'}') {
                                obj.Write(buf, runStart, i - runStart + 1);
                                byte[] ob = obj.ToArray(); obj.SetLength(0); inObj = false; runStart = -1;
                                // The end offset is inclusive, so a 120-byte object is passed as
                                // 0..119.
                                AddSaleBytesToSupAgg(ob, 0, ob.Length - 1, dFrom, dTo, a);
                            } else if (inSales && depth == 1 && b == (byte)']') { inSales = false; done = true; break; }
                        }
                    }
                    // Example: an object opens at byte 1048570 of a full buffer, so bytes
                    // 1048570..1048575 (6 bytes) are stored here. The next buffer then adds bytes
                    // 0..i once the closing brace is found.
                    if (inObj && runStart >= 0 && !done) obj.Write(buf, runStart, n - runStart);
                }
                // This is true once the array opened, even if it was empty or the file ended
                // before its ']'.
                return salesFound;
            }
        }
        // ✅ Recorre los objetos del array "sales" de un JSON en BYTES (mete cada venta en el agregado por fecha).
        public static void SalesBytesToSupAgg(byte[] file, string dFrom, string dTo, SupSalesAgg a) {
            if (file == null || a == null) return;
            // FindSalesArrayOpen returns the offset of the array's '[' or a negative value when
            // the array is absent.
            int arr = FindSalesArrayOpen(file);
            if (arr < 0) return;
            int i = SkipWs(file, arr + 1);
            int guard = 0;
            // The guard caps the loop at two million passes so malformed input cannot loop
            // forever.
            while (i < file.Length && guard < 2000000) {
                guard++;
                i = SkipWs(file, i);
                if (i >= file.Length) break;
                byte c = file[i];
                if (c == (byte)']') return;
                if (c == (byte)',') { i++; continue; }
                // Any element that is not an object ends the walk, as does an object that
                // MatchObject cannot close.
                if (c != (byte)'{') return;
                int end = MatchObject(file, i);
                if (end < 0) return;
                // MatchObject gives the inclusive index of the closing brace, which is passed as
                // the end of the sale.
                AddSaleBytesToSupAgg(file, i, end, dFrom, dTo, a);
                i = end + 1;
            }
        }
        /// <summary>
        /// Writes value as raw text, with no quoting. `to` bounds the search for the field and
        /// comes back moved by the length change.
        /// </summary>
        public static byte[] PatchObjectNumber(byte[] obj, string field, string value, ref int to) {
            if (obj == null) return obj;
            return PatchFieldValue(obj, 0, ref to, field, value);
        }
        public static byte[] PatchObjectString(byte[] obj, string field, string value, ref int to) {
            if (obj == null || value == null) return obj;
            // Only backslashes and double quotes are escaped before quoting. Control characters
            // are written unchanged; JsonQuote handles those.
            return PatchFieldValue(obj, 0, ref to, field, "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        }
        public static byte[] PatchObjectAbsStock(byte[] obj, string shop, string wh) {
            if (obj == null || obj.Length < 2) return obj;
            // The whole object is the range, ending at its last byte.
            int to = obj.Length - 1;
            return SetAbsStockInRange(obj, 0, to, shop, wh);
        }
        /// <summary>
        /// Applies stock lines one at a time, and each line rescans and re-allocates the whole
        /// file. A line whose product is not found is skipped, and the array comes back unchanged
        /// when nothing matches.
        /// </summary>
        public static byte[] ApplyStocks(byte[] file, List<string> stockJsons) {
            if (file == null || stockJsons == null || stockJsons.Count == 0) return file;
            for (int ni = 0; ni < stockJsons.Count; ni++) {
                string sj = stockJsons[ni];
                if (string.IsNullOrEmpty(sj)) continue;
                // The id is the first non-empty result of JsonBare and then JsonStr on "id",
                // falling back to the same pair on "product_id".
                string id = JsonBare(sj, "id"); if (id.Length == 0) id = JsonStr(sj, "id");
                if (id.Length == 0) id = JsonBare(sj, "product_id"); if (id.Length == 0) id = JsonStr(sj, "product_id");
                string barcode = JsonStr(sj, "barcode");
                int ps, pe;
                // The id lookup is tried first; the barcode lookup runs only when it fails, and
                // either one fills ps/pe.
                bool found = FindProductSpanById(file, id, out ps, out pe) || FindProductSpanByBarcode(file, barcode, out ps, out pe);
                if (!found) continue;
                string shop = JsonBare(sj, "stockShop");
                // "stock" stands in for "stockShop" when the line lacks it; an empty warehouse
                // leaves stockWarehouse untouched.
                if (shop.Length == 0) shop = JsonBare(sj, "stock");
                string wh = JsonBare(sj, "stockWarehouse");
                file = SetAbsStockInRange(file, ps, pe, shop, wh);
            }
            return file;
        }
        public static byte[] ApplyStocksBatch(byte[] file, List<string> stockJsons) {
            if (file == null || stockJsons == null || stockJsons.Count == 0) return file;
            // With fewer than four lines, building the index costs more than rescanning, so the
            // simple path is used.
            if (stockJsons.Count < 4) return ApplyStocks(file, stockJsons);
            var starts = new List<int>(); var ends = new List<int>();
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byBc = new Dictionary<string, int>(StringComparer.Ordinal);
            // Indexes every product span once. When an id or barcode repeats, the first product
            // holding it keeps the entry.
            ForEachProduct(file, (s, e) => {
                int k = starts.Count; starts.Add(s); ends.Add(e);
                string pid = SpanIdValue(file, s, e);
                if (pid.Length > 0 && !byId.ContainsKey(pid)) byId[pid] = k;
                string pbc = SpanBarcodeValue(file, s, e);
                if (pbc.Length > 0 && !byBc.ContainsKey(pbc)) byBc[pbc] = k;
            });
            // If no product spans were reported, the per-line search is used instead.
            if (starts.Count == 0) return ApplyStocks(file, stockJsons);
            var match = new Dictionary<int, int>(); // span index -> stockJsons index
            for (int ni = 0; ni < stockJsons.Count; ni++) {
                string sj = stockJsons[ni];
                if (string.IsNullOrEmpty(sj)) continue;
                string id = JsonBare(sj, "id"); if (id.Length == 0) id = JsonStr(sj, "id");
                if (id.Length == 0) id = JsonBare(sj, "product_id"); if (id.Length == 0) id = JsonStr(sj, "product_id");
                string bc = JsonStr(sj, "barcode");
                int k = -1;
                // An id of "0" is never looked up here. When several lines hit the same product,
                // the last one wins, because match[k] is overwritten.
                if ((id.Length > 0 && id != "0" && byId.TryGetValue(id, out k)) || (bc.Length > 0 && byBc.TryGetValue(bc, out k))) match[k] = ni;
            }
            if (match.Count == 0) return file;
            // The copy below needs spans in ascending file order. Sorting by index gives that as
            // long as ForEachProduct reports products in file order.
            var spans = new List<int>(match.Keys); spans.Sort();
            MemoryStream o = new MemoryStream(file.Length + 4096);
            int prev = 0; bool any = false;
            for (int q = 0; q < spans.Count; q++) {
                int k = spans[q]; int ps = starts[k], pe = ends[k];
                string sj = stockJsons[match[k]];
                string shop = JsonBare(sj, "stockShop"); if (shop.Length == 0) shop = JsonBare(sj, "stock");
                string wh = JsonBare(sj, "stockWarehouse");
                // Each span is patched on its own copy, so length changes in one product never
                // shift the offsets stored for the others.
                byte[] sp = new byte[pe - ps + 1]; Buffer.BlockCopy(file, ps, sp, 0, sp.Length);
                byte[] np = SetAbsStockInRange(sp, 0, sp.Length - 1, shop, wh);
                if (np == null) np = sp;
                if (!any) { if (np.Length != sp.Length || !BytesEqual(np, sp)) any = true; }
                // Writes the untouched gap before the span, then the patched span. Example: in a
                // 100-byte file where span 10..29 grows by 2 bytes, the output is bytes 0..9, then
                // 22 patched bytes, then bytes 30..99, for 102 bytes in all.
                o.Write(file, prev, ps - prev); o.Write(np, 0, np.Length);
                prev = pe + 1;
            }
            // If no span actually changed, the original array is returned and the buffered copy is
            // discarded.
            if (!any) return file;
            o.Write(file, prev, file.Length - prev);
            return o.ToArray();
        }
        static bool BytesEqual(byte[] x, byte[] y) {
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }
        /// <summary>
        /// Reads the value of the first "id" key anywhere in the span, nested objects included. The
        /// quoted pattern cannot match inside "product_id".
        /// </summary>
        static string SpanIdValue(byte[] d, int a, int b) {
            int vs = SpanKeyValueStart(d, a, b, "\"id\"");
            if (vs < 0) return "";
            int ve;
            // A quoted value runs to the next quote, with no escape handling. An unclosed quote
            // within the span yields "".
            if (d[vs] == (byte)'"') { int x = vs + 1; ve = x; while (ve <= b && d[ve] != (byte)'"') ve++; if (ve > b) return ""; return System.Text.Encoding.UTF8.GetString(d, x, ve - x); }
            // An unquoted value runs up to the first comma, '}' or whitespace byte.
            int y = vs; ve = vs; while (ve <= b && d[ve] != (byte)',' && d[ve] != (byte)'}' && d[ve] != (byte)' ' && d[ve] != (byte)'\r' && d[ve] != (byte)'\n' && d[ve] != (byte)'\t') ve++;
            if (ve <= y) return ""; return System.Text.Encoding.UTF8.GetString(d, y, ve - y);
        }
        static string SpanBarcodeValue(byte[] d, int a, int b) {
            int vs = SpanKeyValueStart(d, a, b, "\"barcode\"");
            // Only a quoted barcode is accepted; numbers or null yield "".
            if (vs < 0 || d[vs] != (byte)'"') return "";
            int x = vs + 1, ve = x;
            while (ve <= b && d[ve] != (byte)'"') ve++;
            if (ve > b) return "";
            return System.Text.Encoding.UTF8.GetString(d, x, ve - x);
        }
        /// <summary>
        /// Returns the offset of the first value byte after quotedKey and a colon, or -1. Only
        /// spaces and tabs may surround the colon; a newline there makes that occurrence be
        /// skipped.
        /// </summary>
        static int SpanKeyValueStart(byte[] d, int a, int b, string quotedKey) {
            byte[] key = System.Text.Encoding.ASCII.GetBytes(quotedKey);
            for (int i = a; i <= b - key.Length; i++) {
                int j = 0; while (j < key.Length && d[i + j] == key[j]) j++;
                if (j != key.Length) continue;
                int v = i + key.Length;
                while (v <= b && (d[v] == (byte)' ' || d[v] == (byte)'\t')) v++;
                if (v > b || d[v] != (byte)':') continue;
                v++;
                while (v <= b && (d[v] == (byte)' ' || d[v] == (byte)'\t')) v++;
                return v <= b ? v : -1;
            }
            return -1;
        }
        static byte[] SetAbsStockInRange(byte[] data, int from, int to, string shop, string wh) {
            if (data == null) return data;
            // A shop value is written to both "stockShop" and "stock", and only to fields that
            // already exist. `to` moves after each patch so the next search still ends at the
            // product's last byte.
            if (shop != null && shop.Length > 0) {
                data = PatchFieldValue(data, from, ref to, "stockShop", shop);
                data = PatchFieldValue(data, from, ref to, "stock", shop);
            }
            if (wh != null && wh.Length > 0) data = PatchFieldValue(data, from, ref to, "stockWarehouse", wh);
            return data;
        }
        /// <summary>
        /// For each new sale, the quantities of its items are gathered per product span in a
        /// SaleSpanNet, which then rewrites the file once. Items that cannot be placed are recorded
        /// through NoteStockSkip.
        /// </summary>
        public static byte[] ApplyNewSaleItemStocks(byte[] file, List<string> newSales) {
            if (file == null || newSales == null || newSales.Count == 0) return file;
            for (int ni = 0; ni < newSales.Count; ni++) {
                string s = newSales[ni];
                if (string.IsNullOrEmpty(s)) continue;
                List<string> items = ObjectsInArray(Encoding.UTF8.GetBytes(s), "items");
                SaleSpanNet net = new SaleSpanNet();
                for (int ii = 0; ii < items.Count; ii++) {
                    string item = items[ii];
                    string id = JsonBare(item, "product_id"); if (id.Length == 0) id = JsonStr(item, "product_id");
                    string barcode = JsonStr(item, "barcode");
                    // A line needs either a real id (not empty or "0") or a barcode to be placed.
                    if ((id.Length == 0 || id == "0") && barcode.Length == 0) continue;
                    string qs = JsonBare(item, "quantity");
                    double q;
                    // Quantities that fail invariant-culture parsing, or that are zero, change
                    // nothing and are skipped silently.
                    if (!double.TryParse(qs, NumberStyles.Float, CultureInfo.InvariantCulture, out q) || q == 0) continue;
                    int vs, ve;
                    if (!FindSaleLineProductSpan(file, item, id, barcode, out vs, out ve)) {
                        NoteStockSkip("sale=" + JsonStr(s, "ticket_number") + " uid=" + JsonStr(s, "uid") +
                            " product_id=" + id + " barcode=" + barcode + " name=" + JsonStr(item, "product_name") + " qty=" + qs);
                        continue;
                    }
                    net.Add(vs, ve, q);
                    // The quantity goes to both the net and HttpHost.CodeStockBootNote unchanged,
                    // sign included.
                    HttpHost.CodeStockBootNote(id, barcode, JsonStr(item, "code"), q);
                }
                file = net.Apply(file);
            }
            return file;
        }
        static void NoteStockSkip(string msg) {
            lock (_stockSkipLock) {
                // At most 400 messages are kept; any further ones are dropped until TakeStockSkips
                // empties the list.
                if (_stockSkips.Count < 400) _stockSkips.Add(msg);
            }
        }
        public static List<string> TakeStockSkips() {
            lock (_stockSkipLock) {
                // Returns null rather than an empty list. Otherwise the whole list is handed over
                // and a fresh one replaces it, all under the lock.
                if (_stockSkips.Count == 0) return null;
                List<string> o = _stockSkips;
                _stockSkips = new List<string>();
                return o;
            }
        }
        /// <summary>
        /// A span found by id is used only if SaleLineMatchesSpan accepts it. Otherwise the barcode
        /// lookup is tried and checked the same way, so an id that points at an unrelated product
        /// is not used.
        /// </summary>
        static bool FindSaleLineProductSpan(byte[] data, string item, string id, string barcode, out int start, out int end) {
            barcode = (barcode ?? "").Trim();
            int fs, fe;
            if (FindProductSpanById(data, id, out fs, out fe) && SaleLineMatchesSpan(data, fs, fe, item, barcode)) { start = fs; end = fe; return true; }
            if (barcode.Length > 0 && FindProductSpanByBarcode(data, barcode, out fs, out fe)
                && SaleLineMatchesSpan(data, fs, fe, item, barcode)) { start = fs; end = fe; return true; }
            start = -1; end = -1; return false;
        }
        static bool SaleLineMatchesSpan(byte[] data, int start, int end, string item, string barcode) {
            string pbc = JsonStrRange(data, start, end, "barcode").Trim();
            // With a sale-line barcode, the product must have the same barcode or shortCode,
            // ignoring case and surrounding spaces. For "ABC1", a product with barcode "" and
            // shortCode "abc1" matches.
            if (barcode.Length > 0) {
                if (string.Equals(pbc, barcode, StringComparison.OrdinalIgnoreCase)) return true;
                string psc = JsonStrRange(data, start, end, "shortCode").Trim();
                return psc.Length > 0 && string.Equals(psc, barcode, StringComparison.OrdinalIgnoreCase);
            }
            // Without a sale-line barcode, a product that has no barcode is accepted as is. One
            // that has a barcode must pass the name check.
            if (pbc.Length == 0) return true;
            return SaleLineNameMatches(item, new string[] {
                JsonStrRange(data, start, end, "name"),
                JsonStrRange(data, start, end, "nameEs"),
                JsonStrRange(data, start, end, "nameCa"),
                JsonStrRange(data, start, end, "nameZh")
            });
        }
        /// <summary>
        /// True when any trimmed item name equals any trimmed product name, ignoring case, or when
        /// the item carries no name at all. Example: item "Pan " matches product name "pan", but
        /// item "Pan" does not match names "" and "Bread".
        /// </summary>
        public static bool SaleLineNameMatches(string item, string[] names) {
            string[] its = new string[] { JsonStr(item, "product_name"), JsonStr(item, "product_name_es"), JsonStr(item, "product_name_ca"), JsonStr(item, "name") };
            bool sawItemName = false;
            for (int ni = 0; ni < its.Length; ni++) {
                string nm = (its[ni] ?? "").Trim();
                if (nm.Length == 0) continue;
                sawItemName = true;
                for (int pi = 0; pi < names.Length; pi++)
                    if (string.Equals(nm, (names[pi] ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return !sawItemName;
        }
        static byte[] AddProductShopStock(byte[] data, string id, string barcode, double delta) {
            if (data == null || delta == 0) return data;
            int rs, re;
            // The id lookup is tried first and the barcode lookup second; when neither finds a
            // span, the data is returned unchanged.
            if (!FindProductSpanById(data, id, out rs, out re) && !FindProductSpanByBarcode(data, barcode, out rs, out re)) return data;
            return AddStockInRange(data, rs, re, delta);
        }
        static bool FindField(byte[] data, int from, int to, string field, out int at, out string pat) {
            // The pattern is the quoted name followed directly by ':', so whitespace before the
            // colon is not found, and "stock" does not match "stockShop". Only the first
            // occurrence at or after `from` counts, and only its start must lie at or before `to`.
            pat = "\"" + field + "\":";
            at = IndexOf(data, pat, from);
            return at >= 0 && at <= to;
        }
        static string FormatStockNum(double n) {
            // Values within 1e-7 of a whole number print as integers, so 3.00000001 becomes "3".
            // Otherwise SmQty.Num is used when SmQty.On is set, and if not, at most two decimals
            // are kept, for example 0.3333 becomes "0.33".
            if (Math.Abs(n - Math.Truncate(n)) < 1e-7) return ((long)n).ToString(CultureInfo.InvariantCulture);
            if (SmQty.On) return SmQty.Num(n);
            return n.ToString("0.##", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Replaces the half-open byte range [vs, ve) with the UTF-8 value, treating null as empty.
        /// Replacing "12" at 5..7 with "7" shrinks the array by one byte.
        /// </summary>
        static byte[] ReplaceRange(byte[] data, int vs, int ve, string value) {
            byte[] vb = Encoding.UTF8.GetBytes(value == null ? "" : value);
            byte[] o = new byte[data.Length - (ve - vs) + vb.Length];
            Buffer.BlockCopy(data, 0, o, 0, vs);
            Buffer.BlockCopy(vb, 0, o, vs, vb.Length);
            Buffer.BlockCopy(data, ve, o, vs + vb.Length, data.Length - ve);
            return o;
        }
        /// <summary>
        /// Returns the index just past the value that starts at i, after whitespace. A string ends
        /// after its closing quote, with escapes skipped in pairs. An unclosed object or array
        /// returns its opening index, so it counts as having zero length. A scalar ends at a
        /// delimiter or whitespace.
        /// </summary>
        static int SkipJsonValue(byte[] data, int i) {
            if (data == null) return i;
            i = SkipWs(data, i);
            if (i >= data.Length) return i;
            byte c = data[i];
            if (c == (byte)'"') {
                i++;
                while (i < data.Length) {
                    if (data[i] == (byte)'\\' && i + 1 < data.Length) { i += 2; continue; }
                    if (data[i] == (byte)'"') return i + 1;
                    i++;
                }
                // An unterminated string runs to the end of the data.
                return i;
            }
            if (c == (byte)'{') { int o = MatchObject(data, i); return o >= 0 ? o + 1 : i; }
            if (c == (byte)'[') { int x = MatchBracket(data, i); return x >= 0 ? x + 1 : i; }
            while (i < data.Length) {
                byte b = data[i];
                if (b == (byte)',' || b == (byte)'}' || b == (byte)']' || b == (byte)' ' || b == (byte)'\n' || b == (byte)'\r' || b == (byte)'\t') break;
                i++;
            }
            return i;
        }
        /// <summary>
        /// This is the string version of SkipJsonValue. It matches brackets itself, counting only
        /// the same kind as the opener and ignoring any inside strings, and returns the string's
        /// length when the value never closes.
        /// </summary>
        static int SkipJsonValueStr(string json, int i) {
            if (json == null) return i;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
            if (i >= json.Length) return i;
            char c = json[i];
            if (c == '"') {
                i++;
                while (i < json.Length) {
                    if (json[i] == '\\' && i + 1 < json.Length) { i += 2; continue; }
                    if (json[i] == '"') return i + 1;
                    i++;
                }
                return i;
            }
            if (c == '{' || c == '[') {
                char open = c, close = c == '{' ? '}' : ']';
                int depth = 0; bool inStr = false; bool esc = false;
                for (; i < json.Length; i++) {
                    char ch = json[i];
                    if (inStr) {
                        if (esc) { esc = false; continue; }
                        if (ch == '\\') { esc = true; continue; }
                        if (ch == '"') inStr = false;
                        continue;
                    }
                    if (ch == '"') { inStr = true; continue; }
                    if (ch == open) depth++;
                    else if (ch == close) { depth--; if (depth == 0) return i + 1; }
                }
                return i;
            }
            while (i < json.Length) {
                char ch = json[i];
                if (ch == ',' || ch == '}' || ch == ']' || ch == ' ' || ch == '\n' || ch == '\r' || ch == '\t') break;
                i++;
            }
            return i;
        }
        static byte[] PatchFieldValue(byte[] data, int from, ref int to, string field, string value) {
            return PatchFieldValue(data, from, ref to, field, value, false);
        }
        /// <summary>
        /// With insertIfMissing set, a missing field is added just before the object's last '}' at
        /// or before `to`, with a leading comma unless the object is empty. If the range does not
        /// end in '}', nothing changes.
        /// </summary>
        static byte[] PatchFieldValue(byte[] data, int from, ref int to, string field, string value, bool insertIfMissing) {
            if (data == null || string.IsNullOrEmpty(field) || value == null) return data;
            int at; string pat;
            if (!FindField(data, from, to, field, out at, out pat)) {
                if (!insertIfMissing) return data;
                int end = to;
                while (end > from && (data[end] == (byte)' ' || data[end] == (byte)'\n' || data[end] == (byte)'\r' || data[end] == (byte)'\t')) end--;
                if (end <= from || data[end] != (byte)'}') return data;
                bool innerEmpty = true;
                // The bytes 32, 10, 13 and 9 are space, LF, CR and tab; anything else means the
                // object already has members.
                for (int t = from + 1; t < end; t++) { byte bx = data[t]; if (bx != 32 && bx != 10 && bx != 13 && bx != 9) { innerEmpty = false; break; } }
                string piece = (innerEmpty ? "\"" + field + "\":" + value : ",\"" + field + "\":" + value);
                byte[] ins = System.Text.Encoding.UTF8.GetBytes(piece);
                data = Splice(data, end, ins);
                to = to + ins.Length;
                return data;
            }
            // The old value runs from the first non-space byte after the pattern to the end given
            // by SkipJsonValue. The new text replaces it raw, so string values must arrive already
            // quoted.
            int vs = SkipWs(data, at + pat.Length);
            int ve = SkipJsonValue(data, vs);
            if (ve < vs) ve = vs;
            byte[] vb = Encoding.UTF8.GetBytes(value);
            // Example: "stock":12 patched with "7" gives delta -1, so `to` moves one byte left and
            // keeps pointing at the same closing byte.
            int delta = vb.Length - (ve - vs);
            byte[] o = new byte[data.Length - (ve - vs) + vb.Length];
            Buffer.BlockCopy(data, 0, o, 0, vs);
            Buffer.BlockCopy(vb, 0, o, vs, vb.Length);
            Buffer.BlockCopy(data, ve, o, vs + vb.Length, data.Length - ve);
            to = to + delta;
            return o;
        }
        static byte[] AddStockInRange(byte[] data, int from, int to, double delta) {
            int at; string pat;
            // "stockShop" is preferred; "stock" is used only when there is no stockShop field in
            // range.
            if (!FindField(data, from, to, "stockShop", out at, out pat) && !FindField(data, from, to, "stock", out at, out pat)) return data;
            int vs = SkipWs(data, at + pat.Length);
            int ve = vs;
            while (ve < data.Length && ((data[ve] >= (byte)'0' && data[ve] <= (byte)'9') || data[ve] == (byte)'-' || data[ve] == (byte)'.')) ve++;
            string v = System.Text.Encoding.ASCII.GetString(data, vs, ve - vs);
            double cur;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out cur)) cur = 0;
            // Example: a stock of 5 with delta -2 gives 3, which then passes through
            // HttpHost.StockFloor before being formatted.
            cur = HttpHost.StockFloor(cur + delta);
            string ns = FormatStockNum(cur);
            int shift = ns.Length - (ve - vs);
            data = ReplaceRange(data, vs, ve, ns);
            to = to + shift;
            // When stockShop was the field updated, the same text is copied into "stock" so the
            // two agree. `to` was shifted first so that search still ends inside the product.
            if (pat.IndexOf("stockShop", StringComparison.Ordinal) >= 0) data = PatchFieldValue(data, from, ref to, "stock", ns);
            return data;
        }
        // ✅ Escribe un array miembro ("customers"/"products") en BYTES a un stream.
        public static void WriteMemberArray(byte[] json, string key, Stream dest) {
            byte[] empty = Encoding.UTF8.GetBytes("[]");
            if (dest == null) return;
            if (json == null || string.IsNullOrEmpty(key)) { dest.Write(empty, 0, empty.Length); return; }
            int arr = FindArrayOpen(json, key);
            if (arr < 0) { dest.Write(empty, 0, empty.Length); return; }
            int to = MatchBracket(json, arr);
            if (to < arr) { dest.Write(empty, 0, empty.Length); return; }
            dest.Write(json, arr, to - arr + 1);
        }
        // ✅ Recorre en BYTES los objetos del array "<key>" y les da el texto un objeto a la vez.
        public static void ForEachObjectInArray(byte[] json, string key, Action<string> fn, int max) {
            if (json == null || fn == null || string.IsNullOrEmpty(key)) return;
            int arr = FindArrayOpen(json, key);
            if (arr < 0) return;
            int i = SkipWs(json, arr + 1);
            int n = 0, guard = 0;
            while (i < json.Length && guard < 2000000) {
                guard++;
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] == (byte)']') break;
                if (json[i] == (byte)',') { i++; continue; }
                // The walk stops at the first element that is not an object; the remaining
                // elements are never visited.
                if (json[i] != (byte)'{') break;
                int to = MatchObject(json, i);
                if (to < 0) break;
                fn.Invoke(Encoding.UTF8.GetString(json, i, to - i + 1));
                n++;
                if (max > 0 && n >= max) break;
                i = to + 1;
            }
        }
        /// <summary>
        /// Collects each object element as UTF-8 text, stopping at the first non-object element.
        /// The guard allows 200,000 passes, fewer than the streaming walkers.
        /// </summary>
        public static List<string> ObjectsInArray(byte[] json, string key) {
            List<string> o = new List<string>();
            if (json == null) return o;
            int arr = FindArrayOpen(json, key);
            if (arr < 0) return o;
            int i = SkipWs(json, arr + 1);
            int guard = 0;
            while (i < json.Length && guard < 200000) {
                guard++;
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] == (byte)']') break;
                if (json[i] == (byte)',') { i++; continue; }
                if (json[i] != (byte)'{') break;
                int to = MatchObject(json, i);
                if (to < 0) break;
                o.Add(Encoding.UTF8.GetString(json, i, to - i + 1));
                i = to + 1;
            }
            return o;
        }
        /// <summary>
        /// starts and ends receive the inclusive byte offsets of each object, in step with the
        /// returned list; either list may be null.
        /// </summary>
        public static List<string> ObjectsInArrayWithPos(byte[] json, string key, List<int> starts, List<int> ends) {
            List<string> o = new List<string>();
            if (json == null) return o;
            int arr = FindArrayOpen(json, key);
            if (arr < 0) return o;
            int i = SkipWs(json, arr + 1);
            int guard = 0;
            while (i < json.Length && guard < 200000) {
                guard++;
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] == (byte)']') break;
                if (json[i] == (byte)',') { i++; continue; }
                if (json[i] != (byte)'{') break;
                int to = MatchObject(json, i);
                if (to < 0) break;
                o.Add(Encoding.UTF8.GetString(json, i, to - i + 1));
                if (starts != null) starts.Add(i);
                if (ends != null) ends.Add(to);
                i = to + 1;
            }
            return o;
        }
        /// <summary>
        /// Decodes each string element in order and stops at the first element that is not a
        /// string.
        /// </summary>
        public static List<string> StringsInArray(byte[] json, string key) {
            List<string> o = new List<string>();
            if (json == null || string.IsNullOrEmpty(key)) return o;
            int arr = FindArrayOpen(json, key);
            if (arr < 0) return o;
            int i = SkipWs(json, arr + 1);
            int guard = 0;
            while (i < json.Length && guard < 200000) {
                guard++;
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] == (byte)']') break;
                if (json[i] == (byte)',') { i++; continue; }
                if (json[i] != (byte)'"') break;
                int end;
                string s = DecodeJsonString(json, i, out end);
                o.Add(s);
                // end is the closing quote, so the scan resumes just after it.
                i = end + 1;
            }
            return o;
        }
        public static string JsonQuote(string s) { return "\"" + JsonEscFull(s) + "\""; }
        static string JsonEscFull(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Decodes the string that starts at openQuote, reporting its closing quote through
        /// endQuote. Unescaped runs are decoded as UTF-8 in chunks; escapes are handled one at a
        /// time.
        /// </summary>
        static string DecodeJsonString(byte[] d, int openQuote, out int endQuote) {
            endQuote = openQuote;
            if (d == null || openQuote < 0 || openQuote >= d.Length || d[openQuote] != (byte)'"') return "";
            StringBuilder sb = new StringBuilder();
            int p = openQuote + 1;
            while (p < d.Length) {
                byte b = d[p];
                if (b == (byte)'"') { endQuote = p; return sb.ToString(); }
                if (b == (byte)'\\' && p + 1 < d.Length) {
                    byte c = d[p + 1];
                    if (c == (byte)'u' && p + 5 < d.Length) {
                        int cu = Hex4(d, p + 2);
                        if (cu >= 0) { sb.Append((char)cu); p += 6; continue; }
                    }
                    if (c == (byte)'n') sb.Append('\n');
                    else if (c == (byte)'r') sb.Append('\r');
                    else if (c == (byte)'t') sb.Append('\t');
                    else if (c == (byte)'"') sb.Append('"');
                    else if (c == (byte)'\\') sb.Append('\\');
                    else if (c == (byte)'/') sb.Append('/');
                    else sb.Append((char)c);
                    p += 2;
                    continue;
                }
                int start = p;
                while (p < d.Length && d[p] != (byte)'\\' && d[p] != (byte)'"') p++;
                if (p > start) sb.Append(Encoding.UTF8.GetString(d, start, p - start));
            }
            // Without a closing quote, endQuote points at the last byte and the text decoded so
            // far is returned.
            endQuote = d.Length - 1;
            return sb.ToString();
        }
        /// <summary>
        /// Reads four hex digits of either case into a value from 0 to 65535, for example "00e9"
        /// gives 233. It returns -1 on a non-hex digit or when the data ends first.
        /// </summary>
        static int Hex4(byte[] d, int i) {
            int cu = 0;
            for (int k = 0; k < 4; k++) {
                if (i + k >= d.Length) return -1;
                byte h = d[i + k];
                int v;
                if (h >= (byte)'0' && h <= (byte)'9') v = h - (byte)'0';
                else if (h >= (byte)'a' && h <= (byte)'f') v = h - (byte)'a' + 10;
                else if (h >= (byte)'A' && h <= (byte)'F') v = h - (byte)'A' + 10;
                else return -1;
                cu = (cu << 4) + v;
            }
            return cu;
        }
    }
}

/*
 * Merges incoming JSON deltas for sales, vouchers, products, suppliers and catalog entries into
 * one JSON document held as UTF-8 bytes. It edits the document by splicing bytes into, or out of,
 * the relevant top-level array rather than parsing it whole. Each byte[] method takes a list of
 * JSON object strings and reads the few fields it needs with light string scanners. It then
 * returns the document to use next, so callers chain the result into the next call. Most paths
 * return the very same array reference when nothing changes. Products are matched by uid, id or
 * barcode, closed vouchers resist reopening, and catalog keys honour a record of deleted ("gone")
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public static partial class ShopTicketSync
    {
        public const int BulkProductUpsertMin = 8;

        /// <summary>
        /// Inserts new sale objects at the front of the "sales" array. A sale is skipped when it
        /// has no uid, when it repeats a uid seen earlier in the same list, or when ContainsUid
        /// finds its uid in the document. Nothing is ever replaced, so a sale already on file stays
        /// as stored.
        /// </summary>
        public static byte[] InsertSales(byte[] file, List<string> saleJsons)
        {
            // Null or empty input returns the document reference unchanged.
            if (file == null || saleJsons == null || saleJsons.Count == 0) return file;
            var filtered = new List<string>();
            var incUids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < saleJsons.Count; i++)
            {
                string obj = saleJsons[i];
                if (String.IsNullOrEmpty(obj)) continue;
                string uid = JsonStr(obj, "uid");
                if (uid.Length == 0) continue;
                // incUids catches repeats inside this batch, and ContainsUid catches uids already
                // on file. For example, the list [A uid "7", B uid "7"] keeps only A.
                if (incUids.Contains(uid) || ContainsUid(file, uid)) continue;
                incUids.Add(uid);
                filtered.Add(obj);
            }
            // When every sale was filtered out, the same reference comes back and no bytes are
            // copied.
            if (filtered.Count == 0) return file;
            // If FindArrayOpen fails, a raw search for the literal text "sales":[ is tried
            // instead. With idx 10, adding the 8-byte length of "sales": gives 18, which is the
            // '[' itself.
            int open = FindArrayOpen(file, "sales");
            if (open < 0)
            {
                int idx = IndexOf(file, "\"sales\":[", 0);
                if (idx >= 0) open = idx + "\"sales\":".Length;
            }
            // Without a sales array the document is returned unchanged and the filtered sales are
            // dropped.
            if (open < 0) return file;
            // insAt is the first non-whitespace byte after '['. That byte is '{' when the array
            // has rows and ']' when it is empty.
            int insAt = SkipWs(file, open + 1);
            var sb = new StringBuilder();
            for (int i = 0; i < filtered.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(filtered[i]);
            }
            // A separating comma is needed only when an existing object follows. For example,
            // [{old}] with two new sales becomes [new1,new2,{old}], while [] becomes [new1,new2].
            if (insAt < file.Length && file[insAt] == '{') sb.Append(',');
            return Splice(file, insAt, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Upserts vouchers keyed by code or uid, and skips any entry that has neither. An open
        /// incoming voucher never overwrites a stored closed one. A closed incoming voucher is
        /// refused when the stored one was closed by a different sale or device. Every other entry
        /// goes through UpsertArrayObject, which writes it into the "vouchers" array.
        /// </summary>
        public static byte[] UpsertVouchers(byte[] file, List<string> list)
        {
            if (file == null || list == null || list.Count == 0) return file;
            List<string> vchList = null;
            for (int i = 0; i < list.Count; i++)
            {
                string v = list[i];
                if (String.IsNullOrEmpty(v)) continue;
                string code = JsonStr(v, "code");
                string uid = JsonStr(v, "uid");
                if (code.Length == 0 && uid.Length == 0) continue;
                bool incomingClosed = VoucherClosed(v);
                // The stored voucher list is parsed lazily, only when an entry actually needs it.
                if (vchList == null) vchList = ObjectsInArray(file, "vouchers");
                // This check stops a late "open" copy from reopening a voucher that is already
                // used or closed on file.
                if (!incomingClosed && VoucherClosedIn(vchList, code, uid)) continue;
                if (incomingClosed)
                {
                    if (vchList == null) vchList = ObjectsInArray(file, "vouchers");
                    // When the closures conflict, the stored closure is kept and the incoming one
                    // is dropped.
                    if (VoucherUsedByOtherIn(vchList, code, uid, v)) continue;
                }
                file = UpsertArrayObject(file, "vouchers", code, uid, v);
                // Each write changes the bytes, so the cached list is stale and is cleared to
                // force a re-read for the next entry.
                vchList = null;
            }
            return file;
        }

        /// <summary>
        /// A voucher counts as closed when its status is present and is not "open" (compared
        /// ignoring case), or when closed_at or close_reason is non-empty. For example,
        /// {"status":"used"} is closed. {"status":"OPEN","closed_at":"x"} passes the status test
        /// but is still closed through closed_at.
        /// </summary>
        public static bool VoucherClosed(string v)
        {
            if (String.IsNullOrEmpty(v)) return false;
            string st = JsonStr(v, "status");
            if (st.Length > 0 && !String.Equals(st, "open", StringComparison.OrdinalIgnoreCase)) return true;
            return JsonStr(v, "closed_at").Length > 0
                || JsonStr(v, "close_reason").Length > 0;
        }

        /// <summary>
        /// Finds the first stored voucher whose code matches ignoring case, or whose uid matches
        /// exactly, and reports whether that voucher is closed. Only that first match is consulted.
        /// code and uid are read through Length, so callers pass empty strings, not null, for an
        /// absent key.
        /// </summary>
        public static bool VoucherClosedIn(List<string> list, string code, string uid)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                string o = list[i];
                bool same = (code.Length > 0 && String.Equals(JsonStr(o, "code"), code, StringComparison.OrdinalIgnoreCase))
                    || (uid.Length > 0 && String.Equals(JsonStr(o, "uid"), uid, StringComparison.Ordinal));
                if (same) return VoucherClosed(o);
            }
            return false;
        }

        /// <summary>
        /// Uses the same first-match lookup as VoucherClosedIn. It returns false at once when the
        /// incoming voucher names no used sale, because a conflict needs a sale to compare.
        /// </summary>
        public static bool VoucherUsedByOtherIn(List<string> list, string code, string uid, string incoming)
        {
            if (list == null) return false;
            string newSale = VoucherUsedSale(incoming);
            if (newSale.Length == 0) return false;
            for (int i = 0; i < list.Count; i++)
            {
                string o = list[i];
                bool same = (code.Length > 0 && String.Equals(JsonStr(o, "code"), code, StringComparison.OrdinalIgnoreCase))
                    || (uid.Length > 0 && String.Equals(JsonStr(o, "uid"), uid, StringComparison.Ordinal));
                if (same) return VoucherUsedByOther(o, incoming);
            }
            return false;
        }

        /// <summary>
        /// Both vouchers must be closed and both must name a used sale. Different sales conflict
        /// unless one side's used_sale_was equals the other side's current sale; that link lets a
        /// voucher move between sales. For example, existing "S1" and incoming "S2" with
        /// used_sale_was "S1" is not a sale conflict. Devices are compared next and conflict only
        /// when both are set and they differ.
        /// </summary>
        public static bool VoucherUsedByOther(string existing, string incoming)
        {
            if (!VoucherClosed(existing) || !VoucherClosed(incoming)) return false;
            string oldSale = VoucherUsedSale(existing);
            string newSale = VoucherUsedSale(incoming);
            if (oldSale.Length == 0 || newSale.Length == 0) return false;
            if (!String.Equals(oldSale, newSale, StringComparison.OrdinalIgnoreCase)
                && !String.Equals(JsonStr(existing, "used_sale_was") ?? "", newSale, StringComparison.OrdinalIgnoreCase)
                && !String.Equals(JsonStr(incoming, "used_sale_was") ?? "", oldSale, StringComparison.OrdinalIgnoreCase))
                return true;
            string oldDev = JsonStr(existing, "used_dev") ?? "";
            string newDev = JsonStr(incoming, "used_dev") ?? "";
            return oldDev.Length > 0 && newDev.Length > 0 && !String.Equals(oldDev, newDev, StringComparison.Ordinal);
        }

        /// <summary>
        /// A string value is trimmed and returned. Otherwise the raw bare value is used with any
        /// quotes removed, where "null" and "0" mean no sale. For example, "used_sale":42 gives
        /// "42" and "used_sale":0 gives "".
        /// </summary>
        public static string VoucherUsedSale(string v)
        {
            if (String.IsNullOrEmpty(v)) return "";
            string us = JsonStr(v, "used_sale") ?? "";
            if (us.Length > 0) return us.Trim();
            string nb = (JsonBare(v, "used_sale") ?? "").Trim().Trim('"');
            if (nb == "null" || nb == "0") return "";
            return nb;
        }

        /// <summary>
        /// Applies product entries one at a time in list order. An entry whose deleted is true or 1
        /// goes to RemoveProduct, and any other entry goes to UpsertProduct. Each call works on the
        /// output of the previous one, so later entries see earlier edits.
        /// </summary>
        public static byte[] UpsertProducts(byte[] file, List<string> list)
        {
            if (file == null || list == null || list.Count == 0) return file;
            for (int i = 0; i < list.Count; i++)
            {
                string pr = list[i];
                if (String.IsNullOrEmpty(pr)) continue;
                string del = JsonBare(pr, "deleted");
                if (del == "true" || del == "1")
                    file = RemoveProduct(file, pr);
                else
                    file = UpsertProduct(file, pr);
            }
            return file;
        }

        /// <summary>
        /// Applies a whole product list in a single pass over the "products" array. First it
        /// indexes the incoming entries by uid, id and barcode. It then walks the existing rows,
        /// and each row is copied, replaced, merged or dropped (a matched delete). Unmatched,
        /// non-deleted entries are placed at the front, and the output buffer is sized exactly
        /// before copying.
        /// </summary>
        public static byte[] UpsertProductsBatch(byte[] file, List<string> list)
        {
            if (file == null || list == null || list.Count == 0) return file;
            int n = list.Count;
            // These arrays run parallel to list indices. handled marks an entry that has been
            // applied, superseded by a later duplicate, or consumed by a gap-fill.
            var handled = new bool[n];
            var del = new bool[n];
            var gapFill = new bool[n];
            var objBytes = new byte[n][];
            // For a gap-fill entry, the barcode, supplier and shortCode are captured after the
            // gap-fill marker is removed. The barcode is later compared against the row being
            // patched.
            var gapDbBarcode = new string[n];
            var gapDbSupplier = new string[n];
            var gapDbShort = new string[n];
            var byUid = new Dictionary<string, int>(StringComparer.Ordinal);
            var byProdId = new Dictionary<string, int>(StringComparer.Ordinal);
            // Barcodes are matched ignoring case, while uid and id keys must match exactly.
            var byBarcode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                string pr = list[i];
                // An empty entry is marked handled, so it never matches a row and is never
                // appended.
                if (String.IsNullOrEmpty(pr)) { handled[i] = true; continue; }
                gapFill[i] = IsGapFill(pr);
                if (gapFill[i])
                {
                    pr = WithoutGapFill(pr);
                    gapDbBarcode[i] = (JsonStr(pr, "barcode") ?? "").Trim();
                    gapDbSupplier[i] = (JsonStr(pr, "supplier") ?? "").Trim();
                    gapDbShort[i] = (JsonStr(pr, "shortCode") ?? "").Trim();
                }
                // objBytes holds the entry with any gap-fill marker stripped, and those bytes are
                // what get stored or appended.
                objBytes[i] = Encoding.UTF8.GetBytes(pr);
                string dl = JsonBare(pr, "deleted");
                del[i] = dl == "true" || dl == "1";
                string uid = JsonStr(pr, "uid");
                // id is read as a bare value first, to catch numbers, and as a string otherwise.
                // An id of "0" is not indexed, so it cannot match rows that carry 0.
                string pid = JsonBare(pr, "id");
                if (pid.Length == 0) pid = JsonStr(pr, "id");
                string bc = JsonStr(pr, "barcode");
                // A later entry sharing a key supersedes the earlier one. For example, entries 0
                // and 3 with uid "u" leave byUid["u"]=3 and handled[0]=true, so entry 0 is neither
                // applied nor appended.
                PutIncomingIndex(byUid, uid, i, handled);
                if (pid.Length > 0 && pid != "0") PutIncomingIndex(byProdId, pid, i, handled);
                if (bc.Length > 0) PutIncomingIndex(byBarcode, bc, i, handled);
            }
            int open = FindArrayOpen(file, "products");
            // Without a products array, or without its closing bracket, the document is returned
            // unchanged and the whole batch is ignored.
            if (open < 0) return file;
            int close = MatchBracket(file, open);
            if (close < 0) return file;
            // arrayParts, passOfs and passLen hold one slot per kept row. A null part means copy
            // passLen bytes of the original file from passOfs. A non-null part holds the new
            // bytes, and passOfs is 0 and unused. A dropped row adds no slot.
            var arrayParts = new List<byte[]>();
            var passOfs = new List<int>();
            var passLen = new List<int>();
            bool anyPatch = false;
            // The scan skips commas between rows and stops at the first token that is not an
            // object or an object it cannot match.
            int p = SkipWs(file, open + 1);
            while (p < close)
            {
                p = SkipWs(file, p);
                if (p >= close || file[p] == ']') break;
                if (file[p] == ',') { p++; continue; }
                if (file[p] != '{') break;
                int objEnd = MatchObject(file, p);
                if (objEnd < 0 || objEnd > close) break;
                // Each field is read only within this row's byte range, so values from
                // neighbouring rows are not picked up.
                string uid = JsonStrRange(file, p, objEnd, "uid");
                string pid = JsonBareRange(file, p, objEnd, "id");
                string bc = JsonStrRange(file, p, objEnd, "barcode");
                // Matching prefers uid, then id, then barcode. A row is paired with at most one
                // incoming entry, and an entry already applied or retired matches no other row.
                int hit = HitIncoming(byUid, byProdId, byBarcode, uid, pid, bc);
                if (hit >= 0 && handled[hit]) hit = -1;
                if (hit >= 0 && gapFill[hit])
                {
                    // Gap-fill only patches a row that still carries the same barcode.
                    string expB = gapDbBarcode[hit] ?? "";
                    if (expB.Length > 0 && bc != null
                        && String.Equals(expB, bc.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        handled[hit] = true; // one-shot: never re-read or re-patched
                        // GapAlignPatch compares the current row with the gap-fill entry, and a
                        // null result keeps the row byte for byte.
                        string curS = Encoding.UTF8.GetString(file, p, objEnd - p + 1);
                        string dbS = objBytes[hit] == null ? "" : Encoding.UTF8.GetString(objBytes[hit]);
                        string mergedS = GapAlignPatch(curS, dbS);
                        if (mergedS != null)
                        {
                            anyPatch = true;
                            byte[] el0 = new byte[objEnd - p + 1];
                            Buffer.BlockCopy(file, p, el0, 0, el0.Length);
                            // The patch text is merged into a private copy of the row, leaving the
                            // source file bytes untouched for later offsets.
                            el0 = MergeProductPatch(el0, 0, el0.Length - 1, mergedS);
                            arrayParts.Add(el0);
                            passOfs.Add(0); passLen.Add(el0.Length);
                        }
                        else
                        {
                            arrayParts.Add(null);
                            passOfs.Add(p); passLen.Add(objEnd - p + 1);
                        }
                    }
                    else if (expB.Length == 0)
                    {
                        // No barcode to verify against: keep the row unchanged and drop the gap-fill.
                        handled[hit] = true;
                        arrayParts.Add(null);
                        passOfs.Add(p); passLen.Add(objEnd - p + 1);
                    }
                    else
                    {
                        // Row exists under another barcode: keep it; a later match may still claim the gap-fill.
                        arrayParts.Add(null);
                        passOfs.Add(p); passLen.Add(objEnd - p + 1);
                    }
                }
                else if (hit >= 0)
                {
                    handled[hit] = true;
                    anyPatch = true;
                    // A matched deleted entry adds no slot, so the row disappears from the output,
                    // while anyPatch forces the rewrite.
                    if (!del[hit] && objBytes[hit] != null)
                    {
                        // A patch-shaped entry, as ProductLooksLikePatch judges it, is merged
                        // field by field into the current row; any other entry replaces the row.
                        if (ProductLooksLikePatch(list[hit]))
                        {
                            byte[] el = new byte[objEnd - p + 1];
                            Buffer.BlockCopy(file, p, el, 0, el.Length);
                            el = MergeProductPatch(el, 0, el.Length - 1, list[hit]);
                            arrayParts.Add(el);
                            passOfs.Add(0);
                            passLen.Add(el.Length);
                        }
                        else
                        {
                            // The full replacement passes through CarryDiskStock and
                            // CarryDiskCodes, which take the current row text into account. If
                            // both hand back the incoming string reference unchanged, the
                            // precomputed bytes are reused instead of being re-encoded.
                            string oldStockDev = Encoding.UTF8.GetString(objBytes[hit]);
                            string curStockDev = Encoding.UTF8.GetString(file, p, objEnd - p + 1);
                            byte[] repl = objBytes[hit];
                            string withCarry = CarryDiskCodes(curStockDev, CarryDiskStock(curStockDev, oldStockDev));
                            if (!Object.ReferenceEquals(withCarry, oldStockDev))
                                repl = Encoding.UTF8.GetBytes(withCarry);
                            arrayParts.Add(repl);
                            passOfs.Add(0);
                            passLen.Add(repl.Length);
                        }
                    }
                }
                else
                {
                    // A row that matches no incoming entry is copied verbatim by offset.
                    arrayParts.Add(null);
                    passOfs.Add(p);
                    passLen.Add(objEnd - p + 1);
                }
                p = objEnd + 1;
            }
            // Append truly-new products: not deleted and not matched by an existing row.
            var appendIdx = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // Handled, deleted and empty entries are never appended.
                if (handled[i] || del[i] || objBytes[i] == null) continue;
                // An unmatched gap-fill without a barcode and without names never becomes a product.
                if (gapFill[i])
                {
                    string gfb = gapDbBarcode[i];
                    if ((gfb == null || gfb.Length == 0) && ProductNamesEmpty(list[i])) continue;
                }
                appendIdx.Add(i);
                anyPatch = true;
            }
            // When no row was touched and nothing is appended, the original reference comes back.
            if (!anyPatch) return file;
            // The output is the prefix through '[', every part, one comma between each pair of
            // parts, and the tail from ']'. For example, with open=10 and parts of 20, 30 and 40
            // bytes, extra is 90+2=92, so the output holds 11+92+(file.Length-close) bytes.
            int parts = appendIdx.Count + arrayParts.Count;
            int extra = 0;
            for (int k = 0; k < appendIdx.Count; k++) extra += objBytes[appendIdx[k]].Length;
            for (int k = 0; k < passLen.Count; k++) extra += passLen[k];
            if (parts > 1) extra += parts - 1;
            byte[] outb = new byte[(open + 1) + extra + (file.Length - close)];
            int op = open + 1;
            Buffer.BlockCopy(file, 0, outb, 0, op);
            bool first = true;
            // New products are written in reverse list order ahead of the existing rows. Entries
            // [a,b] yield an array that starts b,a,... and then lists the existing rows in their
            // original order.
            for (int k = appendIdx.Count - 1; k >= 0; k--)
            {
                if (!first) outb[op++] = (byte)',';
                first = false;
                byte[] ob = objBytes[appendIdx[k]];
                Buffer.BlockCopy(ob, 0, outb, op, ob.Length);
                op += ob.Length;
            }
            for (int k = 0; k < arrayParts.Count; k++)
            {
                if (!first) outb[op++] = (byte)',';
                first = false;
                if (arrayParts[k] != null)
                {
                    // For a non-null part passLen equals its length, so the whole part is copied.
                    Buffer.BlockCopy(arrayParts[k], 0, outb, op, passLen[k]);
                }
                else
                {
                    Buffer.BlockCopy(file, passOfs[k], outb, op, passLen[k]);
                }
                op += passLen[k];
            }
            // This copies the closing ']' and everything after it.
            Buffer.BlockCopy(file, close, outb, op, file.Length - close);
            return outb;
        }

        /// <summary>
        /// The last index registered under a key wins, and the one it displaces is marked used so
        /// it is never applied or appended.
        /// </summary>
        static void PutIncomingIndex(Dictionary<string, int> map, string key, int idx, bool[] used)
        {
            if (map == null || String.IsNullOrEmpty(key)) return;
            int prev;
            if (map.TryGetValue(key, out prev) && prev != idx) used[prev] = true;
            map[key] = idx;
        }

        /// <summary>
        /// The lookups are tried in priority order and the first key found returns. A uid hit is
        /// returned even when that entry is already handled; the caller then discards it without
        /// falling back to id or barcode.
        /// </summary>
        static int HitIncoming(Dictionary<string, int> byUid, Dictionary<string, int> byId,
            Dictionary<string, int> byBc, string uid, string id, string barcode)
        {
            int hv;
            if (uid != null && uid.Length > 0 && byUid.TryGetValue(uid, out hv)) return hv;
            if (id != null && id.Length > 0 && id != "0" && byId.TryGetValue(id, out hv)) return hv;
            if (barcode != null && barcode.Length > 0 && byBc.TryGetValue(barcode, out hv)) return hv;
            return -1;
        }

        // First occurrence of token within data[start..lastInclusive].
        static int IndexOfBytesRange(byte[] data, byte[] token, int start, int lastInclusive)
        {
            if (data == null || token == null || token.Length == 0) return -1;
            // maxStart keeps the token inside both the range and the array. With lastInclusive 20
            // and a 5-byte token the last start tried is 16, and the bound is lowered when the
            // array ends sooner.
            int maxStart = lastInclusive - token.Length + 1;
            if (maxStart > data.Length - token.Length) maxStart = data.Length - token.Length;
            for (int i = start; i <= maxStart; i++)
            {
                bool ok = true;
                for (int j = 0; j < token.Length; j++)
                {
                    if (data[i + j] != token[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the raw bytes between the quotes of the first "key" token in [from..to], or ""
        /// when it is absent. The token can sit inside a nested object. The value must be a string
        /// closed within the range, and escapes are skipped but not decoded, so a\"b comes back as
        /// a\"b.
        /// </summary>
        static string JsonStrRange(byte[] data, int from, int to, string key)
        {
            if (data == null || String.IsNullOrEmpty(key) || from < 0 || to >= data.Length || from > to) return "";
            byte[] tok = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int pos = IndexOfBytesRange(data, tok, from, to);
            if (pos < 0) return "";
            int i = SkipWs(data, pos + tok.Length);
            if (i > to || data[i] != ':') return "";
            i = SkipWs(data, i + 1);
            if (i > to || data[i] != '"') return "";
            i++;
            int start = i;
            bool esc = false;
            for (; i <= to; i++)
            {
                // A backslash makes the next byte literal, so an escaped quote does not end the
                // value.
                if (esc) { esc = false; continue; }
                if (data[i] == '\\') { esc = true; continue; }
                if (data[i] == '"') return Encoding.UTF8.GetString(data, start, i - start);
            }
            return "";
        }

        /// <summary>
        /// Reads a key's unquoted value, such as a number or true, up to the next comma, brace,
        /// bracket or whitespace. For example, "id": 42, gives "42". A quoted value is handed to
        /// JsonStrRange, which finds the same first token. Missing keys and empty values give "".
        /// </summary>
        static string JsonBareRange(byte[] data, int from, int to, string key)
        {
            if (data == null || String.IsNullOrEmpty(key) || from < 0 || to >= data.Length || from > to) return "";
            byte[] tok = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int pos = IndexOfBytesRange(data, tok, from, to);
            if (pos < 0) return "";
            int i = SkipWs(data, pos + tok.Length);
            if (i > to || data[i] != ':') return "";
            i = SkipWs(data, i + 1);
            if (i > to) return "";
            if (data[i] == '"') return JsonStrRange(data, from, to, key);
            int start = i;
            for (; i <= to; i++)
            {
                byte ch = data[i];
                if (ch == ',' || ch == '}' || ch == ']' || ch == ' ' || ch == '\r' || ch == '\n' || ch == '\t') break;
            }
            if (i <= start) return "";
            return Encoding.ASCII.GetString(data, start, i - start);
        }

        /// <summary>For every entry whose oldName differs from its name, renames the
        /// supplier on the products from oldName to name.</summary>
        public static byte[] ApplySupplierRenames(byte[] productsFile, List<string> list)
        {
            // Names are compared exactly, so a change of case alone, such as "acme" to "Acme",
            // still counts as a rename.
            if (productsFile == null || list == null || list.Count == 0) return productsFile;
            for (int i = 0; i < list.Count; i++)
            {
                string o = list[i];
                if (String.IsNullOrEmpty(o)) continue;
                string name = JsonStr(o, "name");
                string oldName = JsonStr(o, "oldName");
                if (oldName.Length > 0 && name.Length > 0 && !String.Equals(oldName, name, StringComparison.Ordinal))
                    productsFile = ReplaceProductSupplierName(productsFile, oldName, name);
            }
            return productsFile;
        }

        public static byte[] ApplySuppliers(byte[] file, List<string> list)
        {
            // Delegates with no rename collector.
            return ApplySuppliers(file, list, null);
        }

        /// <summary>renames: when non-null, collects the name pairs (previous name,
        /// current name) of the suppliers this call upserts.</summary>
        public static byte[] ApplySuppliers(byte[] file, List<string> list, List<string[]> renames)
        {
            // Delegates with no gone-name collector.
            return ApplySuppliers(file, list, renames, null);
        }

        /// <summary>goneNames: when non-null, collects the name and aliases of every
        /// supplier this call removes.</summary>
        public static byte[] ApplySuppliers(byte[] file, List<string> list, List<string[]> renames, List<string> goneNames)
        {
            // Each entry is a deletion or an upsert. A deletion removes matching suppliers and can
            // report their names. An upsert stores the supplier with merged aliases, records
            // renames, and renames that supplier on products in this same document.
            if (file == null || list == null || list.Count == 0) return file;
            for (int i = 0; i < list.Count; i++)
            {
                string o = list[i];
                if (String.IsNullOrEmpty(o)) continue;
                string del = JsonBare(o, "deleted");
                string code = JsonStr(o, "code");
                string oname = JsonStr(o, "name");
                string oldName = JsonStr(o, "oldName");
                if (del == "true" || del == "1")
                {
                    // An unassigned-code supplier is never deleted.
                    if (IsUnassignedSupplierCode(code)) continue;
                    // Deletion matches by the current name, falling back to oldName.
                    string matchName = oname.Length > 0 ? oname : oldName;
                    int pass = 0;
                    // Up to 8 matching suppliers are removed. The loop stops early when
                    // RemoveSupplier returns null or the same reference, which means nothing was
                    // removed. Before each removal, the name and aliases of the span
                    // FindSupplierSpan locates are recorded.
                    do
                    {
                        byte[] before = file;
                        int gs, ge;
                        if (goneNames != null && FindSupplierSpan(file, code, matchName, out gs, out ge))
                        {
                            string victimJson = Encoding.UTF8.GetString(file, gs, ge - gs + 1);
                            AddGoneName(goneNames, JsonStr(victimJson, "name"));
                            List<string> vAl = StringsInArray(Encoding.UTF8.GetBytes(victimJson), "aliases");
                            for (int ai = 0; ai < vAl.Count; ai++) AddGoneName(goneNames, vAl[ai]);
                        }
                        file = RemoveSupplier(file, code, matchName);
                        pass++;
                        if (file == null || Object.ReferenceEquals(file, before)) break;
                    } while (pass < 8);
                    continue;
                }
                // An entry with neither name nor code is ignored, as is one with an unassigned
                // code.
                if (oname.Length == 0 && code.Length == 0) continue;
                if (IsUnassignedSupplierCode(code)) continue;
                // The stored row is looked up under oldName when it is given, so a rename finds
                // the supplier under its previous name.
                string match = oldName.Length > 0 ? oldName : oname;
                string oldJson = null;
                int os, oe;
                if (FindSupplierSpan(file, code, match, out os, out oe))
                    oldJson = Encoding.UTF8.GetString(file, os, oe - os + 1);
                // oldCanonName is the stored name, trimmed, or "" when no row matched. It feeds
                // both the alias merge and the rename pairs.
                string oldCanonName = oldJson != null ? (JsonStr(oldJson, "name") ?? "").Trim() : "";
                List<string> keptAliases = MergeSupplierAliases(oldJson, o, oname, oldCanonName, oldName);
                file = UpsertSupplier(file, StoredSupplierJson(o, keptAliases), code, match);
                if (renames != null && oname.Length > 0)
                {
                    // Both the stored name and the sender's oldName are recorded as renamed to the new name.
                    AddSupplierRenamePair(renames, oldCanonName, oname);
                    AddSupplierRenamePair(renames, oldName.Trim(), oname);
                }
                // Products are renamed only when oldName really differs from the new name.
                if (oldName.Length > 0 && !String.Equals(oldName, oname, StringComparison.Ordinal))
                    file = ReplaceProductSupplierName(file, oldName, oname);
            }
            return file;
        }

        // Catalog delta: upsert by "key", tombstone "deleted" entries, reconcile an
        // "oldKey" rename in place.
        public static byte[] ApplyCatalog(byte[] file, List<string> list)
        {
            // When several entries carry an "order" array, the last non-empty one wins. It is
            // applied once, after all entries.
            if (file == null || list == null || list.Count == 0) return file;
            List<string> order = null;
            for (int i = 0; i < list.Count; i++)
            {
                string o = list[i];
                if (String.IsNullOrEmpty(o)) continue;
                // Full key order, e.g. {"order":["a","b",...]}. Applied after the
                // upserts so new keys land in their canonical slot.
                List<string> ord = StringsInArray(Encoding.UTF8.GetBytes(o), "order");
                if (ord != null && ord.Count > 0) order = ord;
                string del = JsonBare(o, "deleted");
                string key = JsonStr(o, "key");
                string oldKey = JsonStr(o, "oldKey");
                string delSub = JsonStr(o, "delSub");
                // Entries with neither key nor oldKey change nothing else, but any order array
                // they carried still counts.
                if (key.Length == 0 && oldKey.Length == 0) continue;
                if (del == "true" || del == "1")
                {
                    // A deleted key is removed and written to the gone list, so later plain
                    // upserts of that key are ignored.
                    string delT = key.Length > 0 ? key : oldKey;
                    file = RemoveCatalogKey(file, delT);
                    file = AppendCatalogGone(file, delT);
                    continue;
                }
                // Subcategory-only tombstone: remove one sub from one key and record it as gone.
                if (delSub.Length > 0 && key.Length > 0)
                {
                    file = RemoveCatalogSub(file, key, delSub);
                    // A sub tombstone is recorded as key, a NUL character, then the sub, for
                    // example "drinks" NUL "cola". This keeps it apart from whole-key records.
                    file = AppendCatalogGone(file, key + "\0" + delSub);
                    continue;
                }
                // A gone key is only re-added when the entry explicitly revives it.
                string revive = JsonBare(o, "revive");
                bool doRevive = revive == "true" || revive == "1";
                // The gone check uses key, or oldKey when key is empty. A revive clears that
                // marker before the upsert.
                if (doRevive || !CatalogGoneHas(file, key.Length > 0 ? key : oldKey))
                {
                    if (doRevive)
                        file = RemoveCatalogGone(file, key.Length > 0 ? key : oldKey);
                    // reviveSub clears only the gone marker of that one sub.
                    string revSub = (JsonStr(o, "reviveSub") ?? "").Trim();
                    if (revSub.Length > 0)
                        file = RemoveCatalogGone(file, (key.Length > 0 ? key : oldKey) + "\0" + revSub);
                    // A sub rename clears a prior deletion of the new sub name.
                    string newSub = (JsonStr(o, "newSub") ?? "").Trim();
                    if (newSub.Length > 0 && (JsonStr(o, "oldSub") ?? "").Trim().Length > 0)
                        file = RemoveCatalogGone(file, (key.Length > 0 ? key : oldKey) + "\0" + newSub);
                    // For a rename, the object stored under oldKey is merged into the incoming one
                    // and then removed, and the result is upserted under the new key. For example,
                    // oldKey "soda" with key "drinks" leaves a single "drinks" object.
                    if (oldKey.Length > 0 && oldKey != key)
                    {
                        int os, oe;
                        if (FindCatalogSpanByKey(file, oldKey, out os, out oe))
                        {
                            string oldObj = Encoding.UTF8.GetString(file, os, oe - os + 1);
                            o = MergeCatalogKeepImages(oldObj, o);
                        }
                        file = RemoveCatalogKey(file, oldKey);
                    }
                    // Transport keys are stripped so they are never stored in the catalog.
                    file = UpsertCatalogObj(file, StripCatalogOrder(o));
                }
            }
            if (order != null && order.Count > 0)
                file = ReorderCatalogArray(file, order);
            return file;
        }

        // Drop the transport-only keys ("order", "oldSub", "newSub", "reviveSub") from a
        // catalog object before it is stored.
        static string StripCatalogOrder(string obj)
        {
            obj = StripCatalogTopKey(obj, "order");
            obj = StripCatalogTopKey(obj, "oldSub");
            obj = StripCatalogTopKey(obj, "newSub");
            obj = StripCatalogTopKey(obj, "reviveSub");
            return obj;
        }

        /// <summary>
        /// Removes one top-level key and its value together with one adjoining comma. The comma
        /// before the key is preferred; when none precedes it, the comma after the value is taken.
        /// For example, {"a":1,"order":[1]} becomes {"a":1}.
        /// </summary>
        static string StripCatalogTopKey(string obj, string key)
        {
            if (String.IsNullOrEmpty(obj)) return obj;
            int ki = FindTopJsonKey(obj, key);
            if (ki < 0) return obj;
            int colon = obj.IndexOf(':', ki);
            if (colon < 0) return obj;
            int vEnd = SkipJsonValueStr(obj, colon + 1);
            // When the value cannot be skipped, the object is returned unchanged.
            if (vEnd <= colon) return obj;
            int from = ki;
            while (from > 0 && (obj[from - 1] == ' ' || obj[from - 1] == '\t'
                || obj[from - 1] == '\r' || obj[from - 1] == '\n')) from--;
            if (from > 0 && obj[from - 1] == ',') from--;
            else
            {
                while (vEnd < obj.Length && (obj[vEnd] == ' ' || obj[vEnd] == '\t'
                    || obj[vEnd] == '\r' || obj[vEnd] == '\n')) vEnd++;
                if (vEnd < obj.Length && obj[vEnd] == ',') vEnd++;
            }
            return obj.Substring(0, from) + obj.Substring(vEnd);
        }

        // Rewrite the catalog array in place into `order` (canonical key order), leaving
        // any key NOT in the list at the end, so no row is ever dropped.
        static byte[] ReorderCatalogArray(byte[] file, List<string> order)
        {
            // Each key in order claims the first unclaimed object carrying that key, and keys with
            // no object are ignored. Unlisted objects follow in their original relative order. For
            // example, objects [b,c,a] with order [a,b] become [a,b,c].
            if (file == null || order == null || order.Count == 0) return file;
            int open = FindArrayOpen(file, "catalog");
            if (open < 0) return file;
            int close = MatchBracket(file, open);
            if (close < 0) return file;
            var objs = new List<string>();
            var keys = new List<string>();
            int p = SkipWs(file, open + 1);
            int guard = 0;
            // Scanning covers at most 8000 objects and stops at the first non-object token.
            while (p < close && guard++ < 8000)
            {
                p = SkipWs(file, p);
                if (p >= close || file[p] == ']') break;
                if (file[p] == ',') { p++; continue; }
                if (file[p] != '{') break;
                int end = MatchObject(file, p);
                if (end < 0 || end > close) break;
                string one = Encoding.UTF8.GetString(file, p, end - p + 1);
                objs.Add(one);
                keys.Add(JsonStr(one, "key"));
                p = end + 1;
            }
            if (objs.Count == 0) return file;
            var used = new bool[objs.Count];
            var sorted = new List<string>();
            for (int i = 0; i < order.Count; i++)
            {
                string k = order[i];
                if (String.IsNullOrEmpty(k)) continue;
                for (int j = 0; j < keys.Count; j++)
                {
                    if (used[j] || keys[j] != k) continue;
                    sorted.Add(objs[j]);
                    used[j] = true;
                    break;
                }
            }
            for (int i = 0; i < objs.Count; i++)
            {
                if (!used[i]) sorted.Add(objs[i]);
            }
            // Already in order: return the file unchanged.
            bool same = sorted.Count == objs.Count;
            // A reference comparison is enough here, because sorted holds the same string
            // instances taken from objs.
            for (int i = 0; same && i < sorted.Count; i++)
            {
                if (!Object.ReferenceEquals(sorted[i], objs[i])) same = false;
            }
            if (same) return file;
            // The rebuilt array has no whitespace between objects and replaces bytes open..close
            // inclusive, so the size is file.Length-(close-open+1)+arr.Length.
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(sorted[i]);
            }
            sb.Append(']');
            byte[] arr = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] outb = new byte[(file.Length - (close - open + 1)) + arr.Length];
            Buffer.BlockCopy(file, 0, outb, 0, open);
            Buffer.BlockCopy(arr, 0, outb, open, arr.Length);
            Buffer.BlockCopy(file, close + 1, outb, open + arr.Length, file.Length - close - 1);
            return outb;
        }

        // [start..end] byte offsets of the catalog object whose "key" is `key`, or false.
        static bool FindCatalogSpanByKey(byte[] data, string key, out int start, out int end)
        {
            // Decodes each object in turn and compares its key exactly. The first match wins.
            start = -1; end = -1;
            if (data == null || String.IsNullOrEmpty(key)) return false;
            int open = FindArrayOpen(data, "catalog");
            if (open < 0) return false;
            int close = MatchBracket(data, open);
            if (close < 0) return false;
            int p = SkipWs(data, open + 1);
            int guard = 0;
            while (p < close && guard++ < 8000)
            {
                p = SkipWs(data, p);
                if (p >= close || data[p] == ']') break;
                if (data[p] == ',') { p++; continue; }
                if (data[p] != '{') break;
                int end2 = MatchObject(data, p);
                if (end2 < 0 || end2 > close) break;
                string one = Encoding.UTF8.GetString(data, p, end2 - p + 1);
                if (JsonStr(one, "key") == key) { start = p; end = end2; return true; }
                p = end2 + 1;
            }
            return false;
        }

        // Upsert one catalog object by key, never recomputing siblings. An existing
        // object is merged through MergeCatalogKeepImages before it is replaced.
        static byte[] UpsertCatalogObj(byte[] file, string obj)
        {
            if (file == null || String.IsNullOrEmpty(obj)) return file;
            // An object without a key is refused.
            string objKey = JsonStr(obj, "key");
            if (objKey.Length == 0) return file;
            int os, oe;
            // An existing object is replaced in its current position, so the array order does not
            // change.
            if (FindCatalogSpanByKey(file, objKey, out os, out oe))
            {
                string oldObj = Encoding.UTF8.GetString(file, os, oe - os + 1);
                obj = MergeCatalogKeepImages(oldObj, obj);
                byte[] ob = Encoding.UTF8.GetBytes(obj);
                byte[] outc = new byte[(file.Length - (oe - os + 1)) + ob.Length];
                Buffer.BlockCopy(file, 0, outc, 0, os);
                Buffer.BlockCopy(ob, 0, outc, os, ob.Length);
                Buffer.BlockCopy(file, oe + 1, outc, os + ob.Length, file.Length - oe - 1);
                return outc;
            }
            // A new key is inserted at the front of the catalog array, and a comma is added only
            // when an object follows it. Without a catalog array, the document is returned
            // unchanged.
            int open = FindArrayOpen(file, "catalog");
            if (open < 0) return file;
            int insAt = SkipWs(file, open + 1);
            var sb = new StringBuilder();
            sb.Append(obj);
            if (insAt < file.Length && file[insAt] == '{') sb.Append(',');
            return Splice(file, insAt, Encoding.UTF8.GetBytes(sb.ToString()));
        }
    }
}

/*
 * Manages each product's secondary codes next to its main barcode. It parses them out of JSON text
 * or raw bytes, normalises and serialises them, and keeps a case-insensitive code-to-product map
 * in step with every product's Codes array. Edits and store upserts go through SetProdCodesLocked,
 * which unmaps dropped codes before mapping the new list, while CodeOwnerLocked prunes stale map
 * entries as it reads them. Lookups, search scoring, quick-index keys, binary persistence and
 * batch conflict checks on incoming rows all share NormCodes, so they share the same length, count
 * and duplicate rules. The last part serves /api/product-merge: pairing and access checks, a GET
 * list, and POSTs that are either forwarded to a master host or gated and handled here.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Hand-scans the "codes" array of a JSON object into raw strings without a JSON library.
        /// It returns null when there is no codes array, so callers can tell a missing field apart
        /// from an empty one.
        /// </summary>
        private static List<string> ReadCodesRaw(string obj)
        {
            int open = FindCodesArrayOpen(obj);
            if (open < 0) return null;
            List<string> outList = new List<string>();
            int p = open + 1;
            // Each outer step (a whole string, a whole number, or one skipped character) counts
            // once, so at most 4096 steps run before the partial list is returned.
            int guard = 0;
            while (p < obj.Length && guard++ < 4096)
            {
                char c = obj[p];
                // The first ']' outside a string ends the array, because nested arrays are not
                // tracked.
                if (c == ']') break;
                if (c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    p++;
                    while (p < obj.Length && obj[p] != '"')
                    {
                        char ch = obj[p];
                        if (ch == '\\' && p + 1 < obj.Length)
                        {
                            char e = obj[p + 1];
                            if (e == 'u' && p + 5 < obj.Length)
                            {
                                int code;
                                if (int.TryParse(obj.Substring(p + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                    sb.Append((char)code);
                                p += 6;
                            }
                            else if (e == 'n') { sb.Append('\n'); p += 2; }
                            else if (e == 't') { sb.Append('\t'); p += 2; }
                            else if (e == 'r') { sb.Append('\r'); p += 2; }
                            else if (e == 'b' || e == 'f') { p += 2; }
                            else { sb.Append(e); p += 2; }
                        }
                        else { sb.Append(ch); p++; }
                    }
                    // Steps over the closing quote. If the string is never closed, p has already
                    // passed the end and the outer loop stops.
                    p++;
                    outList.Add(sb.ToString());
                    continue;
                }
                // Numbers are kept as their raw text, ending at a comma, ']' or whitespace, so
                // [12, -3] gives "12" and "-3". Literals such as true or null are skipped one
                // character at a time.
                if ((c >= '0' && c <= '9') || c == '-')
                {
                    int start = p;
                    while (p < obj.Length && obj[p] != ',' && obj[p] != ']' && obj[p] != ' ' && obj[p] != '\r' && obj[p] != '\n' && obj[p] != '\t') p++;
                    outList.Add(obj.Substring(start, p - start));
                    continue;
                }
                p++;
            }
            return outList;
        }

        /// <summary>副码去空、去超长、去与主条码相同者、去重（不分大小写），最多 64 个。</summary>
        private static string[] NormCodes(IList<string> list, string ownBarcode)
        {
            if (list == null) return null;
            string own = (ownBarcode ?? "").Trim();
            List<string> outList = new List<string>(list.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < list.Count && outList.Count < 64; i++)
            {
                string c = (list[i] ?? "").Trim();
                // Codes longer than ProdCodeMaxLen are dropped rather than cut short.
                if (c.Length == 0 || c.Length > ProdCodeMaxLen) continue;
                if (own.Length > 0 && string.Equals(c, own, StringComparison.OrdinalIgnoreCase)) continue;
                // The first spelling wins, so ["AB","ab","AB "] becomes ["AB"]. The result is null
                // only for a null list and is otherwise an array, possibly empty.
                if (seen.Add(c)) outList.Add(c);
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Null means the object has no codes field. CodesContain treats null as containing
        /// nothing.
        /// </summary>
        internal static string[] ParseCodesJson(string obj, string ownBarcode)
        {
            List<string> raw = ReadCodesRaw(obj);
            return raw == null ? null : NormCodes(raw, ownBarcode);
        }

        /// <summary>
        /// A null array serialises as "[]" and null entries as "", so the output is always a valid
        /// JSON array.
        /// </summary>
        internal static string CodesJsonArray(string[] codes)
        {
            StringBuilder sb = new StringBuilder("[");
            if (codes != null)
                for (int i = 0; i < codes.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuoteStr(codes[i] ?? ""));
                }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Only the query is trimmed. Stored entries are compared as they are, which relies on
        /// NormCodes having trimmed them.
        /// </summary>
        internal static bool CodesContain(string[] codes, string code)
        {
            if (codes == null || codes.Length == 0) return false;
            string q = (code ?? "").Trim();
            if (q.Length == 0) return false;
            for (int i = 0; i < codes.Length; i++)
                if (string.Equals(codes[i], q, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Order- and case-sensitive. Two nulls are equal, but null and an empty array are not.
        /// </summary>
        private static bool SameCodeList(string[] a, string[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Unlike SameCodeList, treats null and empty as the same list.
        /// </summary>
        private static bool SameCodeListLoose(string[] a, string[] b)
        {
            if ((a == null || a.Length == 0) && (b == null || b.Length == 0)) return true;
            return SameCodeList(a, b);
        }

        /// <summary>
        /// True only when the code is in the product's Codes and SameCode does not match it to the
        /// product's main barcode.
        /// </summary>
        private static bool CodeIsOtherCodeOf(ProdLite p, string code)
        {
            return p != null && !SameCode(p.Barcode, code) && CodesContain(p.Codes, code);
        }

        /// <summary>
        /// Produces a fragment, with its leading comma, to splice into a product object. A null
        /// Codes gives nothing, while an empty array still gives ,"codes":[].
        /// </summary>
        private static string ProdCodesJsonPart(ProdLite p)
        {
            return p != null && p.Codes != null ? ",\"codes\":" + CodesJsonArray(p.Codes) : "";
        }

        private void ResetProdCodesLocked()
        {
            _prodByCode = new Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the live product that lists the code as a secondary code. An entry whose product
        /// is Gone, or that no longer lists the code, is removed while reading so later lookups
        /// miss straight away.
        /// </summary>
        private ProdLite CodeOwnerLocked(string code)
        {
            if (_prodByCode == null || _prodByCode.Count == 0 || string.IsNullOrEmpty(code)) return null;
            string q = code.Trim();
            if (q.Length == 0) return null;
            ProdLite p;
            if (!_prodByCode.TryGetValue(q, out p) || p == null) return null;
            if (p.Gone || !CodeIsOtherCodeOf(p, q)) { _prodByCode.Remove(q); return null; }
            return p;
        }

        /// <summary>
        /// Maps each of p's codes to p, skipping its own barcode. With firstWins a code already
        /// held by another live product is left to that product. Without it, p takes over the code.
        /// </summary>
        private void MapCodesLocked(ProdLite p, bool firstWins)
        {
            if (p == null || p.Codes == null || p.Codes.Length == 0) return;
            if (_prodByCode == null) ResetProdCodesLocked();
            for (int i = 0; i < p.Codes.Length; i++)
            {
                string code = p.Codes[i];
                if (string.IsNullOrEmpty(code) || SameCode(code, p.Barcode)) continue;
                if (firstWins)
                {
                    ProdLite cur;
                    if (_prodByCode.TryGetValue(code, out cur) && cur != null && !ReferenceEquals(cur, p)
                        && !cur.Gone && CodeIsOtherCodeOf(cur, code)) continue;
                }
                _prodByCode[code] = p;
            }
        }

        /// <summary>
        /// Removes only entries that point at p, so a code that another product has since taken
        /// over stays mapped to that product.
        /// </summary>
        private void UnmapCodesLocked(ProdLite p, string[] codes)
        {
            if (p == null || codes == null || _prodByCode == null) return;
            for (int i = 0; i < codes.Length; i++)
            {
                string code = (codes[i] ?? "").Trim();
                if (code.Length == 0) continue;
                ProdLite own;
                if (_prodByCode.TryGetValue(code, out own) && ReferenceEquals(own, p)) _prodByCode.Remove(code);
            }
        }

        /// <summary>整份覆盖副码（本机改/拉 merge）；先撤旧映射再写新，保证 code 反查 = 数组。</summary>
        private void SetProdCodesLocked(ProdLite cur, string[] want)
        {
            if (cur == null) return;
            // Read before cur.Codes changes, so CodeShareDefaultLocked receives the state from
            // before this write.
            bool hadOthers = CodeHasOthers(cur);
            want = NormCodes(want, cur.Barcode);
            string[] old = cur.Codes;
            if (old != null)
                for (int i = 0; i < old.Length; i++)
                    if (!CodesContain(want, old[i])) UnmapCodesLocked(cur, new string[] { old[i] });
            cur.Codes = want;
            // Maps with firstWins false, so the new list claims its codes even from other
            // products.
            MapCodesLocked(cur, false);
            CodeShareDefaultLocked(cur, hadOthers);
        }

        /// <summary>
        /// 门店行 upsert 时同步副码：
        /// 带 codes 字段 → 整份以 merge 为准（含清空）；不带（老 mwposdb）→ 保留本机副码（旧逻辑防冲掉）。
        /// </summary>
        private void ProdCodesUpsertLocked(ProdLite cur, string obj, ProdLite incoming, bool isNew)
        {
            if (cur == null) return;
            // A new row keeps whatever codes it arrived with, normalised against its barcode, and
            // claims them.
            if (isNew) { cur.Codes = NormCodes(cur.Codes, cur.Barcode); MapCodesLocked(cur, false); CodeShareDefaultLocked(cur, false); return; }
            if (incoming != null && HasCodesField(obj)) { SetProdCodesLocked(cur, incoming.Codes); return; }
            // With no codes field, local codes are kept. They are rewritten only when they now
            // contain the barcode: barcode "B" with Codes ["A","B"] becomes ["A"].
            if (cur.Codes != null && CodesContain(cur.Codes, cur.Barcode)) SetProdCodesLocked(cur, cur.Codes);
        }

        /// <summary>字节数组中某对象范围内的 codes 数组。</summary>
        private static List<string> QuickByteCodes(byte[] d, int start, int end)
        {
            // Locates the value of the codes key within the byte range of one object. The value
            // must start with '['.
            int vs = QuickKeyValStart(d, start, end, "codes");
            if (vs < 0 || d[vs] != (byte)'[') return null;
            int rb = vs;
            bool inStr = false;
            // Finds the closing ']' while skipping quoted strings: 34 is '"', 92 is '\' and skips
            // the next byte, and 93 is ']'.
            for (int q = vs; q <= end; q++)
            {
                byte ch = d[q];
                if (inStr) { if (ch == 92) q++; else if (ch == 34) inStr = false; continue; }
                if (ch == 34) { inStr = true; continue; }
                if (ch == 93) { rb = q; break; }
            }
            if (rb <= vs) return null;
            // Wraps the array bytes in a tiny object, decoded as UTF-8, so the text parser
            // ReadCodesRaw can be reused.
            string sub = "{\"codes\":" + Encoding.UTF8.GetString(d, vs, rb - vs + 1) + "}";
            return ReadCodesRaw(sub);
        }

        private static void QuickAddCodeKeys(Dictionary<string, long[]> map, byte[] d, int start, int end, long[] pos)
        {
            if (map == null || d == null) return;
            List<string> raw;
            // Any parse failure leaves the row with no code keys instead of stopping the index
            // build.
            try { raw = QuickByteCodes(d, start, end); } catch { raw = null; }
            if (raw == null) return;
            string bc = QuickByteStr(d, start, end, "barcode").Trim();
            string[] codes = NormCodes(raw, bc);
            // Keys are "c:" plus the lowercased code, the same form used by QuickAddCodeKeysMem
            // and AddSpanExtraCodes, so rows scanned from bytes and rows held in memory index
            // alike.
            for (int i = 0; i < codes.Length; i++) QuickMapAdd(map, "c:" + codes[i].ToLowerInvariant(), pos);
        }

        private static void QuickAddCodeKeysMem(Dictionary<string, long[]> map, ProdLite p, long[] pos)
        {
            // Uses the in-memory Codes as they are, trimming only, with no further normalisation.
            if (map == null || p == null || p.Codes == null) return;
            for (int i = 0; i < p.Codes.Length; i++)
                if (!string.IsNullOrEmpty(p.Codes[i])) QuickMapAdd(map, "c:" + p.Codes[i].Trim().ToLowerInvariant(), pos);
        }

        /// <summary>
        /// Same parsing as QuickAddCodeKeys, but collects the key/position pairs into a list
        /// instead of a map.
        /// </summary>
        private static void AddSpanExtraCodes(List<KeyValuePair<string, long[]>> extras, byte[] d, int start, int end, long[] pos)
        {
            List<string> raw;
            try { raw = QuickByteCodes(d, start, end); } catch { raw = null; }
            if (raw == null) return;
            string[] codes = NormCodes(raw, QuickByteStr(d, start, end, "barcode").Trim());
            for (int i = 0; i < codes.Length; i++) extras.Add(new KeyValuePair<string, long[]>("c:" + codes[i].ToLowerInvariant(), pos));
        }

        private static void WriteProdCodes(System.IO.BinaryWriter bw, string[] codes)
        {
            // -1 stands for null, so the difference between null and an empty list survives a save
            // and load through ReadProdCodes.
            if (codes == null) { bw.Write(-1); return; }
            bw.Write(codes.Length);
            for (int i = 0; i < codes.Length; i++) WStr(bw, codes[i] ?? "");
        }

        private static string[] ReadProdCodes(System.IO.BinaryReader br)
        {
            int n = br.ReadInt32();
            if (n == -1) return null;
            // Any other negative count, or a count above the cap of 64 that NormCodes enforces,
            // marks the data as corrupt.
            if (n < 0 || n > 64) throw new System.IO.InvalidDataException("codes");
            string[] a = new string[n];
            for (int i = 0; i < n; i++) { a[i] = RStr(br); if (a[i] == null) throw new System.IO.InvalidDataException("codes"); }
            return a;
        }

        /// <summary>
        /// Tries three lookups in turn: the code as a main barcode, then the barcode of the product
        /// that owns the code in the map, then a text scan of the store for a codes array
        /// containing the code.
        /// </summary>
        private string FindProductObjectAnyCode(string shop, string code)
        {
            string o = FindProductObject(shop, code);
            if (!string.IsNullOrEmpty(o)) return o;
            if (string.IsNullOrEmpty(shop) || string.IsNullOrEmpty(code)) return "";
            ProdLite own = null;
            lock (_prodIdxLock) { own = CodeOwnerLocked(code); }
            if (own != null && (own.Barcode ?? "").Trim().Length > 0)
            {
                o = FindProductObject(shop, own.Barcode.Trim());
                if (!string.IsNullOrEmpty(o)) return o;
            }
            return FindProductCodeObject(shop, code);
        }

        private static string FindProductCodeObject(string shop, string code)
        {
            if (string.IsNullOrEmpty(shop) || string.IsNullOrEmpty(code) || shop.IndexOf("\"codes\"", StringComparison.Ordinal) < 0) return "";
            // The needle is the code written as a JSON string literal, with '\' and '"' escaped,
            // and it is matched case-insensitively.
            string needle = "\"" + code.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            int from = 0;
            while (from < shop.Length)
            {
                int hit = shop.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
                if (hit < 0) break;
                from = hit + needle.Length;
                int open = -1;
                // Walks back from the hit to the '[' of the array holding it, giving up at any
                // other bracket or brace or after MwSaleCap characters.
                for (int j = hit - 1; j >= 0 && hit - j < MwSaleCap; j--)
                {
                    char jc = shop[j];
                    if (jc == '[') { open = j; break; }
                    if (jc == ']' || jc == '{' || jc == '}') break;
                }
                if (open < 0) continue;
                int p = open - 1;
                while (p >= 0 && (shop[p] == ' ' || shop[p] == '\t' || shop[p] == '\r' || shop[p] == '\n')) p--;
                if (p < 0 || shop[p] != ':') continue;
                p--;
                while (p >= 0 && (shop[p] == ' ' || shop[p] == '\t' || shop[p] == '\r' || shop[p] == '\n')) p--;
                // The bracket must follow a "codes" key, with only whitespace around the colon.
                // Here p is on the key's closing quote, so p - 6 is its opening quote.
                if (p < 6 || string.CompareOrdinal(shop, p - 6, "\"codes\"", 0, 7) != 0) continue;
                int left = EnclosingObjectStart(shop, p - 6);
                if (left < 0) continue;
                int depth = 0;
                int end = -1;
                bool inL = false;
                // Brace-matches forward from the enclosing '{' to its '}', skipping braces that
                // sit inside strings.
                for (int j = left; j < shop.Length; j++)
                {
                    char jc = shop[j];
                    if (inL) { if (jc == '\\') j++; else if (jc == '"') inL = false; continue; }
                    if (jc == '"') { inL = true; continue; }
                    if (jc == '{') depth++;
                    else if (jc == '}') { depth--; if (depth == 0) { end = j; break; } }
                }
                if (end <= left) continue;
                string obj = shop.Substring(left, end - left + 1);
                // Only objects with a "price" field and no "ticket_number" field count, so
                // ticket-shaped objects that also carry codes are skipped.
                if (obj.IndexOf("\"price\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (obj.IndexOf("\"ticket_number\"", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Re-parses and normalises the codes, so a hit that is only the object's own
                // barcode, or a text match that did not hold up, resumes the search after the
                // needle.
                if (!CodesContain(ParseCodesJson(obj, PrinterBridge.JsonStr(obj, "barcode")), code)) continue;
                return obj;
            }
            return "";
        }

        /// <summary>
        /// Raises best to 1,000,000 for an exact code match. A prefix match scores 800000 minus the
        /// code length (capped at 2000), so query "12" against code "1234" scores 799996 and
        /// shorter codes rank higher.
        /// </summary>
        private static int ProdCodesSearchScore(ProdLite p, string qLower, int best)
        {
            if (p == null || p.Codes == null || p.Codes.Length == 0 || string.IsNullOrEmpty(qLower)) return best;
            for (int i = 0; i < p.Codes.Length; i++)
            {
                string code = (p.Codes[i] ?? "").Trim().ToLowerInvariant();
                if (code.Length == 0) continue;
                if (code == qLower) { if (1000000 > best) best = 1000000; }
                else if (code.StartsWith(qLower, StringComparison.Ordinal))
                {
                    int sc = 800000 - System.Math.Min(code.Length, 2000);
                    if (sc > best) best = sc;
                }
            }
            return best;
        }

        /// <summary>
        /// A case-insensitive substring match against any code.
        /// </summary>
        private static bool CodesMatchQuery(string[] codes, string q)
        {
            if (codes == null || codes.Length == 0 || string.IsNullOrEmpty(q)) return false;
            for (int i = 0; i < codes.Length; i++)
                if (codes[i] != null && codes[i].IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Lowercases the codes and joins them with a leading space, ready to be appended to a
        /// product's search text.
        /// </summary>
        private static string ProdCodesBlob(ProdLite p)
        {
            return p != null && p.Codes != null && p.Codes.Length > 0 ? " " + string.Join(" ", p.Codes).ToLowerInvariant() : "";
        }

        /// <summary>code 作为副码时所属的商品。</summary>
        private ProdLite CodeHolderAsOtherLocked(string code, out bool asBarcode)
        {
            // asBarcode comes back true whenever any owner is found.
            ProdLite o = CodeOwnerLocked(code);
            asBarcode = o != null;
            return o;
        }

        private static string CodeAsTag(ProdLite holder, string code, bool asBc)
        {
            // Returns "shortCode" when the code was not found as a barcode. Otherwise it returns
            // "code" if the holder lists it as a secondary code, and "barcode" if not.
            if (!asBc) return "shortCode";
            return CodeIsOtherCodeOf(holder, code) ? "code" : "barcode";
        }

        /// <summary>bc 是 self 的副码，且整行 json 的 codes 里含 self 的主条码（主副码互换）。</summary>
        private static bool RowSwapsToOwnCode(string row, ProdLite self, string bc)
        {
            if (self == null || !CodeIsOtherCodeOf(self, bc)) return false;
            // The row's codes are normalised with bc as the row's own barcode.
            string[] rc = ParseCodesJson(row, bc);
            return CodesContain(rc, self.Barcode);
        }

        /// <summary>批内副码冲突：claimId&lt;=0 时只要在表里就算被占；否则只认别的商品认领。</summary>
        private static bool BatchCodeTaken(Dictionary<string, int> batchCodes, string code, int claimId)
        {
            // For example, with claimId 5, an entry of 5 is not taken, while an entry of 7 or -1
            // is taken.
            if (batchCodes == null || batchCodes.Count == 0 || string.IsNullOrEmpty(code)) return false;
            int o;
            if (!batchCodes.TryGetValue(code.Trim(), out o)) return false;
            return o <= 0 || claimId <= 0 || o != claimId;
        }

        /// <summary>ProdLine 的 codes：剔除 code↔别人 / 别人↔本商品 / 批内撞码 的项（同一条门店行：前一项认领副码，后面带相同 codes 的跳过）。</summary>
        private string GuardRowCodes(string row, ProdLite target, string ownBc, int claimId, Dictionary<string, int> batch, Dictionary<string, bool> batchSc, Dictionary<string, int> batchCodes, System.Text.StringBuilder conflicts, string uid, int rowId)
        {
            // Rows without a codes field pass through untouched, which leaves the local codes in
            // place when the row is upserted.
            if (string.IsNullOrEmpty(row) || !HasCodesField(row)) return row;
            List<string> rawList = ReadCodesRaw(row);
            string[] raw = NormCodes(rawList, ownBc);
            List<string> keep = new List<string>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                string c = raw[i];
                bool asBc;
                ProdLite holder;
                // Each code is looked up under the index lock. A code held by a different product
                // is logged as a conflict and dropped from the row.
                lock (_prodIdxLock) { holder = CodeHolderLocked(c, out asBc); }
                if (holder != null && !ReferenceEquals(holder, target))
                {
                    AppendCodeConflict(conflicts, uid, rowId, "codes", c, holder, asBc, false, false);
                    try { BootLog.Mark("barcode unique: code " + c + " of id " + rowId + " held by product " + holder.Id); } catch { }
                    continue;
                }
                int o;
                if (batch != null && batch.TryGetValue(c, out o))
                {
                    // A batch entry with no positive claim, or with another claimant, is a
                    // conflict. Whether it is reported as a barcode depends on whether batchSc has
                    // the code.
                    if (o <= 0 || o != claimId)
                    {
                        bool oSc = batchSc != null && batchSc.ContainsKey(c);
                        AppendCodeConflict(conflicts, uid, rowId, "codes", c, null, !oSc, false, false);
                        continue;
                    }
                }
                if (BatchCodeTaken(batchCodes, c, claimId))
                { AppendCodeConflict(conflicts, uid, rowId, "codes", c, null, true, false, false); continue; }
                keep.Add(c);
            }
            if (batchCodes != null)
                for (int i = 0; i < keep.Count; i++)
                    if (!batchCodes.ContainsKey(keep[i])) batchCodes[keep[i]] = claimId > 0 ? claimId : -1;
            // The original text is returned only when nothing was dropped or changed by
            // normalisation. Otherwise the codes array in the row is replaced.
            bool same = rawList != null && rawList.Count == keep.Count;
            if (same)
                for (int i = 0; i < keep.Count; i++) if (!string.Equals(rawList[i], keep[i], StringComparison.Ordinal)) { same = false; break; }
            return same ? row : PutJsonArrayRaw(row, "codes", CodesJsonArray(keep.ToArray()));
        }

        /// <summary>整体替换顶层某个数组字段（codes）；key 为 codes 时优先吃掉整个 [ ... ]，否则塞在末尾。</summary>
        private static string PutJsonArrayRaw(string obj, string key, string arrJson)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return obj;
            // Only the codes key can be replaced where it stands. Any other key, or codes with no
            // closing ']', falls through to appending.
            int k = key == "codes" ? FindCodesArrayOpen(obj) : -1;
            if (k >= 0)
            {
                int rb = k;
                bool inL = false;
                for (int q = k; q < obj.Length; q++)
                {
                    char ch = obj[q];
                    if (inL) { if (ch == '\\') q++; else if (ch == '"') inL = false; continue; }
                    if (ch == '"') { inL = true; continue; }
                    if (ch == ']') { rb = q; break; }
                }
                if (rb > k) return obj.Substring(0, k) + arrJson + obj.Substring(rb + 1);
            }
            int cb = obj.LastIndexOf('}');
            if (cb < 0) return obj;
            string head = obj.Substring(0, cb).TrimEnd();
            // Appends before the last '}', adding a comma unless the object is empty, so {}
            // becomes {"codes":[...]}.
            return head + (head.EndsWith("{") ? "" : ",") + "\"" + key + "\":" + arrJson + obj.Substring(cb);
        }

        /// <summary>某商品除了起步 barcode 还能叫什么。销售/预下单 带上这些副码，後台就不会建出叫「休闲裤 569」的重复行。</summary>
        private string[] ProductSalesCodes(string id, string bc)
        {
            ProdLite p = null;
            try { p = FindProdLite(bc ?? "", id ?? ""); } catch { p = null; }
            if (p == null || p.Gone || p.Codes == null || p.Codes.Length == 0) return null;
            // When an id is given and the product found has a different one, the result is kept
            // only if it was found through a non-empty barcode.
            if ((id ?? "").Length > 0 && p.Id > 0 && p.Id.ToString(CultureInfo.InvariantCulture) != id)
            {
                if ((bc ?? "").Length == 0) return null;
            }
            List<string> outKeys = new List<string>(p.Codes.Length + 1);
            // The main barcode comes first, unless IsDupBarcode rejects it, followed by the
            // secondary codes.
            if ((p.Barcode ?? "").Trim().Length > 0 && !IsDupBarcode(p.Barcode)) outKeys.Add(p.Barcode.Trim());
            outKeys.AddRange(p.Codes);
            return outKeys.ToArray();
        }

        /// <summary>
        /// n counts the entries already in sb and decides whether a comma is needed. The updated
        /// count is returned. Only the first 64 non-empty probes are checked, and codes held by
        /// self are not reported.
        /// </summary>
        private int CodeCheckCodesPart(System.Text.StringBuilder sb, string path, ProdLite self, int n)
        {
            // 多码：逗号分隔的 codes=甲,乙,丙
            string codesQ = (QueryVal(path, "codes") ?? "").Trim();
            if (codesQ.Length == 0) return n;
            string[] probe = codesQ.Split(new char[] { ',' });
            for (int i = 0, take = 0; i < probe.Length && take < 64; i++)
            {
                string p = (probe[i] ?? "").Trim();
                if (p.Length == 0) continue;
                ++take;
                bool holderAsBc; ProdLite holder;
                lock (_prodIdxLock) { holder = CodeHolderLocked(p, out holderAsBc); }
                if (holder == null || ReferenceEquals(holder, self)) continue;
                if (n > 0) sb.Append(',');
                sb.Append("{\"field\":\"codes\",\"code\":").Append(JsonQuoteStr(p))
                  .Append(",\"as\":").Append(JsonQuoteStr(CodeAsTag(holder, p, holderAsBc)))
                  .Append(",\"product\":").Append(ProdLiteObjectJson(holder)).Append('}');
                ++n;
            }
            return n;
        }

        /// <summary>产品合并记录落盘文件。</summary>
        private string ProdMergeLogFile()
        {
            // The file sits in the store directory.
            return Path.Combine(StoreDir(), "product-merges.jsonl");
        }

        /// <summary>拦 /api/product-merge（GET 列表 / POST 写记录或代发 master）。</summary>
        private HttpRes TryProdMergeRoute(HttpReq req, string path, string method, bool loop, string device, string user, string kind)
        {
            // Null means the request is not for this route. Loopback calls skip the pairing check,
            // but every call still needs database access.
            if (path != "/api/product-merge") return null;
            if (!loop) { if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403,"{\"ok\":false,\"error\":\"need_pair\"}"); }
            if (!AllowDb(req)) return Json(401,"{\"ok\":false,\"error\":\"need access code\"}");
            if (method == "GET")  return ProdMergeListJson(req);
            if (method != "POST") return Json(405,"{\"ok\":false}");
            // A host of kind "slave" forwards the POST instead of applying it.
            if (HubKind() == "slave") return ProdMergeViaMaster(req, user);
            HttpRes gate = ProdMergeGate(req, loop, kind, ref user);
            return gate ?? HandleProductMerge(req, user, device, kind);
        }

        /// <summary>操作人是否有「编辑产品」权限。</summary>
        private bool ProdMergePermOk(string user, string kind)
        {
            bool matched;
            System.Collections.Generic.Dictionary<string, object> o = HaiUserPack(user, kind, out matched);
            // When HaiUserPack reports a match, permission is granted without checking
            // editProducts.
            if (matched) return true;
            return o != null && HaiPermBool(o, "editProducts", false);
        }

        /// <summary>从机：把合并/撤销转发给主板（本机没有目录表，不能在这动手）。</summary>
        private HttpRes ProdMergeViaMaster(HttpReq req, string user)
        {
            // Strips the scheme, any path and a trailing slash from the master host, leaving host
            // or host:port.
            string mip = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = mip.IndexOf('/');
            if (slash >= 0) mip = mip.Substring(0, slash);
            if (mip.Length == 0) return Json(200,"{\"ok\":false,\"error\":\"no_master\"}");
            if (mip.IndexOf(':') < 0) mip += ":18765";
            string raw = FetchRemoteJson("POST", "http://" + mip + "/api/product-merge",
                ProdMergeStampHandheld(req, BodyText(req.Body)), "", _deviceId, "pc", user ?? "", 10000);
            // An empty reply, or one that doesn't start with '{', becomes a "master" error.
            // Otherwise the master's JSON is passed through.
            return string.IsNullOrEmpty(raw) || raw.TrimStart().Length == 0 || raw.TrimStart()[0] != '{'
                ? Json(200,"{\"ok\":false,\"error\":\"master\"}") : Json(200, raw);
        }

        /// <summary>{"winnerId":n,...} 里的整数 id 取出来。</summary>
        private static int ProdMergeIdOf(string raw, string key)
        {
            // Takes the bare value first and then a quoted one, so "winnerId":12 and
            // "winnerId":"12" both give 12. Anything unparsable gives 0.
            string v = ShopTicketSync.JsonBare(raw, key);
            if (v.Length == 0) v = ShopTicketSync.JsonStr(raw, key);
            int n;
            return int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
    }
}

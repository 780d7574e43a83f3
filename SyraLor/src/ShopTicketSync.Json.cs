/*
 * Reads and edits a shop JSON file as raw bytes, never parsing it into objects or reserializing
 * it, so every byte outside the edited spans stays as it was. FindArrayOpen or FindKeyValue
 * locates a key; MatchBracket, MatchObject and EndOfJsonValue then measure the value while
 * skipping string contents, and these offsets drive paging (PageArrayObjects, TakeArrayPage,
 * ForEachProduct), slicing (CopyValueRaw, WrapKeySpan) and splicing (StripMembers, AttachMember,
 * EnsureArrayMember). Offsets are byte indexes into the caller's array, so they go stale as soon
 * as a new array is built from it. The nested classes are plain accumulators for day-cash totals,
 * rankings and per-product sales, and DayCashSum reads ticket JSON through JsonBare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    public static partial class ShopTicketSync
    {
        /// <summary>
        /// Recorre el array `key` (sales[] en orden documento); si take=0, solo cuenta.
        /// Devuelve el total de elementos del array. Página = objetos JSON completos sin mapear a objeto C#.
        /// </summary>
        public static int PageArrayObjects(byte[] json, string key, int skip, int take, List<string> page)
        {
            // The page is emptied before any check, so the caller never sees stale entries even
            // when the method returns 0 early.
            if (page != null)
                page.Clear();
            if (json == null || string.IsNullOrEmpty(key))
                return 0;
            // Negative bounds are clamped rather than rejected; with take = 0 no object is ever
            // added, but every object is still counted.
            if (skip < 0)
                skip = 0;
            if (take < 0)
                take = 0;
            // Only "sales" goes through FindSalesArrayOpen; if that yields nothing, the first
            // plain "sales":[ match is used instead.
            int open = key == "sales" ? FindSalesArrayOpen(json) : FindArrayOpen(json, key);
            if (open < 0)
                open = FindArrayOpen(json, key);
            if (open < 0)
                return 0;

            int i = SkipWs(json, open + 1);
            int matched = 0;
            // Caps the loop at 5,000,000 steps as a hard bound on work for very large or malformed
            // input.
            int guard = 0;
            while (i < json.Length && guard++ < 5000000)
            {
                i = SkipWs(json, i);
                // 93 is ASCII ']', the end of the array.
                if (i >= json.Length || json[i] == 93)
                    break;
                if (json[i] == 44)
                {
                    i++;
                    continue;
                }
                // Anything that is not an object (123 is '{') stops the scan, so an array of
                // numbers or strings reports 0 and a mixed array is counted only up to its first
                // non-object element.
                if (json[i] != 123)
                    break;
                int objEnd = MatchObject(json, i);
                // An unterminated object ends the scan; the count keeps only the objects completed
                // before it.
                if (objEnd < 0)
                    break;
                // Example: with skip = 10 and take = 5, the objects whose zero-based position is
                // 10 through 14 are copied, and the loop keeps going so the returned total covers
                // the whole array.
                if (page != null && matched >= skip && page.Count < take)
                    page.Add(Encoding.UTF8.GetString(json, i, objEnd - i + 1));
                matched++;
                i = objEnd + 1;
            }
            return matched;
        }

        /// <summary>
        /// Paginación por posición de byte: empieza en startByte (o al abrir el array) y toma hasta `take`
        /// objetos; nextByte indica dónde seguir (o el ']' de cierre).
        /// </summary>
        public static int TakeArrayPage(byte[] json, string key, int startByte, int take, List<string> page, out int nextByte)
        {
            if (page != null)
                page.Clear();
            // nextByte stays -1 only when nothing could be located; every later exit sets it.
            nextByte = -1;
            // Unlike PageArrayObjects, take below 1 is not a count-only mode; it returns 0
            // immediately.
            if (json == null || string.IsNullOrEmpty(key) || take < 1)
                return 0;
            int i;
            // An in-range startByte is used unchecked; it is expected to be a nextByte from an
            // earlier call, sitting on a comma, whitespace or element start inside the array.
            if (startByte >= 0 && startByte < json.Length)
                i = startByte;
            else
            {
                int open0 = key == "sales" ? FindSalesArrayOpen(json) : FindArrayOpen(json, key);
                if (open0 < 0)
                    open0 = FindArrayOpen(json, key);
                if (open0 < 0)
                    return 0;
                i = SkipWs(json, open0 + 1);
            }
            int taken = 0;
            int guard = 0;
            while (i < json.Length && guard++ < 5000000)
            {
                i = SkipWs(json, i);
                if (i >= json.Length)
                    break;
                // At the closing ']' nextByte points at it, so a caller can detect the end by
                // json[nextByte] being ']'. Example: for [{a},{b},{c}] with take 2, the first call
                // returns 2; the second takes {c}, then meets ']' and returns 1 with nextByte on
                // ']'.
                if (json[i] == 93)
                {
                    nextByte = i;
                    return taken;
                }
                if (json[i] == 44)
                {
                    i++;
                    continue;
                }
                if (json[i] != 123)
                    break;
                int objEnd = MatchObject(json, i);
                if (objEnd < 0)
                    break;
                if (page != null)
                    page.Add(Encoding.UTF8.GetString(json, i, objEnd - i + 1));
                taken++;
                i = objEnd + 1;
                // After a full page, nextByte sits just past the last '}', usually on the comma
                // that the next call skips.
                if (taken >= take)
                {
                    nextByte = i;
                    return taken;
                }
            }
            // Reached on truncated or malformed data; nextByte may equal json.Length, which the
            // next call treats as out of range and restarts from the array opening.
            nextByte = i;
            return taken;
        }

        // JSON completo en bytes (no UTF-8 por pieza: evita romper escapes \u en streaming)
        public static void ForEachProduct(byte[] data, Action<int, int> fn)
        {
            if (data == null || fn == null) return;
            // Only the first "products" key whose value is an array is walked.
            int open = FindArrayOpen(data, "products");
            if (open < 0) return;
            int arrEnd = MatchBracket(data, open);
            // With an unterminated array the scan is bounded by the end of the data instead.
            if (arrEnd < 0) arrEnd = data.Length;
            int i = SkipWs(data, open + 1);
            int guard = 0;
            // The loop is capped at 400,000 steps.
            while (i < arrEnd && guard++ < 400000)
            {
                i = SkipWs(data, i);
                if (i >= arrEnd) return;
                if (data[i] == 93) return;
                if (data[i] == 44) { i++; continue; }
                if (data[i] != 123) return;
                int objEnd = MatchObject(data, i);
                if (objEnd < 0) break;
                // An object that closes beyond the array's own closing bracket stops the walk
                // rather than being handed out.
                if (objEnd > arrEnd) return;
                // fn receives the index of the object's '{' and of its matching '}', both
                // inclusive, into data.
                fn(i, objEnd);
                i = objEnd + 1;
            }
        }

        /// <summary>
        /// Works on a decoded string and matches the first "key" text case-insensitively at any
        /// nesting depth; returns "" when the key is missing, has no ':' after it, or its value is
        /// not a quoted string.
        /// </summary>
        public static string JsonStr(string json, string key)
        {
            if (json == null || key == null) return "";
            string pat = "\"" + key + "\"";
            int at = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return "";
            at = json.IndexOf(':', at);
            if (at < 0) return "";
            at++;
            while (at < json.Length && (json[at] == ' ' || json[at] == '\t')) at++;
            // Only spaces and tabs are skipped after the colon, so a value that starts on the next
            // line yields "".
            if (at >= json.Length || json[at] != '"') return "";
            at++;
            var sb = new StringBuilder();
            for (; at < json.Length; at++)
            {
                char c = json[at];
                if (c == '\\' && at + 1 < json.Length) { sb.Append(json[++at]); continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Lee el valor de una clave JSON tanto si es número/bool (24) como string ("24").</summary>
        public static string JsonBare(string json, string key)
        {
            if (json == null || key == null) return "";
            string pat = "\"" + key + "\"";
            int at = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return "";
            at = json.IndexOf(':', at);
            if (at < 0) return "";
            at++;
            while (at < json.Length && (json[at] == ' ' || json[at] == '\t')) at++;
            // A quoted value is handed to JsonStr, which searches again from the start and so
            // finds the same first occurrence.
            if (at < json.Length && json[at] == '"') return JsonStr(json, key);
            int from = at;
            while (at < json.Length)
            {
                char c = json[at];
                // A bare value runs to the first delimiter: "qty": 24, gives "24" and "x":null}
                // gives "null".
                if (c == ',' || c == '}' || c == ']' || c == ' ' || c == '\r' || c == '\n') break;
                at++;
            }
            return json.Substring(from, at - from);
        }

        // Comprueba que un producto está en el fichero (por uid)
        public static bool HasUid(byte[] data, string uid) { return ContainsUid(data, uid); }

        /// <summary>
        /// Matches only the compact form "uid":"value" with no whitespace around the colon,
        /// comparing UTF-8 bytes exactly.
        /// </summary>
        private static bool ContainsUid(byte[] data, string uid)
        {
            if (String.IsNullOrEmpty(uid)) return false;
            return IndexOf(data, "\"uid\":\"" + uid + "\"", 0) >= 0;
        }

        /// <summary>
        /// Same exact compact byte match as ContainsUid, for any key.
        /// </summary>
        private static bool ContainsQuotedValue(byte[] data, string key, string value)
        {
            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(value)) return false;
            return IndexOf(data, "\"" + key + "\":\"" + value + "\"", 0) >= 0;
        }

        /// <summary>
        /// Returns the index of the '[' for the first occurrence of "key" that is followed, after
        /// optional whitespace, by ':' and then '['. Other occurrences are passed over, so for
        /// {"products":5,"x":{"products":[]}} the nested array is found.
        /// </summary>
        private static int FindArrayOpen(byte[] d, string key)
        {
            // The key is ASCII-encoded, so non-ASCII characters in it become '?' and will not
            // match the UTF-8 bytes of the file.
            byte[] tok = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int s = 0;
            while (true)
            {
                int at = IndexOfBytes(d, tok, s);
                if (at < 0) return -1;
                int j = SkipWs(d, at + tok.Length);
                if (j < d.Length && d[j] == (byte)':')
                {
                    j = SkipWs(d, j + 1);
                    if (j < d.Length && d[j] == (byte)'[') return j;
                }
                // The search resumes just after the rejected occurrence.
                s = at + tok.Length;
            }
        }

        /// <summary>Busca el ÚLTIMO "key":[ del fichero.</summary>
        private static int FindArrayOpenFromEnd(byte[] d, string key)
        {
            // Mirror of FindArrayOpen that scans positions from the end backwards, so the first
            // hit is the last qualifying occurrence in the file.
            if (d == null || string.IsNullOrEmpty(key)) return -1;
            byte[] tok = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int start = d.Length - tok.Length;
            for (int s = start; s >= 0; s--)
            {
                bool ok = true;
                for (int o = 0; o < tok.Length; o++)
                    if (d[s + o] != tok[o]) { ok = false; break; }
                if (!ok) continue;
                int j = SkipWs(d, s + tok.Length);
                if (j >= d.Length || d[j] != (byte)':') continue;
                j = SkipWs(d, j + 1);
                if (j >= d.Length || d[j] != (byte)'[') continue;
                return j;
            }
            return -1;
        }

        // Dado el índice de un '[' o '{', devuelve el índice de su cierre — ignora todo lo que
        // venga dentro de cadenas (así un '{' o ']' dentro de un nombre no rompe nada).
        private static int MatchBracket(byte[] d, int open)
        {
            // Counts only square brackets, so it must start on a '['; braces are not tracked, and
            // MatchObject is the counterpart for '{'. Returns -1 when the bracket is never closed.
            int depth = 0; bool str = false; bool esc = false;
            for (int i = open; i < d.Length; i++)
            {
                byte c = d[i];
                // Inside a string, a backslash marks the next byte as escaped, so \" does not end
                // the string and brackets in text never change the depth.
                if (str) { if (esc) esc = false; else if (c == (byte)'\\') esc = true; else if (c == (byte)'"') str = false; continue; }
                if (c == (byte)'"') { str = true; continue; }
                if (c == (byte)'[') depth++;
                else if (c == (byte)']') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Same string-aware scan as MatchBracket, counting braces; returns the index of the
        /// matching '}' or -1.
        /// </summary>
        private static int MatchObject(byte[] d, int open)
        {
            int depth = 0; bool str = false; bool esc = false;
            for (int i = open; i < d.Length; i++)
            {
                byte c = d[i];
                if (str) { if (esc) esc = false; else if (c == (byte)'\\') esc = true; else if (c == (byte)'"') str = false; continue; }
                if (c == (byte)'"') { str = true; continue; }
                if (c == (byte)'{') depth++;
                else if (c == (byte)'}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Skips the four JSON whitespace bytes (space, LF, CR, tab) and returns d.Length when only
        /// whitespace remains.
        /// </summary>
        private static int SkipWs(byte[] d, int i)
        {
            while (i < d.Length && (d[i] == 32 || d[i] == 10 || d[i] == 13 || d[i] == 9)) i++;
            return i;
        }

        /// <summary>
        /// The token is converted to UTF-8, so non-ASCII values are compared in the file's byte
        /// form.
        /// </summary>
        private static int IndexOf(byte[] data, string token, int start)
        {
            return IndexOfBytes(data, Encoding.UTF8.GetBytes(token), start);
        }

        /// <summary>
        /// A plain byte-by-byte search, O(data × token); when the token is longer than data, max is
        /// negative and -1 is returned.
        /// </summary>
        private static int IndexOfBytes(byte[] data, byte[] token, int start)
        {
            if (data == null || token == null || token.Length == 0) return -1;
            int max = data.Length - token.Length;
            for (int i = start; i <= max; i++)
            {
                bool ok = true;
                for (int j = 0; j < token.Length; j++)
                    if (data[i + j] != token[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Inserts insert before data[index]; index must lie between 0 and data.Length.
        /// </summary>
        private static byte[] Splice(byte[] data, int index, byte[] insert)
        {
            byte[] output = new byte[data.Length + insert.Length];
            Buffer.BlockCopy(data, 0, output, 0, index);
            Buffer.BlockCopy(insert, 0, output, index, insert.Length);
            Buffer.BlockCopy(data, index, output, index + insert.Length, data.Length - index);
            return output;
        }

        // Tiene este shop.json el array "products" (el dueño del inventario)?
        public static bool HasShopProducts(byte[] data) { return FindArrayOpen(data, "products") >= 0; }

        /// <summary>
        /// El inventario en disco representa el catálogo entero. Un entrante con menos de la mitad de
        /// tamaño en "products" NO lo sustituye.
        /// </summary>
        public static bool IncomingProductsTooThin(byte[] incoming, byte[] disk)
        {
            // Sizes are compared in bytes from '[' to the closing ']', not by number of products.
            if (incoming == null || disk == null) return false;
            int dOpen = FindArrayOpen(disk, "products");
            if (dOpen < 0) return false;
            int dEnd = MatchBracket(disk, dOpen);
            if (dEnd < dOpen) return false;
            int dLen = dEnd - dOpen;
            // When the array on disk spans 40,000 bytes or less, any incoming file is accepted.
            if (dLen <= 40000) return false; // catálogo pequeño en disco → no aplica el tope
            int iOpen = FindArrayOpen(incoming, "products");
            // An incoming file with no products array, or one that is never closed, counts as too
            // thin once the disk catalogue is large.
            if (iOpen < 0) return true;
            int iEnd = MatchBracket(incoming, iOpen);
            if (iEnd < iOpen) return true;
            int iLen = iEnd - iOpen;
            // Example: a disk span of 100,000 against 45,000 incoming gives 90,000 < 100,000, so
            // true; 50,000 incoming gives 100,000, so false.
            return iLen * 2 < dLen;
        }
        /// <summary>Si el shop llega envuelto en {"ok":...,"db":{...}}, devuelve el objeto "db".</summary>
        public static byte[] UnwrapShopEnvelope(byte[] data)
        {
            // Input under 30 bytes, or anything that fails a check below, comes back as the same
            // array.
            if (data == null || data.Length < 30) return data;
            int i = 0;
            // Skips a UTF-8 byte order mark (EF BB BF).
            if (data.Length >= 3 && data[0] == 239 && data[1] == 187 && data[2] == 191) i = 3;
            i = SkipWs(data, i);
            if (i >= data.Length || data[i] != 123) return data;
            int shopOpen = -1, shopClose = -1;
            bool any = false;
            int q = SkipWs(data, i + 1);
            // Walks the root object's members; commas take iterations of their own, so the 40-step
            // cap covers roughly 20 members.
            for (int guard = 0; q < data.Length && guard < 40; guard++)
            {
                q = SkipWs(data, q);
                if (q >= data.Length || data[q] == 125) break;
                if (data[q] == 44) { q++; continue; }
                // A member that does not start with a quote means this is not a plain object, so
                // the input is returned.
                if (data[q] != 34) return data;
                int ks = q + 1;
                int ke = SkipJsonString(data, q);
                if (ke <= ks) return data;
                // The code treats SkipJsonString's result as the index just past the closing
                // quote, so keyLen is the key's length without quotes.
                int keyLen = ke - ks - 1;
                // isShop is set for the key ok and isData for db; only their presence and the db
                // object's position matter here.
                bool isShop = keyLen == 2 && data[ks] == (byte)'o' && data[ks + 1] == (byte)'k';
                bool isData = keyLen == 2 && data[ks] == (byte)'d' && data[ks + 1] == (byte)'b';
                q = SkipWs(data, ke);
                if (q >= data.Length || data[q] != 58) return data;
                q = SkipWs(data, q + 1);
                if (q >= data.Length) return data;
                if (isShop) any = true;
                if (data[q] == 123)
                {
                    int e = MatchObject(data, q);
                    if (e < 0) return data;
                    // If db occurs more than once, the last one wins.
                    if (isData) { shopOpen = q; shopClose = e; }
                    q = e + 1;
                    continue;
                }
                if (data[q] == 91)
                {
                    int e = MatchBracket(data, q);
                    if (e < 0) return data;
                    q = e + 1;
                    continue;
                }
                if (data[q] == 34)
                {
                    q = SkipJsonString(data, q);
                    continue;
                }
                while (q < data.Length && data[q] != 44 && data[q] != 125) q++;
            }
            // Unwrapping needs both an ok key and a db object; for
            // {"ok":true,"db":{"products":[...]}} the result is the bytes of the db object, from
            // '{' to '}'.
            if (!any || shopOpen < 0 || shopClose < shopOpen) return data;
            int len = shopClose - shopOpen + 1;
            if (len < 30) return data;
            byte[] inner = new byte[len];
            Buffer.BlockCopy(data, shopOpen, inner, 0, len);
            // The inner object must itself hold a products array, otherwise the full envelope is
            // kept.
            if (!HasShopProducts(inner)) return data;
            return inner;
        }

        /// <summary>
        /// [from,to) ocupa `"key":...` con la coma de separación: del `"` de apertura de la clave hasta el
        /// último byte del valor. Trocear shop.json como bytes crudos queda intacto dentro de los strings
        /// y nunca pasa por Newtonsoft ni reserializa.
        /// </summary>
        public static bool FindMemberSpan(byte[] d, string key, out int from, out int to)
        {
            // The span is half-open: to is exclusive.
            from = -1;
            to = -1;
            int keyAt, valFrom, valTo;
            if (!FindKeyValue(d, key, out keyAt, out valFrom, out valTo)) return false;
            int f = keyAt;
            int t = valTo;
            int q = SkipWs(d, t);
            // For a member that is not the last one, the comma after it is removed; for the last
            // member, the comma before it is taken instead. Example with {"a":1,"b":2}: "a" gives
            // [1,7), leaving {"b":2}; "b" gives [6,12), leaving {"a":1}.
            if (q < d.Length && d[q] == 44)
                t = q + 1; // traga la coma de separación entre miembros
            else
            {
                int p = f - 1;
                while (p >= 0 && (d[p] == 32 || d[p] == 10 || d[p] == 13 || d[p] == 9)) p--;
                if (p >= 0 && d[p] == 44) f = p;
            }
            from = f;
            to = t;
            return to > from;
        }

        /// <summary>
        /// Localiza el primer nodo `"key":` y el rango EXACTO del valor [valFrom,valTo). Respeta cadenas
        /// (no confunde nombres que contengan ':'/'{'/'[' dentro de texto).
        /// </summary>
        public static bool FindKeyValue(byte[] d, string key, out int keyAt, out int valFrom, out int valTo)
        {
            keyAt = -1;
            valFrom = -1;
            valTo = -1;
            if (d == null || string.IsNullOrEmpty(key)) return false;
            // The key is found by a raw byte search, so the first "key" followed by ':' at any
            // depth wins; string awareness applies only to measuring the value.
            byte[] pat = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int s = 0;
            while (true)
            {
                int at = IndexOfBytes(d, pat, s);
                if (at < 0) return false;
                int q = SkipWs(d, at + pat.Length);
                if (q < d.Length && d[q] == 58)
                {
                    q = SkipWs(d, q + 1);
                    if (q >= d.Length) return false;
                    int e = EndOfJsonValue(d, q);
                    // An unterminated value (-1) or an empty one, as in "k": , makes this
                    // occurrence fail, and the search moves on to the next one.
                    if (e > q)
                    {
                        keyAt = at;
                        valFrom = q;
                        valTo = e;
                        return true;
                    }
                }
                s = at + pat.Length;
            }
        }

        /// <summary>Fin del valor JSON en d[i] respetando cadenas y escapes (string/number/literal).</summary>
        public static int EndOfJsonValue(byte[] d, int i)
        {
            // Returns the exclusive end of the value: one past the closing '}' or ']', past the
            // string as SkipJsonString reports it, or the first delimiter of a bare literal.
            // Example: at the 1 of "n":12, it returns the index of the comma.
            if (d == null || i < 0 || i >= d.Length) return -1;
            byte c0 = d[i];
            if (c0 == (byte)'{')
            {
                int m = MatchObject(d, i);
                return m < 0 ? -1 : m + 1;
            }
            if (c0 == (byte)'[')
            {
                int m = MatchBracket(d, i);
                return m < 0 ? -1 : m + 1;
            }
            if (c0 == (byte)'"') return SkipJsonString(d, i);
            while (i < d.Length)
            {
                byte c = d[i];
                if (c == 44 || c == 125 || c == 93 || c == 32 || c == 10 || c == 13 || c == 9) break;
                i++;
            }
            return i;
        }

        /// <summary>
        /// Quita del shop los miembros indicados (con su coma), sin reserializar.
        /// </summary>
        public static byte[] StripMembers(byte[] data, string[] keys)
        {
            if (data == null || keys == null || keys.Length == 0) return data;
            List<int> froms = new List<int>();
            List<int> tos = new List<int>();
            for (int ki = 0; ki < keys.Length; ki++)
            {
                int f, to;
                // Keys that are absent are silently skipped; duplicate keys resolve to the same
                // span and are merged below.
                if (!FindMemberSpan(data, keys[ki], out f, out to)) continue;
                froms.Add(f);
                tos.Add(to);
            }
            if (froms.Count == 0) return data;
            // A selection sort by start offset, moving the matching end with each start so the
            // pairs stay together.
            for (int i = 0; i < froms.Count - 1; i++)
            {
                int m = i;
                for (int k = i + 1; k < froms.Count; k++)
                    if (froms[k] < froms[m]) m = k;
                if (m != i)
                {
                    int tf = froms[i]; froms[i] = froms[m]; froms[m] = tf;
                    int tt = tos[i]; tos[i] = tos[m]; tos[m] = tt;
                }
            }
            int w = 0;
            for (int i = 0; i < froms.Count; i++)
            {
                // Overlapping or touching spans are merged, which happens when one member took its
                // trailing comma and the next, being last, took its leading comma.
                if (w > 0 && froms[i] <= tos[w - 1])
                {
                    if (tos[i] > tos[w - 1]) tos[w - 1] = tos[i];
                    continue;
                }
                froms[w] = froms[i];
                tos[w] = tos[i];
                w++;
            }
            while (froms.Count > w)
            {
                froms.RemoveAt(froms.Count - 1);
                tos.RemoveAt(tos.Count - 1);
            }
            int total = data.Length;
            for (int i = 0; i < froms.Count; i++) total -= tos[i] - froms[i];
            // If removal would leave fewer than two bytes, the data is returned unchanged.
            if (total < 2) return data;
            byte[] stripped = new byte[total];
            int o = 0;
            int p = 0;
            for (int i = 0; i < froms.Count; i++)
            {
                if (froms[i] > p)
                {
                    int seg = froms[i] - p;
                    Buffer.BlockCopy(data, p, stripped, o, seg);
                    o += seg;
                }
                p = tos[i];
            }
            if (p < data.Length)
            {
                Buffer.BlockCopy(data, p, stripped, o, data.Length - p);
                o += data.Length - p;
            }
            if (o != stripped.Length)
            {
                byte[] fix = new byte[o];
                Buffer.BlockCopy(stripped, 0, fix, 0, o);
                stripped = fix;
            }
            // Merged removals can leave a dangling comma. Example: stripping "b" and "c" from
            // {"a":1,"b":2,"c":3} removes [7,18), leaving {"a":1,} before this call trims it to
            // {"a":1}.
            return DropTrailingComma(stripped);
        }

        /// <summary>Quita la coma previa si el contenido acaba en `,}` . Idempotente.</summary>
        public static byte[] DropTrailingComma(byte[] data)
        {
            // Only the final '}' of the data is examined, and any byte ≤ 32 counts as whitespace;
            // at most one comma is removed.
            if (data == null || data.Length < 4) return data;
            int end = data.Length - 1;
            while (end >= 0 && data[end] <= 32) end--;
            if (end < 2 || data[end] != 125) return data;
            int p = end - 1;
            while (p >= 0 && data[p] <= 32) p--;
            if (p < 1 || data[p] != 44) return data;
            byte[] o = new byte[data.Length - 1];
            Buffer.BlockCopy(data, 0, o, 0, p);
            Buffer.BlockCopy(data, p + 1, o, p, data.Length - p - 1);
            return o;
        }

        /// <summary>Envuelve clave + valor crudos: `{"sales":[...]}`.</summary>
        public static byte[] WrapKeySpan(string key, byte[] src, int from, int to)
        {
            // Returns null for a bad range; from is inclusive and to is exclusive, and the bytes
            // are copied as they are without checking that they form valid JSON.
            if (src == null || string.IsNullOrEmpty(key) || from < 0 || to <= from || to > src.Length) return null;
            byte[] head = Encoding.UTF8.GetBytes("{\"" + key + "\":");
            int len = to - from;
            byte[] o = new byte[head.Length + len + 1];
            Buffer.BlockCopy(head, 0, o, 0, head.Length);
            Buffer.BlockCopy(src, from, o, head.Length, len);
            // 0x7d is the closing '}'.
            o[o.Length - 1] = 0x7d;
            return o;
        }

        public static byte[] CopyArrayWrapped(byte[] shop, string srcKey, string destKey)
        {
            if (shop == null || string.IsNullOrEmpty(srcKey)) return null;
            int open = FindArrayOpen(shop, srcKey);
            if (open < 0) return null;
            int close = MatchBracket(shop, open);
            if (close < open) return null;
            // close + 1 keeps the closing bracket inside the copied span; an empty destKey keeps
            // the source key name.
            return WrapKeySpan(string.IsNullOrEmpty(destKey) ? srcKey : destKey, shop, open, close + 1);
        }

        /// <summary>Valor crudo de una clave (primera aparición). Null si no existe.</summary>
        public static byte[] CopyValueRaw(byte[] shop, string key)
        {
            int keyAt, valFrom, valTo;
            // The first occurrence at any depth is used, and the result is a fresh copy that does
            // not share the file's array.
            if (!FindKeyValue(shop, key, out keyAt, out valFrom, out valTo)) return null;
            int len = valTo - valFrom;
            byte[] o = new byte[len];
            Buffer.BlockCopy(shop, valFrom, o, 0, len);
            return o;
        }

        /// <summary>un objeto nuevo con las claves y valores indicados, SIN reserializar nada.</summary>
        public static byte[] BuildObject(string[] keys, byte[][] values)
        {
            // Each value must already be a complete JSON fragment; keys are written without
            // escaping.
            if (keys == null || values == null || keys.Length == 0) return Encoding.UTF8.GetBytes("{}");
            int total = 2; // {}
            byte[][] heads = new byte[keys.Length][];
            int n = 0;
            // The first pass sizes the output and builds each "key": head; n ensures only members
            // after the first written one get a leading comma, even when earlier values were
            // skipped.
            for (int i = 0; i < keys.Length && i < values.Length; i++)
            {
                // Null or empty values drop their key. Example: keys {a,b} with values {1,null}
                // give {"a":1}; extra keys beyond values.Length are ignored.
                if (values[i] == null || values[i].Length == 0) continue;
                heads[i] = Encoding.UTF8.GetBytes((n == 0 ? "\"" : ",\"") + keys[i] + "\":");
                total += heads[i].Length + values[i].Length;
                n++;
            }
            byte[] o = new byte[total];
            o[0] = (byte)'{';
            int w = 1;
            for (int i = 0; i < keys.Length && i < values.Length; i++)
            {
                if (heads[i] == null) continue;
                Buffer.BlockCopy(heads[i], 0, o, w, heads[i].Length); w += heads[i].Length;
                Buffer.BlockCopy(values[i], 0, o, w, values[i].Length); w += values[i].Length;
            }
            o[w] = (byte)'}';
            return o;
        }

        /// <summary>
        /// Si `file` no tiene el array `key`, le inyecta un array vacío antes del último `}` sin tocar
        /// ningún byte del resto.
        /// </summary>
        public static byte[] EnsureArrayMember(byte[] file, string key)
        {
            if (string.IsNullOrEmpty(key)) return file;
            // A missing or tiny file becomes a new object holding only the empty array.
            if (file == null || file.Length < 2) return Encoding.UTF8.GetBytes("{\"" + key + "\":[]}");
            // Only an array value counts as present; a key holding a scalar or an object does not
            // stop the insertion.
            if (FindArrayOpen(file, key) >= 0) return file;
            int close = file.Length - 1;
            while (close >= 0 && file[close] <= 32) close--;
            // The data must end in '}' apart from trailing whitespace, otherwise it is returned
            // untouched.
            if (close < 0 || file[close] != 125) return file;
            int p = close - 1;
            while (p >= 0 && file[p] <= 32) p--;
            // For {} no comma is added, giving {"key":[]}; otherwise ,"key":[] goes just before
            // the final brace.
            bool empty = p >= 0 && file[p] == 123;
            byte[] ins = Encoding.UTF8.GetBytes(empty ? "\"" + key + "\":[]" : ",\"" + key + "\":[]");
            return Splice(file, close, ins);
        }

        /// <summary>
        /// Deja SOLO el shop con catálogo (versión, productos, borrados, demo y siguiente id).
        /// </summary>
        public static byte[] KeepProductCore(byte[] shop)
        {
            if (shop == null || FindArrayOpen(shop, "products") < 0) return shop;
            // Output members follow this fixed order whatever their order in the file, and each
            // value is the first occurrence found at any depth.
            string[] keys = { "schemaVersion", "products", "deletedProducts", "demoCleared", "nextId" };
            byte[][] vals = new byte[keys.Length][];
            int left = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                vals[i] = CopyValueRaw(shop, keys[i]);
                if (vals[i] != null) left++;
            }
            // BuildObject drops keys whose value was not found.
            if (left == 0) return shop;
            return BuildObject(keys, vals);
        }

        /// <summary>True si `dest` tiene menos de la mitad de objetos que `src` (o `src` no tiene ninguno).</summary>
        public static bool ModuleThinner(byte[] dest, string destKey, byte[] src, string srcKey)
        {
            // A null source counts as thinner, while a null or tiny destination (under 8 bytes)
            // does not.
            if (src == null) return true;
            if (dest == null || dest.Length < 8) return false;
            int srcCount = CountArrayObjects(src, srcKey);
            // Example: with 100 source objects, a destination of 49 is thinner (98 < 100) and 50
            // is not; a destination count of 0 or less returns false.
            if (srcCount <= 0) return true;
            int destCount = CountArrayObjects(dest, destKey);
            if (destCount <= 0) return false;
            return destCount * 2 < srcCount;
        }

        public static bool ShopHasModuleArray(byte[] shop, string key)
        {
            return shop != null && FindArrayOpen(shop, key) >= 0;
        }

        public static int ProductCount(byte[] shop) { return CountArrayObjects(shop, "products"); }

        /// <summary>
        /// Añade al shop el miembro `key` con el valor crudo de `moduleKey` en `module`, antes del último `}`.
        /// Si el shop ya tiene la clave, lo deja intacto.
        /// </summary>
        public static byte[] AttachMember(byte[] shop, string key, byte[] module, string moduleKey)
        {
            if (shop == null || module == null || string.IsNullOrEmpty(key)) return shop;
            int keyAt, valFrom, valTo;
            // An existing key anywhere in the shop, with any value, leaves it unchanged.
            if (FindKeyValue(shop, key, out keyAt, out valFrom, out valTo)) return shop;
            // An array under moduleKey is preferred; otherwise the first value of moduleKey of any
            // type is used.
            int open = FindArrayOpen(module, moduleKey);
            int from, to;
            if (open >= 0)
            {
                int close = MatchBracket(module, open);
                if (close < open) return shop;
                from = open;
                to = close + 1;
            }
            else
            {
                int modKeyAt;
                if (!FindKeyValue(module, moduleKey, out modKeyAt, out from, out to)) return shop;
            }
            int end = shop.Length - 1;
            while (end >= 0 && shop[end] <= 32) end--;
            if (end < 0 || shop[end] != 125) return shop;
            int p = end - 1;
            while (p >= 0 && shop[p] <= 32) p--;
            // As in EnsureArrayMember, the comma is left out when the shop is an empty object.
            bool empty = p >= 0 && shop[p] == 123;
            byte[] head = Encoding.UTF8.GetBytes(empty ? "\"" + key + "\":" : ",\"" + key + "\":");
            int len = to - from;
            byte[] o = new byte[shop.Length + head.Length + len];
            // Bytes before the final '}' are copied, then the new head and value, then the '}' and
            // any trailing whitespace. Example: {"a":1} with key "sales" and a module array [..]
            // gives {"a":1,"sales":[..]}.
            Buffer.BlockCopy(shop, 0, o, 0, end);
            Buffer.BlockCopy(head, 0, o, end, head.Length);
            Buffer.BlockCopy(module, from, o, end + head.Length, len);
            Buffer.BlockCopy(shop, end, o, end + head.Length + len, shop.Length - end);
            return o;
        }

        private static readonly string[] CatalogDisplayFields = { "es", "ca", "icon", "image" };
        private static readonly object _stockSkipLock = new object();
        /// <summary>
        /// Static and not readonly, so one list is shared by all callers in the process and the
        /// reference itself can be replaced.
        /// </summary>
        private static List<string> _stockSkips = new List<string>();

        // Acumula cantidades por tramo de producto y las descuenta del stock, del último tramo al primero.
        private sealed class SaleSpanNet
        {
            /// <summary>
            /// _a, _b and _q are parallel lists of span start, span end and quantity, kept in step
            /// by index.
            /// </summary>
            readonly List<int> _a = new List<int>(4), _b = new List<int>(4);
            readonly List<double> _q = new List<double>(4);
            public void Add(int start, int end, double qty)
            {
                int i = _a.IndexOf(start);
                // A second Add with the same start only adds to the quantity; its end value is
                // ignored.
                if (i >= 0) { _q[i] += qty; return; }
                _a.Add(start); _b.Add(end); _q.Add(qty);
            }
            public byte[] Apply(byte[] file)
            {
                // Each round applies the remaining span with the highest start. If an edit changes
                // the length only from its own span onward, the spans still pending, which lie
                // earlier, keep valid offsets.
                while (_a.Count > 0)
                {
                    int j = 0;
                    for (int k = 1; k < _a.Count; k++) if (_a[k] > _a[j]) j = k;
                    double q = _q[j];
                    // Net-zero entries are skipped. Example: Add(500,..,2), Add(100,..,1) and
                    // Add(500,..,-2) apply only -1 at 100.
                    if (q != 0.0) file = AddStockInRange(file, _a[j], _b[j], -q);
                    _a.RemoveAt(j); _b.RemoveAt(j); _q.RemoveAt(j);
                }
                return file;
            }
        }
        /// <summary>
        /// Mutable running totals for a day, filled by the methods below and written out in part by
        /// WhPendJson.
        /// </summary>
        public sealed class DayCashSum
        {
            public int N;
            public double Turnover;
            public double Cash, Card, Bizum, Voucher;
            public int NCash, NCard, NBizum, NVoucher;
            public int NReturn;
            public double ReturnAmt;
            public double Credit;
            public int NCredit;
            public double ValeSold;
            public int NValeSold;
            public List<string> Keys = new List<string>();
            // Un albarán guardado NO es dinero cobrado: se acumula aparte como pendiente.
            public double WhPend; // suma con signo del total de albaranes (+venta / -devolución)
            public int NWhPend;
            public int NWhPendRet;
            // Importe "re" de los tickets que no son albarán.
            public double Re;
            public int NRe;
            // Lo cobrado aparte de los tickets.
            public double Cobro;
            public int NCobro;
            public int NCobroUndo;
            public double SlvCash;
            public int NSlvCash;
            public string LastAt = "";

            internal void SlvCashTake(double signedCash, string json)
            {
                // Solo cuenta el efectivo de tickets marcados con wh_cash_slv = 1.
                if (Math.Abs(signedCash) <= 0.001 || string.IsNullOrEmpty(json) ||
                    json.IndexOf("\"wh_cash_slv\"", StringComparison.Ordinal) < 0) return;
                // The flag must trim to "1", so either "wh_cash_slv":1 or "wh_cash_slv":"1"
                // counts; the cheap IndexOf above avoids parsing tickets that lack the key.
                if (ShopTicketSync.JsonBare(json, "wh_cash_slv").Trim() != "1") return;
                SlvCash += signedCash;
                NSlvCash++;
            }

            /// <summary>
            /// MemberwiseClone is shallow, so the clone and the original share the same Keys list.
            /// </summary>
            internal DayCashSum CloneSum() { return (DayCashSum)MemberwiseClone(); }

            /// <summary>
            /// A no-op unless at least one count is positive; the three amounts go to their own
            /// totals, and their sum goes to both Turnover and Cobro, while Voucher is untouched.
            /// </summary>
            internal void CobroAdd(double cash, double card, double bizum, int nCobro, int nUndo)
            {
                if (nCobro <= 0 && nUndo <= 0) return;
                Cash += cash; Card += card; Bizum += bizum;
                Turnover += cash + card + bizum;
                Cobro += cash + card + bizum;
                NCobro += nCobro;
                NCobroUndo += nUndo;
            }

            internal bool WhPendTake(string method, int sign, double total, string json)
            {
                // Tickets whose method is not "Albaran" (case-insensitive) add only their re
                // amount, signed by sign on its absolute value, and return false.
                if (!string.Equals(method, "Albaran", StringComparison.OrdinalIgnoreCase))
                {
                    double reAmt = ReAmtOf(json);
                    if (reAmt != 0.0) { Re += sign * Math.Abs(reAmt); NRe++; }
                    return false;
                }
                // Example: sign -1 with total 30 lowers WhPend by 30 and counts a return; total is
                // used as given, without Math.Abs.
                WhPend += sign * total;
                if (sign < 0) NWhPendRet++;
                else NWhPend++;
                return true;
            }

            /// <summary>
            /// Every fragment starts with a comma, so the caller must be inside an object that
            /// already has a member; each group is written only when its counts are positive.
            /// </summary>
            internal void WhPendJson(StringBuilder sb)
            {
                if (sb == null) return;
                if (NWhPend > 0 || NWhPendRet > 0)
                {
                    sb.Append(",\"whPend\":").Append(MoneyStr(WhPend));
                    sb.Append(",\"nWhPend\":").Append(NWhPend);
                }
                if (NCobro > 0 || NCobroUndo > 0)
                {
                    sb.Append(",\"cobro\":").Append(MoneyStr(Cobro));
                    sb.Append(",\"nCobro\":").Append(NCobro);
                }
                if (NRe > 0)
                {
                    sb.Append(",\"re\":").Append(MoneyStr(Re));
                    sb.Append(",\"nRe\":").Append(NRe);
                }
                if (NSlvCash > 0)
                {
                    sb.Append(",\"slvCash\":").Append(MoneyStr(SlvCash));
                    sb.Append(",\"nSlvCash\":").Append(NSlvCash);
                }
            }

            internal static double ReAmtOf(string json)
            {
                if (string.IsNullOrEmpty(json)) return 0.0;
                int i = 0;
                int k;
                do
                {
                    // An occurrence preceded by a backslash sits inside an escaped JSON string
                    // (\"re\":{), so the search moves past it to the next one.
                    k = json.IndexOf("\"re\":{", i, StringComparison.Ordinal);
                    if (k < 0) return 0.0;
                    i = k + 6;
                } while (k > 0 && json[k - 1] == '\\');
                // The body ends at the first '}', so a nested object inside re cuts it short.
                int e = json.IndexOf('}', k);
                if (e < 0) return 0.0;
                // k + 5 is the '{' after "re":, and the length e - k - 4 runs through the '}'.
                // Example: "re":{"amt":12.5} gives 12.5; a missing or non-numeric amt gives 0.
                string body = json.Substring(k + 5, e - k - 4);
                double v;
                if (double.TryParse(JsonBare(body, "amt"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) return v;
                return 0.0;
            }
        }

        public sealed class RankRow
        {
            public string Name = "";
            public string Barcode = "";
            public double Qty;
            public double Amount;
        }

        public sealed class SaleRankBag
        {
            /// <summary>
            /// Keys are compared case-insensitively.
            /// </summary>
            public Dictionary<string, RankRow> ByKey =
                new Dictionary<string, RankRow>(StringComparer.OrdinalIgnoreCase);
        }

        public sealed class SlowRow
        {
            public string Name = "";
            public string Barcode = "";
            public string LastYmd = "";
            public long LastMs;
            public int Days;
        }

        public sealed class SlowBag
        {
            public Dictionary<string, SlowRow> ByKey =
                new Dictionary<string, SlowRow>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Unlike ByKey, which ignores case, HaveUid compares keys case-sensitively.
            /// </summary>
            public Dictionary<string, bool> HaveUid =
                new Dictionary<string, bool>(StringComparer.Ordinal);
        }

        /// <summary>
        /// LastAt and LastMs are kept side by side, the last time held both as text and as a
        /// millisecond count.
        /// </summary>
        public sealed class ProductSalesSum
        {
            public double Sold;
            public int TicketN;
            public int ReturnN;
            public string LastAt = "";
            public long LastMs;
            public bool KeepAll;
            public List<string> Tickets = new List<string>();
        }
    }
}

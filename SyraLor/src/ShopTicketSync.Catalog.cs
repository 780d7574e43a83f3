/*
 * Merges and edits a JSON catalog and supplier list by working directly on the text or UTF-8
 * bytes, finding each member by position instead of parsing the document into objects. String
 * helpers read and write top-level string members of one object. Byte helpers locate, insert,
 * replace or cut elements of the "suppliers", "products", "catalog" and "catalogGone" arrays by
 * splicing byte ranges. GuardWholeCatalog combines an incoming catalog with the one on disk. It
 * keeps images, pack values and deletion tombstones from the disk copy, and takes from the
 * incoming copy only the edits that its "catalogEdits" tags allow. Supplier helpers collect alias
 * names, rename pairs and live names, and compare supplier codes so that leading zeros do not
 * matter.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace SyraLor
{
    public static partial class ShopTicketSync
    {
        /// <summary>
        /// Returns the index of the opening quote of a key that sits directly inside the outermost
        /// object, or -1. It walks the text once, skipping string contents and counting brace and
        /// bracket depth. Example: in {"a":{"key":1},"key":2} the first "key" is at depth 2 and is
        /// skipped, so the second one is returned. The key is compared ignoring case.
        /// </summary>
        private static int FindTopJsonKey(string obj, string key)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key))
                return -1;
            string q = "\"" + key + "\"";
            int depth = 0;
            bool inStr = false;
            bool esc = false;
            for (int i = 0; i < obj.Length; i++)
            {
                char c = obj[i];
                // While inside a string, a backslash marks the next character as escaped, so \"
                // does not end the string early.
                if (inStr)
                {
                    if (esc) { esc = false; continue; }
                    if (c == '\\') { esc = true; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"')
                {
                    // The outer '{' has already raised depth to 1, so depth 1 means a member of
                    // the top object and not of a nested one.
                    if (depth == 1 &&
                        i + q.Length <= obj.Length &&
                        string.Compare(obj, i, q, 0, q.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int j = i + q.Length;
                        while (j < obj.Length && (obj[j] == ' ' || obj[j] == '\t'))
                            j++;
                        // Only spaces and tabs may come before the colon. A string value equal to
                        // the key, as in {"x":"key"}, is followed by '}' or ',' and is not
                        // matched.
                        if (j < obj.Length && obj[j] == ':')
                            return i;
                    }
                    // Whether or not it matched, this quote opens a string that the scan must then
                    // skip.
                    inStr = true;
                    continue;
                }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']')
                {
                    depth--;
                    // A close with no matching open ends the scan, and the method returns -1.
                    if (depth < 0) break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the string value of a top-level key, or "" when the key is missing or its value
        /// does not start with a quote (a number, null, object or array).
        /// </summary>
        private static string CatalogTopStr(string obj, string key)
        {
            int ki = FindTopJsonKey(obj, key);
            if (ki < 0)
                return "";
            // The search starts past the quoted key, whose length is key.Length plus two quotes.
            // An ignore-case match has the same length as key.
            int colon = obj.IndexOf(':', ki + key.Length + 2);
            if (colon < 0)
                return "";
            int p = colon + 1;
            while (p < obj.Length && (obj[p] == ' ' || obj[p] == '\t' || obj[p] == '\r' || obj[p] == '\n'))
                p++;
            if (p >= obj.Length || obj[p] != '"')
                return "";
            p++;
            StringBuilder sb = new StringBuilder();
            for (; p < obj.Length; p++)
            {
                char ch = obj[p];
                // The character after a backslash is appended as it is, which undoes JsonEsc's
                // doubling of backslashes and quotes.
                if (ch == '\\' && p + 1 < obj.Length)
                {
                    sb.Append(obj[++p]);
                    continue;
                }
                // An unescaped quote ends the value. With no closing quote, everything up to the
                // end of the text is returned.
                if (ch == '"')
                    break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets a top-level key to a JSON string value. It either replaces the existing value in
        /// place or appends a new member. A null val is written as an empty string. A null or empty
        /// obj or key returns obj unchanged.
        /// </summary>
        private static string PutCatalogTopStr(string obj, string key, string val)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key))
                return obj;
            string quoted = JsonQuote(val == null ? "" : val);
            int ki = FindTopJsonKey(obj, key);
            if (ki >= 0)
            {
                int colon = obj.IndexOf(':', ki + key.Length + 2);
                if (colon >= 0)
                {
                    int start = colon + 1;
                    while (start < obj.Length && (obj[start] == ' ' || obj[start] == '\t' || obj[start] == '\r' || obj[start] == '\n'))
                        start++;
                    // SkipJsonValueStr gives the end of the old value, so a value of any type is
                    // replaced by the quoted string.
                    int end = SkipJsonValueStr(obj, start);
                    // When no value span is found, control falls through to the append path below.
                    if (end > start)
                        return obj.Substring(0, start) + quoted + obj.Substring(end);
                }
            }
            // The new member goes just before the last '}' with a leading comma. Example:
            // {"a":"1"} with key b and value 2 becomes {"a":"1","b":"2"}.
            int insAt = obj.LastIndexOf('}');
            if (insAt < 0)
                return obj;
            return obj.Substring(0, insAt) + ",\"" + key + "\":" + quoted + "}";
        }

        /// <summary>
        /// Keeps the incoming catalog row but fills its empty images from the disk row: first the
        /// top-level "image", then the "image" of each sub that is matched by "key". If either
        /// argument is null or empty, incoming is returned as it is.
        /// </summary>
        private static string MergeCatalogKeepImages(string disk, string incoming)
        {
            if (string.IsNullOrEmpty(disk) || string.IsNullOrEmpty(incoming))
                return incoming;
            if (CatalogTopStr(incoming, "image").Length == 0)
            {
                string diskImg = CatalogTopStr(disk, "image");
                if (diskImg.Length > 0)
                    incoming = PutCatalogTopStr(incoming, "image", diskImg);
            }
            // The "subs" arrays are read from UTF-8 bytes because ObjectsInArray takes a byte
            // buffer.
            byte[] inBytes = Encoding.UTF8.GetBytes(incoming);
            byte[] diskBytes = Encoding.UTF8.GetBytes(disk);
            List<string> inSubs = ObjectsInArray(inBytes, "subs");
            List<string> diskSubs = ObjectsInArray(diskBytes, "subs");
            // If incoming has no subs, the disk subs are moved across whole.
            // ReplaceCatalogSubsArray leaves incoming unchanged when it has no "subs" array to
            // overwrite.
            if (inSubs == null || inSubs.Count == 0)
            {
                if (diskSubs != null && diskSubs.Count > 0)
                    incoming = ReplaceCatalogSubsArray(incoming, diskSubs);
                return incoming;
            }
            // The first disk sub for each non-empty key wins. Subs without a key cannot be
            // matched.
            Dictionary<string, string> diskByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            if (diskSubs != null)
            {
                for (int i = 0; i < diskSubs.Count; i++)
                {
                    string k = JsonStr(diskSubs[i], "key");
                    if (k.Length > 0 && !diskByKey.ContainsKey(k))
                        diskByKey[k] = diskSubs[i];
                }
            }
            bool imgFilled = false;
            // A sub is filled only when its own image is empty, its key is non-empty, and a disk
            // sub with the same key has a non-empty image.
            for (int j = 0; j < inSubs.Count; j++)
            {
                string inSub = inSubs[j];
                if (string.IsNullOrEmpty(inSub))
                    continue;
                string inImg = JsonStr(inSub, "image");
                if (inImg.Length > 0)
                    continue;
                string subKey = JsonStr(inSub, "key");
                if (subKey.Length == 0)
                    continue;
                string diskSub;
                if (!diskByKey.TryGetValue(subKey, out diskSub))
                    continue;
                string diskImg = JsonStr(diskSub, "image");
                if (diskImg.Length == 0)
                    continue;
                inSubs[j] = PutCatalogTopStr(inSub, "image", diskImg);
                imgFilled = true;
            }
            // With nothing filled, incoming is returned without rebuilding the array, so its text
            // stays as it was.
            if (!imgFilled)
                return incoming;
            return ReplaceCatalogSubsArray(incoming, inSubs);
        }

        /// <summary>把 obj 里的 subs 数组整段换成 subs 里的对象。</summary>
        private static string ReplaceCatalogSubsArray(string obj, List<string> subs)
        {
            if (string.IsNullOrEmpty(obj) || subs == null)
                return obj;
            // Works on bytes because FindArrayOpen and MatchBracket give byte offsets, which
            // differ from char offsets once non-ASCII text appears.
            byte[] o = Encoding.UTF8.GetBytes(obj);
            int si = FindArrayOpen(o, "subs");
            if (si < 0)
                return obj;
            int se = MatchBracket(o, si);
            if (se < 0)
                return obj;
            StringBuilder sb = new StringBuilder();
            // An empty list writes [] in place of the old array.
            sb.Append('[');
            for (int i = 0; i < subs.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(subs[i]);
            }
            sb.Append(']');
            byte[] newArr = Encoding.UTF8.GetBytes(sb.ToString());
            // New length = old length − old array span (si..se inclusive) + new array. Example:
            // 100 bytes with the array at 40..59 (20 bytes) and a 30-byte new array gives 110
            // bytes.
            byte[] outB = new byte[o.Length - (se - si + 1) + newArr.Length];
            Buffer.BlockCopy(o, 0, outB, 0, si);
            Buffer.BlockCopy(newArr, 0, outB, si, newArr.Length);
            Buffer.BlockCopy(o, se + 1, outB, si + newArr.Length, o.Length - se - 1);
            return Encoding.UTF8.GetString(outB);
        }

        /// <summary>
        /// Escapes only backslash and double quote, doubling backslashes first so the added escapes
        /// are not doubled again. Null or empty gives "".
        /// </summary>
        private static string JsonEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string StoredSupplierJson(string row)
        {
            // Same as the two-argument overload, with no "aliases" member written.
            return StoredSupplierJson(row, null);
        }

        /// <summary>供应商存成 {code,name,...,aliases} 的 JSON 子串；改名时 aliases 必须带上。</summary>
        private static string StoredSupplierJson(string row, List<string> aliases)
        {
            // Rebuilds the object with the six fields in a fixed order, each read from row through
            // JsonStr. Any other fields in row are not carried over.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"code\":\"").Append(JsonEsc(JsonStr(row, "code")));
            sb.Append("\",\"name\":\"").Append(JsonEsc(JsonStr(row, "name")));
            sb.Append("\",\"phone\":\"").Append(JsonEsc(JsonStr(row, "phone")));
            sb.Append("\",\"email\":\"").Append(JsonEsc(JsonStr(row, "email")));
            sb.Append("\",\"contact\":\"").Append(JsonEsc(JsonStr(row, "contact")));
            sb.Append("\",\"address\":\"").Append(JsonEsc(JsonStr(row, "address"))).Append('"');
            // The "aliases" member is left out when the list is null or empty.
            if (aliases != null && aliases.Count > 0)
            {
                sb.Append(",\"aliases\":[");
                for (int i = 0; i < aliases.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuote(aliases[i]));
                }
                sb.Append(']');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>改名/合并时收集「名字别名」——单号可能只认旧名（虚拟商品、Show 快照），要并进 aliases 才能对账。</summary>
        private static List<string> MergeSupplierAliases(string prevObj, string row, string name,
            string prevName, string oldName)
        {
            // The current name is marked as seen first, so it never becomes its own alias. Aliases
            // are gathered in this order: the previous object's aliases, the row's aliases,
            // prevName, then oldName. Duplicates are dropped ignoring case, and the first spelling
            // wins.
            List<string> outList = new List<string>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string cur = (name ?? "").Trim();
            if (cur.Length > 0) seen[cur] = true;
            if (!string.IsNullOrEmpty(prevObj))
                AddAliasList(outList, seen, StringsInArray(Encoding.UTF8.GetBytes(prevObj), "aliases"));
            if (!string.IsNullOrEmpty(row))
                AddAliasList(outList, seen, StringsInArray(Encoding.UTF8.GetBytes(row), "aliases"));
            AddAliasOne(outList, seen, prevName);
            AddAliasOne(outList, seen, oldName);
            return outList;
        }

        private static void AddAliasList(List<string> outList, Dictionary<string, bool> seen, List<string> src)
        {
            // A null source list adds nothing.
            if (src == null) return;
            for (int i = 0; i < src.Count; i++)
                AddAliasOne(outList, seen, src[i]);
        }

        private static void AddAliasOne(List<string> outList, Dictionary<string, bool> seen, string a)
        {
            // The alias is trimmed first, so " Acme " and "acme" count as the same entry in seen.
            a = (a ?? "").Trim();
            if (a.Length == 0) return;
            // All-zero codes are placeholders and are never kept as names.
            if (IsUnassignedSupplierCode(a)) return;
            // 遗留的占位别名必须剔除，免得又被带进白名单。
            if (string.Equals(a, "未分配", StringComparison.Ordinal)) return;
            if (seen.ContainsKey(a)) return;
            seen[a] = true;
            outList.Add(a);
        }

        private static void AddGoneName(List<string> goneNames, string name)
        {
            // Trimmed names are added once, ignoring case, and list order is kept. Empty names and
            // all-zero codes are skipped.
            string n = (name ?? "").Trim();
            if (n.Length == 0) return;
            if (IsUnassignedSupplierCode(n)) return;
            for (int i = 0; i < goneNames.Count; i++)
                if (string.Equals(goneNames[i], n, StringComparison.OrdinalIgnoreCase)) return;
            goneNames.Add(n);
        }

        /// <summary>磁盘 suppliers 里的仍在用名字集合（小写比较）。</summary>
        public static Dictionary<string, bool> LiveSupplierNames(byte[] file)
        {
            // Keys ignore case. A null file, a parse exception or a missing array gives an empty
            // set instead of an error.
            Dictionary<string, bool> live = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (file == null) return live;
            List<string> rows;
            try { rows = ObjectsInArray(file, "suppliers"); }
            catch { return live; }
            if (rows == null) return live;
            for (int i = 0; i < rows.Count; i++)
            {
                // Names are trimmed before storing, so lookups should use trimmed names.
                string nm = JsonStr(rows[i], "name").Trim();
                if (nm.Length > 0)
                    live[nm] = true;
            }
            return live;
        }

        /// <summary>记一条「旧名 → 新名」供商品供应商改名用。</summary>
        private static void AddSupplierRenamePair(List<string[]> renames, string from, string to)
        {
            // Both names are trimmed. Pairs with an empty side, with names equal ignoring case, or
            // already listed are not added.
            from = (from ?? "").Trim();
            to = (to ?? "").Trim();
            if (from.Length == 0 || to.Length == 0) return;
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
            if (IsUnassignedSupplierCode(from)) return; // 永久占位不算供应商名
            for (int i = 0; i < renames.Count; i++)
            {
                if (string.Equals(renames[i][0], from, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(renames[i][1], to, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            renames.Add(new string[] { from, to });
        }

        /// <summary>
        /// Walks the "suppliers" array object by object and returns the byte span, from '{' to '}',
        /// of the first one whose code matches (see SupplierCodesEqual) or whose name matches
        /// ignoring case. code and name must not be null, because their Length is read.
        /// </summary>
        private static bool FindSupplierSpan(byte[] data, string code, string name, out int start, out int end)
        {
            start = -1;
            end = -1;
            if (data == null) return false;
            int open = FindArrayOpen(data, "suppliers");
            if (open < 0) return false;
            int stop = MatchBracket(data, open);
            if (stop < 0) return false;
            int pos = SkipWs(data, open + 1);
            int guard = 0;
            // The guard caps the walk at 8000 steps, so a malformed array cannot loop forever.
            while (pos < stop && guard < 8000)
            {
                guard++;
                pos = SkipWs(data, pos);
                // Byte 93 is ']', 44 is ',' and 123 is '{'. Commas are stepped over, and any
                // element that is not an object stops the scan.
                if (pos >= stop || data[pos] == 93) break;
                if (data[pos] == 44) { pos++; continue; }
                if (data[pos] != 123) break;
                int ie = MatchObject(data, pos);
                // An object running past the array's closing bracket means the span is broken, so
                // the search gives up.
                if (ie < 0 || ie > stop) break;
                string item = Encoding.UTF8.GetString(data, pos, ie - pos + 1);
                bool hit = (code.Length > 0 && SupplierCodesEqual(JsonStr(item, "code"), code)) ||
                           (name.Length > 0 && string.Equals(JsonStr(item, "name"), name, StringComparison.OrdinalIgnoreCase));
                if (hit)
                {
                    start = pos;
                    end = ie;
                    return true;
                }
                pos = ie + 1;
            }
            return false;
        }

        /// <summary>
        /// Replaces a matching supplier object in place, or inserts obj at the front of the
        /// "suppliers" array. The file is returned unchanged when it is null, obj is empty, or the
        /// array is missing.
        /// </summary>
        private static byte[] UpsertSupplier(byte[] file, string obj, string code, string name)
        {
            if (file == null || string.IsNullOrEmpty(obj)) return file;
            byte[] objBytes = Encoding.UTF8.GetBytes(obj);
            int start;
            int end;
            if (FindSupplierSpan(file, code, name, out start, out end))
            {
                // Output size = file length − old object span + new object bytes. The prefix, new
                // object and suffix are then copied in that order.
                byte[] outB = new byte[file.Length - (end - start + 1) + objBytes.Length];
                Buffer.BlockCopy(file, 0, outB, 0, start);
                Buffer.BlockCopy(objBytes, 0, outB, start, objBytes.Length);
                Buffer.BlockCopy(file, end + 1, outB, start + objBytes.Length, file.Length - end - 1);
                return outB;
            }
            int open = FindArrayOpen(file, "suppliers");
            if (open < 0) return file;
            int pos = SkipWs(file, open + 1);
            StringBuilder ins = new StringBuilder();
            ins.Append(obj);
            // A comma is added only when the array already starts with an object, so an empty
            // array becomes [obj] and not [obj,].
            if (pos < file.Length && file[pos] == 123)
                ins.Append(',');
            return Splice(file, pos, Encoding.UTF8.GetBytes(ins.ToString()));
        }

        /// <summary>
        /// Cuts one supplier object together with one neighbouring comma, so the array stays valid.
        /// Example: in [A,B,C], removing A cuts "A," and removing C cuts ",C".
        /// </summary>
        private static byte[] RemoveSupplier(byte[] file, string code, string name)
        {
            int start;
            int end;
            if (!FindSupplierSpan(file, code, name, out start, out end))
                return file;
            int cutStart = start;
            int cutEnd = end + 1;
            int after = SkipWs(file, cutEnd);
            // A following comma is preferred. The preceding comma is taken only for the last
            // element.
            if (after < file.Length && file[after] == 44)
                cutEnd = after + 1;
            else
            {
                int back = start - 1;
                // Whitespace is stepped back over (32 space, 10 LF, 13 CR, 9 tab) to find a comma
                // right before the object.
                while (back > 0 && (file[back] == 32 || file[back] == 10 || file[back] == 13 || file[back] == 9))
                    back--;
                if (back > 0 && file[back] == 44)
                    cutStart = back;
            }
            byte[] outB = new byte[file.Length - (cutEnd - cutStart)];
            Buffer.BlockCopy(file, 0, outB, 0, cutStart);
            Buffer.BlockCopy(file, cutEnd, outB, cutStart, file.Length - cutEnd);
            return outB;
        }

        /// <summary>把商品上的旧供应商名改成新名，否则它永远对不上白名单。</summary>
        private static byte[] ReplaceProductSupplierName(byte[] file, string oldName, string newName)
        {
            // Rewrites every exact "supplier":"old" pair inside the "products" array. The match is
            // case-sensitive and allows no spaces around the colon. Nothing is done for a null
            // file, an empty oldName, or a name that is unchanged.
            if (file == null || string.IsNullOrEmpty(oldName) || string.Equals(oldName, newName, StringComparison.Ordinal))
                return file;
            int open = FindArrayOpen(file, "products");
            if (open < 0) return file;
            int stop = MatchBracket(file, open);
            if (stop < 0) return file;
            string needle = "\"supplier\":\"" + JsonEsc(oldName) + "\"";
            string repl = "\"supplier\":\"" + JsonEsc(newName) + "\"";
            byte[] replBytes = Encoding.UTF8.GetBytes(repl);
            int pos = open;
            int guard = 0;
            // The guard limits the number of replacements, so the loop always ends.
            while (guard < 200000)
            {
                guard++;
                pos = IndexOf(file, needle, pos);
                if (pos < 0 || pos >= stop) break;
                // The needle's UTF-8 byte count is used because names may contain multi-byte
                // characters.
                int needleByteLen = Encoding.UTF8.GetByteCount(needle);
                byte[] outB = new byte[file.Length - needleByteLen + replBytes.Length];
                Buffer.BlockCopy(file, 0, outB, 0, pos);
                Buffer.BlockCopy(replBytes, 0, outB, pos, replBytes.Length);
                Buffer.BlockCopy(file, pos + needleByteLen, outB, pos + replBytes.Length, file.Length - pos - needleByteLen);
                // stop shifts by the length difference, so the end of the products array stays
                // correct after each splice.
                stop += replBytes.Length - needleByteLen;
                file = outB;
                // The search resumes after the inserted text, so a newName that contains oldName
                // is not matched again.
                pos += replBytes.Length;
            }
            return file;
        }

        private static byte[] RemoveCatalogKey(byte[] file, string key)
        {
            int start;
            int end;
            // Drops the whole catalog entry for key. The file is unchanged when
            // FindCatalogSpanByKey finds none.
            if (!FindCatalogSpanByKey(file, key, out start, out end))
                return file;
            return CutJsonItem(file, start, end);
        }

        private static byte[] RemoveCatalogSub(byte[] file, string catKey, string subKey)
        {
            int parentStart;
            int parentEnd;
            if (!FindCatalogSpanByKey(file, catKey, out parentStart, out parentEnd))
                return file;
            // The "subs" array is searched only within the parent entry's byte range, so a sub of
            // another entry cannot match.
            int open = FindArrayOpenRange(file, parentStart, parentEnd, "subs");
            if (open < 0)
                return file;
            int stop = MatchBracket(file, open);
            // The array must close inside the parent entry, otherwise nothing is cut.
            if (stop < 0 || stop > parentEnd)
                return file;
            int pos = SkipWs(file, open + 1);
            int guard = 0;
            while (pos < stop && guard < 8000)
            {
                guard++;
                pos = SkipWs(file, pos);
                if (pos >= stop || file[pos] == 93) break;
                if (file[pos] == 44) { pos++; continue; }
                if (file[pos] != 123) break;
                int e = MatchObject(file, pos);
                if (e < 0 || e > stop) break;
                string row = Encoding.UTF8.GetString(file, pos, e - pos + 1);
                // Sub keys compare exactly (ordinal). The first matching sub is removed.
                if (JsonStr(row, "key") == subKey)
                    return CutJsonItem(file, pos, e);
                pos = e + 1;
            }
            return file;
        }

        /// <summary>
        /// Removes the element at start..end plus one adjacent comma, with the same rule as
        /// RemoveSupplier. It is shared by the catalog, sub and tombstone removals.
        /// </summary>
        private static byte[] CutJsonItem(byte[] file, int start, int end)
        {
            int cutStart = start;
            int cutEnd = end + 1;
            int after = SkipWs(file, cutEnd);
            if (after < file.Length && file[after] == 44)
                cutEnd = after + 1;
            else
            {
                int back = start - 1;
                while (back > 0 && (file[back] == 32 || file[back] == 10 || file[back] == 13 || file[back] == 9))
                    back--;
                if (back > 0 && file[back] == 44)
                    cutStart = back;
            }
            byte[] outB = new byte[file.Length - (cutEnd - cutStart)];
            Buffer.BlockCopy(file, 0, outB, 0, cutStart);
            Buffer.BlockCopy(file, cutEnd, outB, cutStart, file.Length - cutEnd);
            return outB;
        }

        /// <summary>把 key 列入 catalogGone，让别台合并时踢掉同 key。</summary>
        private static byte[] AppendCatalogGone(byte[] file, string goneKey)
        {
            // Makes sure a "catalogGone" array exists, does nothing if the key is already listed
            // (exact match), and otherwise inserts the quoted key at the front of the array.
            if (file == null || string.IsNullOrEmpty(goneKey)) return file;
            file = EnsureArrayMember(file, "catalogGone");
            List<string> keys = StringsInArray(file, "catalogGone");
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i] == goneKey) return file;
            }
            int open = FindArrayOpen(file, "catalogGone");
            if (open < 0) return file;
            int pos = SkipWs(file, open + 1);
            StringBuilder ins = new StringBuilder();
            ins.Append(JsonQuote(goneKey));
            // Byte 34 is '"'. A comma is added only when the array already holds a string.
            if (pos < file.Length && file[pos] == 34) ins.Append(',');
            return Splice(file, pos, Encoding.UTF8.GetBytes(ins.ToString()));
        }

        /// <summary>这条删除墓碑是否还在 catalogGone 里。</summary>
        private static bool CatalogGoneHas(byte[] file, string goneKey)
        {
            // Exact ordinal match. A null file or empty key gives false.
            if (file == null || string.IsNullOrEmpty(goneKey)) return false;
            List<string> keys = StringsInArray(file, "catalogGone");
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i] == goneKey) return true;
            }
            return false;
        }

        /// <summary>把墓碑从已落盘 JSON 里抠掉。</summary>
        private static byte[] RemoveCatalogGone(byte[] file, string goneKey)
        {
            if (file == null || string.IsNullOrEmpty(goneKey)) return file;
            int open = FindArrayOpen(file, "catalogGone");
            if (open < 0) return file;
            int stop = MatchBracket(file, open);
            if (stop < 0) return file;
            // Walks the string elements, decoding each with DecodeJsonString to get its value and
            // end offset. The first exact match is cut, and a non-string element ends the walk.
            int pos = SkipWs(file, open + 1);
            int guard = 0;
            while (pos < stop && guard < 8000)
            {
                guard++;
                pos = SkipWs(file, pos);
                if (pos >= stop || file[pos] == 93) break;
                if (file[pos] == 44) { pos++; continue; }
                if (file[pos] != 34) break;
                int endStr;
                string k = DecodeJsonString(file, pos, out endStr);
                if (k == goneKey)
                    return CutJsonItem(file, pos, endStr);
                pos = endStr + 1;
            }
            return file;
        }

        /// <summary>
        /// True only when the code, trimmed of spaces and tabs, is one or more '0' characters.
        /// "000" and " 0 " give true; "", "  " and "010" give false.
        /// </summary>
        public static bool IsUnassignedSupplierCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            int lo = 0, hi = code.Length;
            while (lo < hi && (code[lo] == ' ' || code[lo] == '\t'))
                lo++;
            while (hi > lo && (code[hi - 1] == ' ' || code[hi - 1] == '\t'))
                hi--;
            if (hi <= lo) return false;
            for (int i = lo; i < hi; i++)
            {
                if (code[i] != '0') return false;
            }
            return true;
        }

        /// <summary>
        /// Trimmed codes match if they are equal ignoring case, or if both are all ASCII digits and
        /// equal once leading zeros are dropped. "007" and "7" match; "a7" and "A7" match; "07A"
        /// and "7A" do not. An empty side never matches.
        /// </summary>
        public static bool SupplierCodesEqual(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            a = a.Trim();
            b = b.Trim();
            if (a.Length == 0 || b.Length == 0) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            if (!AllDigits(a) || !AllDigits(b)) return false;
            return DigitKey(a) == DigitKey(b);
        }

        /// <summary>
        /// A product's supplier text matches if it equals the code (by SupplierCodesEqual) or the
        /// trimmed name ignoring case. Empty raw text never matches.
        /// </summary>
        public static bool ProductSupplierHits(string raw, string code, string name)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            raw = raw.Trim();
            if (raw.Length == 0) return false;
            if (!string.IsNullOrEmpty(code) && SupplierCodesEqual(raw, code)) return true;
            if (!string.IsNullOrEmpty(name) && string.Equals(raw, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static bool AllDigits(string s)
        {
            // Only ASCII '0'–'9' count, so other Unicode digits fail. Empty or null gives false.
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9') return false;
            }
            return true;
        }

        private static string DigitKey(string s)
        {
            // Leading zeros are stripped, but at least one character is kept: "0042" gives "42"
            // and "000" gives "0", so "000" equals "0".
            int z = 0;
            while (z < s.Length - 1 && s[z] == '0') z++;
            return s.Substring(z);
        }

        /// <summary>
        /// Builds a catalog object from incoming and disk in one of three ways. If disk has no
        /// rows, incoming is taken. In mirror mode, incoming rows win but disk images are kept.
        /// Otherwise the disk is the base and only tagged edits are applied. Incoming shorter than
        /// two bytes, and the no-rows cases, return incoming untouched. All other paths write
        /// exactly the four members catalog, catalogGone, catalogPack and catalogAssignPack.
        /// </summary>
        public static byte[] GuardWholeCatalog(byte[] incoming, byte[] disk, bool mirror)
        {
            if (incoming == null || incoming.Length < 2)
                return incoming;
            List<string> diskRows = disk != null && disk.Length >= 2 ? ObjectsInArray(disk, "catalog") : new List<string>();
            bool hasCat = FindArrayOpen(incoming, "catalog") >= 0;
            List<string> inRows = hasCat ? ObjectsInArray(incoming, "catalog") : new List<string>();
            byte[] pack = CopyValueRaw(incoming, "catalogPack");
            byte[] assign = CopyValueRaw(incoming, "catalogAssignPack");
            byte[] outPack = pack;
            byte[] outAssign = assign;
            // An empty pack value in incoming (by EmptyRawValue) is replaced by the disk value
            // when the disk has one, so an incoming copy without packs does not erase them.
            if (EmptyRawValue(outPack) && disk != null && disk.Length >= 2)
            {
                byte[] old = CopyValueRaw(disk, "catalogPack");
                if (old != null) outPack = old;
            }
            if (EmptyRawValue(outAssign) && disk != null && disk.Length >= 2)
            {
                byte[] old = CopyValueRaw(disk, "catalogAssignPack");
                if (old != null) outAssign = old;
            }

            List<string> outRows;
            List<string> outGone;
            if (diskRows.Count == 0)
            {
                // With nothing on disk and no incoming rows, incoming is returned unchanged.
                if (!hasCat || inRows.Count == 0)
                    return incoming;
                outRows = inRows;
                outGone = StringsInArray(incoming, "catalogGone");
            }
            else if (mirror && hasCat && inRows.Count > 0)
            {
                // Mirror mode keeps the incoming order and content. Disk rows that are missing
                // from incoming are dropped, and the tombstones come from incoming.
                Dictionary<string, string> diskByKey = CatalogRowsByKey(diskRows);
                outRows = new List<string>();
                for (int i = 0; i < inRows.Count; i++)
                {
                    string row = inRows[i];
                    string key = CatalogRowKey(row);
                    string diskRow;
                    if (key.Length > 0 && diskByKey.TryGetValue(key, out diskRow))
                        row = MergeCatalogKeepImages(diskRow, row);
                    outRows.Add(row);
                }
                outGone = StringsInArray(incoming, "catalogGone");
            }
            else
            {
                // Edit tags read here: "O" reorders the rows, "m\0key" copies a row's display
                // fields, and "o\0key" or "s\0key\0sub" affect its subs. Only these tagged changes
                // from incoming are applied.
                HashSet<string> edits = new HashSet<string>(StringsInArray(incoming, "catalogEdits"), StringComparer.Ordinal);
                Dictionary<string, string> inByKey = CatalogRowsByKey(inRows);
                List<string> dmdConst = new List<string>();
                Dictionary<string, string> dmdRow = new Dictionary<string, string>(StringComparer.Ordinal);
                // Disk rows are deduplicated by key, first one kept, in disk order. A row with an
                // empty key is kept once under "".
                for (int i = 0; i < diskRows.Count; i++)
                {
                    string k = CatalogRowKey(diskRows[i]);
                    if (!dmdRow.ContainsKey(k))
                    {
                        dmdRow[k] = diskRows[i];
                        dmdConst.Add(k);
                    }
                }
                List<string> dorder = dmdConst;
                // With the "O" tag, MergeKeyOrder combines the disk order with the incoming key
                // order.
                if (edits.Contains("O"))
                {
                    List<string> edm = new List<string>();
                    for (int i = 0; i < inRows.Count; i++)
                        edm.Add(CatalogRowKey(inRows[i]));
                    dorder = MergeKeyOrder(dmdConst, edm);
                }
                outRows = new List<string>();
                for (int i = 0; i < dorder.Count; i++)
                {
                    string key = dorder[i];
                    string merged = dmdRow[key];
                    string inObj;
                    if (key.Length > 0 && inByKey.TryGetValue(key, out inObj))
                    {
                        // Display fields are copied only when the row carries an "m" tag. Sub
                        // changes are handled next, under their own tags.
                        if (edits.Contains("m\0" + key))
                            merged = CopyCatalogDisplay(merged, inObj);
                        merged = MergeCatalogSubsDisplay(merged, inObj, key, edits);
                    }
                    outRows.Add(merged);
                }
                // In this mode tombstones come from the disk, and any that incoming carries are
                // ignored.
                outGone = disk != null ? StringsInArray(disk, "catalogGone") : new List<string>();
            }

            // The rows are joined as they are. Tombstone keys are re-quoted with JsonQuote.
            StringBuilder outCat = new StringBuilder();
            outCat.Append('[');
            for (int i = 0; i < outRows.Count; i++)
            {
                if (i > 0) outCat.Append(',');
                outCat.Append(outRows[i]);
            }
            outCat.Append(']');
            StringBuilder gone = new StringBuilder();
            gone.Append('[');
            for (int i = 0; i < outGone.Count; i++)
            {
                if (i > 0) gone.Append(',');
                gone.Append(JsonQuote(outGone[i]));
            }
            gone.Append(']');
            return BuildObject(
                new string[]
                {
                    "catalog", "catalogGone", "catalogPack", "catalogAssignPack"
                },
                new byte[][]
                {
                    Encoding.UTF8.GetBytes(outCat.ToString()),
                    Encoding.UTF8.GetBytes(gone.ToString()),
                    outPack,
                    outAssign
                });
        }

        /// <summary>
        /// The top-level "key" is preferred, so a "key" inside a nested sub is not taken for the
        /// row's key. JsonStr is the fallback. The result is trimmed.
        /// </summary>
        private static string CatalogRowKey(string row)
        {
            if (string.IsNullOrEmpty(row))
                return "";
            string k = CatalogTopStr(row, "key").Trim();
            if (k.Length == 0)
                k = JsonStr(row, "key").Trim();
            return k;
        }

        private static Dictionary<string, string> CatalogRowsByKey(List<string> rows)
        {
            // Maps each non-empty key to its first row, with exact (ordinal) key comparison.
            Dictionary<string, string> by = new Dictionary<string, string>(StringComparer.Ordinal);
            if (rows == null)
                return by;
            for (int i = 0; i < rows.Count; i++)
            {
                string k = CatalogRowKey(rows[i]);
                if (k.Length > 0 && !by.ContainsKey(k))
                    by[k] = rows[i];
            }
            return by;
        }

        /// <summary>
        /// For each name in CatalogDisplayFields that inObj has at top level, writes inObj's string
        /// value into the disk object when the value differs or the field is missing there. Fields
        /// that inObj lacks keep their disk value. A non-string incoming value is written as "".
        /// </summary>
        private static string CopyCatalogDisplay(string diskObj, string inObj)
        {
            string o = diskObj;
            for (int i = 0; i < CatalogDisplayFields.Length; i++)
            {
                string field = CatalogDisplayFields[i];
                if (FindTopJsonKey(inObj, field) < 0)
                    continue;
                string want = CatalogTopStr(inObj, field);
                if (CatalogTopStr(o, field) != want || FindTopJsonKey(o, field) < 0)
                    o = PutCatalogTopStr(o, field, want);
            }
            return o;
        }

        private static string MergeCatalogSubsDisplay(string diskObj, string inObj, string key,
            HashSet<string> edits)
        {
            // Sub changes apply only when "o\0key" (reorder) or any tag starting with "s\0key\0"
            // (sub display edit) is present. Otherwise the disk row is returned as it is.
            bool reordered = edits.Contains("o\0" + key);
            string subPrefix = "s\0" + key + "\0";
            bool subDirty = false;
            foreach (string te in edits)
            {
                if (te.StartsWith(subPrefix, StringComparison.Ordinal))
                {
                    subDirty = true;
                    break;
                }
            }
            if (!reordered && !subDirty)
                return diskObj;

            byte[] diskBytes = Encoding.UTF8.GetBytes(diskObj);
            List<string> diskSubs = ObjectsInArray(diskBytes, "subs");
            // With no disk subs there is nothing to merge, so incoming-only subs are not added.
            if (diskSubs == null || diskSubs.Count == 0)
                return diskObj;

            byte[] inBytes = Encoding.UTF8.GetBytes(inObj);
            List<string> inSubs = ObjectsInArray(inBytes, "subs");
            Dictionary<string, string> inByKey = CatalogRowsByKey(inSubs);

            List<string> subConst = new List<string>();
            Dictionary<string, string> subRow = new Dictionary<string, string>(StringComparer.Ordinal);
            // Disk subs are deduplicated by key, first kept, in disk order. This list is the base
            // order.
            for (int i = 0; i < diskSubs.Count; i++)
            {
                string k = CatalogRowKey(diskSubs[i]);
                if (!subRow.ContainsKey(k))
                {
                    subRow[k] = diskSubs[i];
                    subConst.Add(k);
                }
            }
            List<string> sublist = subConst;
            if (reordered && inSubs != null)
            {
                List<string> esm = new List<string>();
                for (int i = 0; i < inSubs.Count; i++)
                    esm.Add(CatalogRowKey(inSubs[i]));
                sublist = MergeKeyOrder(subConst, esm);
            }

            List<string> merged = new List<string>();
            bool changed = false;
            for (int i = 0; i < sublist.Count; i++)
            {
                string sk = sublist[i];
                string row = subRow[sk];
                string inRow;
                // A sub's display fields are copied only when its own "s\0key\0sub" tag is present
                // and incoming has that sub.
                if (sk.Length > 0 && edits.Contains(subPrefix + sk) && inByKey.TryGetValue(sk, out inRow))
                    row = CopyCatalogDisplay(row, inRow);
                // CopyCatalogDisplay returns the same string instance when it writes nothing, so a
                // reference check detects edits. Comparing positions with the base order detects a
                // reorder.
                if (!object.ReferenceEquals(row, subRow[sk]) || sk != subConst[i])
                    changed = true;
                merged.Add(row);
            }
            // When nothing moved or changed, diskObj is returned without rebuilding its subs
            // array.
            if (!changed)
                return diskObj;
            return ReplaceCatalogSubsArray(diskObj, merged);
        }

    }
}

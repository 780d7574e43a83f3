/*
 * Keeps a JSON file shaped as {"purchases":[...]} and adds, lists, fetches and replaces single
 * purchase objects in it by streaming bytes instead of building a document tree. A forward-only
 * byte Cursor feeds Scan, which finds the "purchases" array and, depending on the mode, flags a
 * uid/id duplicate, collects summary rows, or records the byte range of one matching element.
 * Writers copy the original file around that range into a ".po.tmp" sibling, check the temp
 * length, then Commit swaps it in with File.Replace and keeps a ".bak" copy. SliceObject, TopIds
 * and TopIdsOf prepare an incoming body by trimming it to one top-level object and reading its uid
 * and id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    static class PurchaseLog
    {
        /// <summary>
        /// Scan modes: ModeDup stops at the first element matching uid or id, ModeList collects
        /// Summary rows for every listed element, and ModeOne records the byte range of the first
        /// match.
        /// </summary>
        const int ModeDup = 1;
        const int ModeList = 2;
        const int ModeOne = 3;

        /// <summary>
        /// Accepts a body that is exactly one JSON object, optionally after a UTF-8 BOM and
        /// surrounded by whitespace, and returns a copy of the bytes from its opening to its
        /// closing brace. Returns null otherwise. uid and id are set to "" before any early return.
        /// </summary>
        public static byte[] SliceObject(byte[] body, out string uid, out string id)
        {
            uid = "";
            id = "";
            if (body == null || body.Length < 2) return null;
            int s = 0;
            if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF) s = 3;
            while (s < body.Length && IsWs(body[s])) s++;
            if (s >= body.Length || body[s] != (byte)'{') return null;
            int open = s;
            // MatchObject returns -1 for unbalanced braces, so close < open catches an
            // unterminated object.
            int close = MatchObject(body, open);
            if (close < open) return null;
            int end = close + 1;
            while (end < body.Length && IsWs(body[end])) end++;
            // Any non-whitespace after the closing brace, such as a second object, rejects the
            // whole body.
            if (end != body.Length) return null;
            int n = close - open + 1;
            byte[] o = new byte[n];
            Buffer.BlockCopy(body, open, o, 0, n);
            string u2, i2;
            ReadTopIds(o, out u2, out i2);
            uid = u2 ?? "";
            id = i2 ?? "";
            return o;
        }

        /// <summary>
        /// Returns true when the object was written and also when a duplicate was found; in that
        /// case dup is set and the file is left untouched. Returns false for a malformed obj, an
        /// empty path, a file that is not a purchases envelope, or any I/O error.
        /// </summary>
        public static bool Append(string file, byte[] obj, string uid, string id, out bool dup)
        {
            dup = false;
            if (obj == null || obj.Length < 2 || obj[0] != (byte)'{' || obj[obj.Length - 1] != (byte)'}') return false;
            if (string.IsNullOrEmpty(file)) return false;
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // A missing or zero-length file gets a fresh envelope holding only this object.
                if (!File.Exists(file) || new FileInfo(file).Length == 0) return WriteEnvelope(file, obj);
                Hit h = Scan(file, ModeDup, uid, id);
                // Empty here means the file holds only whitespace, which is treated the same as a
                // new file.
                if (h.Kind == HitKind.Empty) return WriteEnvelope(file, obj);
                // NoArray and Bad cause a refusal, so a file whose layout is not recognised is
                // never rewritten.
                if (h.Kind != HitKind.Ok) return false;
                if (h.Dup)
                {
                    dup = true;
                    return true;
                }
                // The new object goes at the front of the array, ahead of older entries.
                return Insert(file, obj, h);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns one Summary JSON string per listed element. A missing file or any error gives an
        /// empty list. A truncated or malformed array still yields the rows collected before the
        /// break, because ModeList keeps them.
        /// </summary>
        public static List<string> List(string file)
        {
            List<string> o = new List<string>();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return o;
            try
            {
                Hit h = Scan(file, ModeList, "", "");
                if (h.Rows != null) return h.Rows;
            }
            catch { }
            return o;
        }

        /// <summary>
        /// At least one of uid or id must be non-empty. Returns the raw bytes of the first element
        /// matching either value, re-read from the file at the offsets Scan recorded.
        /// </summary>
        public static byte[] One(string file, string uid, string id)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            if ((uid == null || uid.Length == 0) && (id == null || id.Length == 0)) return null;
            try
            {
                Hit h = Scan(file, ModeOne, uid, id);
                if (!h.Found || h.OneEnd <= h.OneStart) return null;
                using (FileStream src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The file is reopened after Scan, so the recorded offsets are checked against
                    // its current length.
                    if (h.OneStart > src.Length || h.OneEnd > src.Length) return null;
                    int n = (int)(h.OneEnd - h.OneStart);
                    if (n < 2) return null;
                    byte[] o = new byte[n];
                    src.Position = h.OneStart;
                    int got = 0;
                    while (got < n)
                    {
                        int rd = src.Read(o, got, n - got);
                        if (rd <= 0) return null;
                        got += rd;
                    }
                    // Confirms the re-read range still starts and ends with braces. If the file
                    // changed in between, the range may no longer line up with the element.
                    if (o[0] != (byte)'{' || o[o.Length - 1] != (byte)'}') return null;
                    return o;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes {"purchases":[obj]} to the temp file and commits it.
        /// </summary>
        static bool WriteEnvelope(string file, byte[] obj)
        {
            string tmp = file + ".po.tmp";
            try
            {
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] head = Encoding.UTF8.GetBytes("{\"purchases\":[");
                    byte[] tail = Encoding.UTF8.GetBytes("]}");
                    o.Write(head, 0, head.Length);
                    o.Write(obj, 0, obj.Length);
                    o.Write(tail, 0, tail.Length);
                    o.Flush(true);
                }
                // The head and tail together are 16 bytes, so any temp file shorter than
                // obj.Length + 16 is an incomplete write.
                if (new FileInfo(tmp).Length < obj.Length + 16)
                {
                    TryDelete(tmp);
                    return false;
                }
                // oldLen 0 makes Commit require only a non-empty result.
                return Commit(file, tmp, 0);
            }
            catch { TryDelete(tmp); return false; }
        }

        /// <summary>
        /// Copies the file up to and including '[' (Bracket + 1 bytes), writes obj, adds a comma if
        /// the array already had elements, then resumes at First. For {"purchases":[ {"a":1}]}, '['
        /// is at offset 13 and First is 15, giving {"purchases":[obj,{"a":1}]}. Whitespace between
        /// '[' and the old first element is dropped.
        /// </summary>
        static bool Insert(string file, byte[] obj, Hit hit)
        {
            string tmp = file + ".po.tmp";
            long oldLen = new FileInfo(file).Length;
            try
            {
                using (FileStream src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    CopyCount(src, o, hit.Bracket + 1);
                    o.Write(obj, 0, obj.Length);
                    if (!hit.EmptyArray) o.WriteByte((byte)',');
                    src.Position = hit.First;
                    CopyRest(src, o);
                    o.Flush(true);
                }
                // An insert must grow the file; a temp file no longer than the original means the
                // copy went wrong.
                if (new FileInfo(tmp).Length <= oldLen)
                {
                    TryDelete(tmp);
                    return false;
                }
                return Commit(file, tmp, oldLen);
            }
            catch { TryDelete(tmp); return false; }
        }

        /// <summary>
        /// Tries the swap up to four times with 40 ms pauses. File.Replace is used when the target
        /// exists and leaves its previous contents in file + ".bak"; otherwise the temp file is
        /// moved into place. Afterwards the file must exist and be non-empty, and when oldLen &gt;
        /// 0 it must also be longer than oldLen.
        /// </summary>
        static bool Commit(string file, string tmp, long oldLen)
        {
            bool swapped = false;
            for (int a = 0; a < 4; a++)
            {
                try
                {
                    if (File.Exists(file))
                        File.Replace(tmp, file, file + ".bak");
                    else
                        File.Move(tmp, file);
                    swapped = true;
                    break;
                }
                catch
                {
                    // After the fourth failure it gives up without sleeping, and the temp file is
                    // deleted below.
                    if (a == 3) break;
                    try { Thread.Sleep(40); } catch { }
                }
            }
            if (!swapped)
            {
                TryDelete(tmp);
                return false;
            }
            try
            {
                if (!File.Exists(file)) return false;
                long len = new FileInfo(file).Length;
                if (len <= 0) return false;
                // Callers pass oldLen only when the new content must be larger. Replace passes 0
                // because a replaced element may shrink.
                if (oldLen > 0 && len <= oldLen) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies exactly count bytes. It throws IOException if the source ends first, and the
        /// callers' catch blocks then delete the temp file.
        /// </summary>
        static void CopyCount(Stream src, Stream dst, long count)
        {
            byte[] b = new byte[65536];
            while (count > 0)
            {
                int n = count > b.Length ? b.Length : (int)count;
                int r = src.Read(b, 0, n);
                if (r <= 0) throw new IOException("short");
                dst.Write(b, 0, r);
                count -= r;
            }
        }

        /// <summary>
        /// Copies from the current source position to the end of the stream.
        /// </summary>
        static void CopyRest(Stream src, Stream dst)
        {
            byte[] b = new byte[65536];
            int n;
            while ((n = src.Read(b, 0, b.Length)) > 0) dst.Write(b, 0, n);
        }

        /// <summary>
        /// Ignores every failure, so cleanup never throws into the caller's error path.
        /// </summary>
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Empty means only whitespace. NoArray means the top level is not an object, a malformed
        /// key came before any purchases array, or no such array exists. Bad means malformed input
        /// after the array was found, or a failed walk outside ModeList.
        /// </summary>
        enum HitKind { Empty, NoArray, Ok, Bad }

        /// <summary>
        /// Bracket is the stream offset of '[' and First is the offset of the first non-whitespace
        /// byte after it. OneStart and OneEnd are a half-open range covering the matched element's
        /// braces. Rows is filled only in ModeList.
        /// </summary>
        sealed class Hit
        {
            public HitKind Kind;
            public long Bracket, First;
            public bool EmptyArray, Dup, Found;
            public long OneStart, OneEnd;
            public List<string> Rows;
        }

        /// <summary>
        /// Walks the top-level object key by key and skips other values. Only a "purchases" key
        /// whose value starts with '[' is walked. If that key appears more than once, each array is
        /// walked and Bracket and First end up describing the last one walked.
        /// </summary>
        static Hit Scan(string file, int mode, string uid, string id)
        {
            Hit h = new Hit();
            h.Kind = HitKind.Empty;
            h.Rows = new List<string>();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Cursor c = new Cursor(fs);
                c.SkipWs();
                // Kind starts as Empty, and this return covers a file with nothing but whitespace.
                if (c.Peek() < 0) { h.Kind = HitKind.Empty; return h; }
                if (c.Peek() != (int)'{') { h.Kind = HitKind.NoArray; return h; }
                c.Read();
                bool seen = false;
                while (true)
                {
                    c.SkipWs();
                    int p = c.Peek();
                    if (p < 0) break;
                    if (p == (int)'}') { c.Read(); break; }
                    if (p == (int)',') { c.Read(); continue; }
                    if (p != (int)'"')
                    {
                        // Malformed input before the array counts as NoArray, and after it as Bad,
                        // so Append refuses both.
                        h.Kind = (seen ? HitKind.Bad : HitKind.NoArray);
                        return h;
                    }
                    string key = c.ReadString();
                    c.SkipWs();
                    if (c.Read() != (int)':')
                    {
                        h.Kind = (seen ? HitKind.Bad : HitKind.NoArray);
                        return h;
                    }
                    c.SkipWs();
                    if (key == "purchases" && c.Peek() == (int)'[')
                    {
                        seen = true;
                        h.Kind = HitKind.Ok;
                        // Recorded before '[' is consumed, so Bracket points at the bracket
                        // itself. Cursor positions include any BOM bytes, so they are raw file
                        // offsets.
                        h.Bracket = c.Position;
                        c.Read();
                        c.SkipWs();
                        h.First = c.Position;
                        h.EmptyArray = (c.Peek() == (int)']');
                        if (!WalkArray(c, h, mode, uid, id))
                        {
                            // In ModeList the kind stays Ok and the rows gathered so far are
                            // returned.
                            if (mode != ModeList) h.Kind = HitKind.Bad;
                            return h;
                        }
                        // ModeDup and ModeOne stop at the first hit without reading the rest of
                        // the file.
                        if (mode == ModeDup && h.Dup) return h;
                        if (mode == ModeOne && h.Found) return h;
                        continue;
                    }
                    c.SkipValue();
                }
                // Reaching the end of the top-level object without a purchases array means
                // NoArray.
                if (!seen) h.Kind = HitKind.NoArray;
            }
            return h;
        }

        /// <summary>
        /// Returns false when an element is not an object or an object is cut off. At end of input
        /// it returns true only in ModeList. ModeDup breaks at the first match, and ModeOne returns
        /// at the first match after recording its range.
        /// </summary>
        static bool WalkArray(Cursor c, Hit hit, int mode, string uid, string id)
        {
            while (true)
            {
                c.SkipWs();
                int t = c.Peek();
                if (t < 0) return mode == ModeList;
                if (t == (int)']')
                {
                    c.Read();
                    return true;
                }
                if (t == (int)',')
                {
                    c.Read();
                    continue;
                }
                if (t != (int)'{') return false;
                // start is the offset of '{' and end, taken after WalkObject consumes '}', is one
                // past the closing brace.
                long start = c.Position;
                c.Read();
                Fields f;
                f.Uid = "";
                f.Id = "";
                f.Source = "";
                f.Supplier = "";
                f.Created = "";
                f.Updated = "";
                if (!WalkObject(c, out f)) return false;
                long end = c.Position;
                // A match on either uid or id is enough. Empty values on either side never match,
                // and ids also compare numerically, so "42" matches "042".
                bool same = Same(f.Uid, uid) || SameId(f.Id, id);
                if (same)
                {
                    if (mode == ModeDup) hit.Dup = true;
                    if (mode == ModeOne)
                    {
                        hit.Found = true;
                        hit.OneStart = start;
                        hit.OneEnd = end;
                        return true;
                    }
                }
                if (mode == ModeList && Listed(f)) hit.Rows.Add(Summary(f));
                if (mode == ModeDup && hit.Dup) break;
            }
            return true;
        }

        /// <summary>
        /// Elements with source "excel" are always listed and any other non-empty source is
        /// excluded. An element with no source is listed only if its items array has at least one
        /// element.
        /// </summary>
        static bool Listed(Fields f)
        {
            if (f.Source == "excel") return true;
            if (f.Source != null && f.Source.Length > 0) return false;
            return f.Items >= 1;
        }

        /// <summary>
        /// Builds one compact JSON row. A missing uid is replaced by "po-id-" plus the id, so id 42
        /// gives uid "po-id-42". from and via appear only when non-empty, and n is the items count.
        /// </summary>
        static string Summary(Fields f)
        {
            StringBuilder sb = new StringBuilder();
            string uid = f.Uid ?? "";
            if (uid.Length == 0 && !string.IsNullOrEmpty(f.Id)) uid = "po-id-" + f.Id;
            sb.Append("{\"uid\":").Append(ShopTicketSync.JsonQuote(uid));
            sb.Append(",\"id\":"); AppendId(sb, f.Id);
            sb.Append(",\"source\":").Append(ShopTicketSync.JsonQuote(f.Source ?? ""));
            if (!string.IsNullOrEmpty(f.From)) sb.Append(",\"from\":").Append(ShopTicketSync.JsonQuote(f.From));
            if (!string.IsNullOrEmpty(f.Via)) sb.Append(",\"via\":").Append(ShopTicketSync.JsonQuote(f.Via));
            sb.Append(",\"supplier\":").Append(ShopTicketSync.JsonQuote(f.Supplier ?? ""));
            sb.Append(",\"created_at\":").Append(ShopTicketSync.JsonQuote(f.Created ?? ""));
            sb.Append(",\"updated_at\":").Append(ShopTicketSync.JsonQuote(f.Updated ?? ""));
            sb.Append(",\"n\":").Append(f.Items);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// An optional minus sign followed by digits with no leading zero is written as a bare JSON
        /// number, so "42" becomes 42. Anything else, including a lone "-" or "007", is written as
        /// a quoted string.
        /// </summary>
        static void AppendId(StringBuilder sb, string id)
        {
            // A missing id is written as an empty quoted string.
            if (id == null || id.Length == 0) { sb.Append("\"\""); return; }
            int i = id[0] == '-' ? 1 : 0;
            // For "-", i is 1 and equals the length, so ok is false and the id is quoted. For
            // "007", the leading zero with more digits after it makes ok false. "0" and "-5" pass
            // this check and are then checked digit by digit.
            bool ok = i < id.Length && !(id[i] == '0' && id.Length - i > 1);
            for (; i < id.Length; i++)
            {
                if (id[i] < '0' || id[i] > '9') { ok = false; break; }
            }
            if (ok) sb.Append(id);
            else sb.Append(ShopTicketSync.JsonQuote(id));
        }

        /// <summary>
        /// Ordinal comparison; an empty or null value on either side is never a match.
        /// </summary>
        static bool Same(string got, string want)
        {
            if (want == null || want.Length == 0) return false;
            if (got == null || got.Length == 0) return false;
            return string.Equals(got, want, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds a numeric comparison after the exact one, so ids that parse to the same long are
        /// equal. Values outside the long range fall back to the text comparison alone.
        /// </summary>
        static bool SameId(string got, string want)
        {
            if (Same(got, want)) return true;
            if (want == null || want.Length == 0) return false;
            if (got == null || got.Length == 0) return false;
            long a, b;
            return long.TryParse(got, out a) && long.TryParse(want, out b) && a == b;
        }

        /// <summary>
        /// Expects the opening '{' to have already been consumed. It fills the known keys and skips
        /// every other value. Returns false at end of input or on a malformed key. A repeated key
        /// keeps its last value, and missing fields stay "" with Items at 0.
        /// </summary>
        static bool WalkObject(Cursor c, out Fields f)
        {
            f.Uid = "";
            f.Id = "";
            f.Source = "";
            f.Supplier = "";
            f.Created = "";
            f.Updated = "";
            f.From = "";
            f.Via = "";
            f.Items = 0;
            while (true)
            {
                c.SkipWs();
                int t = c.Peek();
                if (t < 0) return false;
                if (t == (int)'}')
                {
                    c.Read();
                    return true;
                }
                if (t == (int)',')
                {
                    c.Read();
                    continue;
                }
                if (t != (int)'"') return false;
                string key = c.ReadString();
                c.SkipWs();
                if (c.Read() != (int)':') return false;
                c.SkipWs();
                // String fields take a value only when it is a JSON string; any other value type
                // leaves "". id goes through ReadScalar, so numeric ids are accepted. items is
                // counted only when it is an array.
                if (key == "uid") f.Uid = ReadMaybeString(c);
                else if (key == "id") f.Id = ReadScalar(c);
                else if (key == "source") f.Source = ReadMaybeString(c);
                else if (key == "from") f.From = ReadMaybeString(c);
                else if (key == "via") f.Via = ReadMaybeString(c);
                else if (key == "supplier") f.Supplier = ReadMaybeString(c);
                else if (key == "created_at") f.Created = ReadMaybeString(c);
                else if (key == "updated_at") f.Updated = ReadMaybeString(c);
                else if (key == "items" && c.Peek() == (int)'[') f.Items = CountArray(c);
                else c.SkipValue();
            }
        }

        /// <summary>
        /// Parses the object from memory with the same Cursor and WalkObject, so only top-level uid
        /// and id keys count. Keys inside nested objects are skipped.
        /// </summary>
        static void ReadTopIds(byte[] obj, out string uid, out string id)
        {
            uid = "";
            id = "";
            using (MemoryStream ms = new MemoryStream(obj, false))
            {
                Cursor c = new Cursor(ms);
                c.SkipWs();
                if (c.Read() != (int)'{') return;
                Fields f;
                if (!WalkObject(c, out f)) return;
                uid = f.Uid ?? "";
                id = f.Id ?? "";
            }
        }

        /// <summary>
        /// Returns the decoded string, or skips a non-string value and returns "".
        /// </summary>
        static string ReadMaybeString(Cursor c)
        {
            if (c.Peek() == (int)'"') return c.ReadString();
            c.SkipValue();
            return "";
        }

        /// <summary>
        /// Strings are decoded, objects and arrays are skipped as "", and bare atoms are returned
        /// as text, so 42 gives "42", true gives "true" and null gives "".
        /// </summary>
        static string ReadScalar(Cursor c)
        {
            int p = c.Peek();
            if (p == (int)'"') return c.ReadString();
            if (p == (int)'{' || p == (int)'[')
            {
                c.SkipValue();
                return "";
            }
            string a = c.ReadAtom();
            if (a == "null") return "";
            return a;
        }

        /// <summary>
        /// Counts only top-level elements, so [1,[2,3]] gives 2. Extra commas add nothing, and an
        /// unterminated array returns the count reached so far.
        /// </summary>
        static int CountArray(Cursor c)
        {
            if (c.Peek() != (int)'[')
            {
                c.SkipValue();
                return 0;
            }
            c.Read();
            int n = 0;
            while (true)
            {
                c.SkipWs();
                int t = c.Peek();
                if (t < 0) return n;
                if (t == (int)']')
                {
                    c.Read();
                    return n;
                }
                if (t == (int)',')
                {
                    c.Read();
                    continue;
                }
                c.SkipValue();
                n++;
            }
        }

        struct Fields
        {
            public string Uid, Id, Source, Supplier, Created, Updated, From, Via;
            public int Items;
        }

        /// <summary>
        /// Returns the index of the '}' that closes the '{' at open, ignoring braces inside strings
        /// and honouring backslash escapes; returns -1 when unbalanced. For {"a":"}"}, the brace
        /// inside the string is ignored and the last byte is returned.
        /// </summary>
        static int MatchObject(byte[] d, int open)
        {
            int depth = 0;
            bool inStr = false, esc = false;
            for (int i = open; i < d.Length; i++)
            {
                byte ch = d[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (ch == (byte)'\\') esc = true;
                    else if (ch == (byte)'"') inStr = false;
                    continue;
                }
                if (ch == (byte)'"') inStr = true;
                else if (ch == (byte)'{') depth++;
                else if (ch == (byte)'}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The four whitespace bytes JSON allows: space, LF, CR and tab.
        /// </summary>
        static bool IsWs(byte b)
        {
            return b == 32 || b == 10 || b == 13 || b == 9;
        }

        /// <summary>
        /// Counts the entries ShopTicketSync.ObjectsInArray returns for the "items" key; any
        /// exception gives 0.
        /// </summary>
        public static int ItemCount(byte[] obj)
        {
            if (obj == null || obj.Length < 2) return 0;
            try { return ShopTicketSync.ObjectsInArray(obj, "items").Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Returns 1 when replaced, 0 when nothing is done, and -1 on malformed input or failure.
        /// Nothing is done when there is no file or uid, no element matches, or the new object is
        /// not bigger. It matches by uid only, and the object must grow in both item count and byte
        /// length: old 2 items and 300 bytes versus new 3 items and 280 bytes gives 0.
        /// </summary>
        public static int ReplaceIfMore(string file, byte[] obj, string uid, out int oldN)
        {
            oldN = 0;
            if (obj == null || obj.Length < 2 || obj[0] != (byte)'{' || obj[obj.Length - 1] != (byte)'}') return -1;
            if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(uid) || !File.Exists(file)) return 0;
            string tmp = file + ".po.tmp";
            try
            {
                Hit h = Scan(file, ModeOne, uid, "");
                if (!h.Found || h.OneEnd <= h.OneStart) return 0;
                // One scans the file again on its own and returns the same first match by uid, now
                // as bytes.
                byte[] old = One(file, uid, "");
                if (old == null) return -1;
                oldN = ItemCount(old);
                int newN = ItemCount(obj);
                if (newN <= oldN || obj.Length <= old.Length) return 0;
                long oldLen = new FileInfo(file).Length;
                using (FileStream src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    CopyCount(src, o, h.OneStart);
                    o.Write(obj, 0, obj.Length);
                    src.Position = h.OneEnd;
                    CopyRest(src, o);
                    o.Flush(true);
                }
                // The expected size is the old file minus the old element plus the new one. For
                // example, 1000 − 200 + 260 = 1060 bytes.
                long want = oldLen - (h.OneEnd - h.OneStart) + obj.Length;
                if (new FileInfo(tmp).Length != want)
                {
                    TryDelete(tmp);
                    return -1;
                }
                // Passing oldLen makes Commit also require the committed file to be larger.
                return Commit(file, tmp, oldLen) ? 1 : -1;
            }
            catch { TryDelete(tmp); return -1; }
        }

        /// <summary>
        /// Unlike TopIdsOf, this passes obj through without a length check and does not catch
        /// exceptions from ReadTopIds.
        /// </summary>
        public static void TopIds(byte[] obj, out string uid, out string id)
        {
            ReadTopIds(obj, out uid, out id);
            uid = uid ?? "";
            id = id ?? "";
        }

        /// <summary>
        /// Overwrites the first element matching uid or id with obj, which may be shorter or
        /// longer. Returns false if there is no match, the temp size is off, or the commit fails.
        /// </summary>
        public static bool Replace(string file, byte[] obj, string uid, string id)
        {
            if (obj == null || obj.Length < 2 || obj[0] != (byte)'{' || obj[obj.Length - 1] != (byte)'}') return false;
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
            string tmp = file + ".po.tmp";
            try
            {
                Hit h = Scan(file, ModeOne, uid ?? "", id ?? "");
                if (!h.Found || h.OneEnd <= h.OneStart) return false;
                long oldLen = new FileInfo(file).Length;
                using (FileStream src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    CopyCount(src, o, h.OneStart);
                    o.Write(obj, 0, obj.Length);
                    src.Position = h.OneEnd;
                    CopyRest(src, o);
                    o.Flush(true);
                }
                long want = oldLen - (h.OneEnd - h.OneStart) + obj.Length;
                if (new FileInfo(tmp).Length != want)
                {
                    TryDelete(tmp);
                    return false;
                }
                return Commit(file, tmp, 0);
            }
            catch { TryDelete(tmp); return false; }
        }

        /// <summary>
        /// Never throws. A short or unparsable obj leaves both values as "".
        /// </summary>
        public static void TopIdsOf(byte[] obj, out string uid, out string id)
        {
            uid = "";
            id = "";
            if (obj == null || obj.Length < 2) return;
            try { ReadTopIds(obj, out uid, out id); }
            catch { uid = ""; id = ""; }
            if (uid == null) uid = "";
            if (id == null) id = "";
        }

        /// <summary>
        /// Byte reader over a stream that tracks the absolute position and caches one byte of
        /// lookahead in _peek. Unread pushes bytes back onto a small stack, and the first three
        /// bytes are held in _pre so a UTF-8 BOM can be dropped. Bytes are returned as ints, with
        /// -1 for end of input.
        /// </summary>
        sealed class Cursor
        {
            readonly Stream _in;
            readonly byte[] _buf = new byte[65536];
            int _n, _i;
            readonly byte[] _pre = new byte[3];
            int _preN, _preI;
            long _pos;
            /// <summary>
            /// -2 means no byte is cached, which is distinct from -1 for end of input.
            /// </summary>
            int _peek = -2;
            readonly int[] _undo = new int[4];
            int _undoN;

            public Cursor(Stream input)
            {
                _in = input;
                int got = input.Read(_pre, 0, 3);
                if (got < 0) got = 0;
                // If the first three bytes are not a BOM, or the stream is shorter, whatever was
                // read is replayed from _pre before the main buffer.
                if (got == 3 && _pre[0] == 0xEF && _pre[1] == 0xBB && _pre[2] == 0xBF)
                {
                    _preN = 0;
                    // Starting at 3 after a BOM keeps Position equal to the raw stream offset.
                    _pos = 3;
                }
                else
                {
                    _preN = got;
                    _preI = 0;
                    _pos = 0;
                }
            }

            public long Position { get { return _pos; } }

            public int Peek()
            {
                // Pushed-back bytes take priority over the cached lookahead.
                if (_undoN > 0) return _undo[_undoN - 1];
                if (_peek != -2) return _peek;
                _peek = ReadRaw();
                return _peek;
            }

            public int Read()
            {
                int c;
                if (_undoN > 0)
                {
                    c = _undo[--_undoN];
                    // Unread decremented the position, so taking the byte back again restores it.
                    if (c >= 0) _pos++;
                    return c;
                }
                c = Peek();
                if (c >= 0) _pos++;
                // Clears the cache so the next Peek fetches a fresh byte.
                _peek = -2;
                return c;
            }

            void Unread(int b)
            {
                // Four slots are enough because AppendUtf8 pushes back at most three bytes;
                // negative values are not stored.
                if (b < 0 || _undoN >= _undo.Length) return;
                if (_pos > 0) _pos--;
                _undo[_undoN++] = b;
            }

            public void SkipWs()
            {
                for (; ; )
                {
                    int c = Peek();
                    if (c != 32 && c != 10 && c != 13 && c != 9) return;
                    Read();
                }
            }

            public string ReadString()
            {
                // When not positioned at a quote, one byte is still consumed and "" is returned.
                if (Read() != (int)'"') return "";
                StringBuilder sb = new StringBuilder();
                for (; ; )
                {
                    int c = Read();
                    if (c < 0 || c == (int)'"') break;
                    if (c == (int)'\\')
                    {
                        int e = Read();
                        if (e < 0) break;
                        if (e == (int)'u')
                        {
                            int code = 0;
                            bool ok = true;
                            for (int i = 0; i < 4; i++)
                            {
                                int h = Hex(Read());
                                if (h < 0) { ok = false; break; }
                                code = (code << 4) + h;
                            }
                            // A non-hex character ends the escape, is consumed with it, and
                            // nothing is appended.
                            if (ok) sb.Append((char)code);
                            continue;
                        }
                        if (e == (int)'n') sb.Append('\n');
                        else if (e == (int)'r') sb.Append('\r');
                        else if (e == (int)'t') sb.Append('\t');
                        else if (e == (int)'b') sb.Append('\b');
                        else if (e == (int)'f') sb.Append('\f');
                        else sb.Append((char)e);
                    }
                    else if (c < 128) sb.Append((char)c);
                    else if (!AppendUtf8(sb, c)) sb.Append((char)c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Reads the continuation bytes a lead byte announces: 1 for 0xC0–0xDF, 2 for
            /// 0xE0–0xEF, 3 for 0xF0–0xF7. For example, 0xC3 0xA9 appends "é". On a bad
            /// continuation byte, every byte read is pushed back and false is returned, so the
            /// caller handles them one at a time.
            /// </summary>
            bool AppendUtf8(StringBuilder sb, int b)
            {
                int extra;
                if (b >= 0xC0 && b <= 0xDF) extra = 1;
                else if (b >= 0xE0 && b <= 0xEF) extra = 2;
                else if (b >= 0xF0 && b <= 0xF7) extra = 3;
                else return false;
                int[] ints = new int[extra];
                int got = 0;
                for (int i = 0; i < extra; i++)
                {
                    int c = Read();
                    ints[got++] = c;
                    if (c < 0x80 || c > 0xBF)
                    {
                        // Unread uses a stack, so pushing in reverse order makes the bytes come
                        // back in their original order.
                        for (int j = got - 1; j >= 0; j--) Unread(ints[j]);
                        return false;
                    }
                }
                byte[] bs = new byte[1 + extra];
                bs[0] = (byte)b;
                for (int i = 0; i < extra; i++) bs[i + 1] = (byte)ints[i];
                sb.Append(Encoding.UTF8.GetString(bs));
                return true;
            }

            /// <summary>
            /// Reads up to whitespace, a comma or a closing bracket or brace, so 42} yields "42".
            /// </summary>
            public string ReadAtom()
            {
                StringBuilder sb = new StringBuilder();
                for (; ; )
                {
                    int c = Peek();
                    if (c < 0 || c == (int)',' || c == (int)'}' || c == (int)']' || c == 32 || c == 10 || c == 13 || c == 9) break;
                    sb.Append((char)Read());
                }
                return sb.ToString();
            }

            /// <summary>
            /// Skips one value of any kind. Objects and arrays are skipped by counting braces and
            /// brackets separately outside strings until both return to zero, and end of input
            /// stops the skip quietly.
            /// </summary>
            public void SkipValue()
            {
                SkipWs();
                int p = Peek();
                if (p < 0) return;
                if (p == (int)'"')
                {
                    ReadString();
                    return;
                }
                if (p == (int)'{' || p == (int)'[')
                {
                    int depth = 0;
                    int sq = 0;
                    bool inStr = false;
                    bool esc = false;
                    int first = Read();
                    if (first == (int)'{') depth = 1;
                    else sq = 1;
                    while (depth > 0 || sq > 0)
                    {
                        int c = Read();
                        if (c < 0) return;
                        if (inStr)
                        {
                            if (esc) esc = false;
                            else if (c == (int)'\\') esc = true;
                            else if (c == (int)'"') inStr = false;
                            continue;
                        }
                        if (c == (int)'"') inStr = true;
                        else if (c == (int)'{') depth++;
                        else if (c == (int)'}') depth--;
                        else if (c == (int)'[') sq++;
                        else if (c == (int)']') sq--;
                    }
                    return;
                }
                ReadAtom();
            }

            /// <summary>
            /// Replays the held prefix bytes first, then refills the 64 KiB buffer whenever it runs
            /// dry.
            /// </summary>
            int ReadRaw()
            {
                if (_preI < _preN) return _pre[_preI++];
                if (_i >= _n)
                {
                    _n = _in.Read(_buf, 0, _buf.Length);
                    _i = 0;
                    if (_n <= 0) return -1;
                }
                return _buf[_i++];
            }

            static int Hex(int c)
            {
                if (c >= (int)'0' && c <= (int)'9') return c - '0';
                if (c >= (int)'a' && c <= (int)'f') return c - 'a' + 10;
                if (c >= (int)'A' && c <= (int)'F') return c - 'A' + 10;
                return -1;
            }
        }
    }
}

/*
 * Keeps a history file whose content is one JSON object with a "hist" array of entry objects, and
 * reads it back by streaming bytes rather than building a document tree. SliceObject checks that
 * an incoming body is exactly one object with a valid uid and an "items" array, and returns its
 * bytes. Append puts those bytes at the front of the array, or writes a fresh envelope, and skips
 * uids already stored. List returns a compact summary row per stored entry with red, yellow, zero
 * and skip tallies computed from its items; One returns one entry's raw bytes by uid. Every read
 * goes through Scan and a byte Cursor that records file offsets, and every write goes through a
 * temp file swapped in by Commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyraLor
{
    internal static class StocktakeHist
    {
        /// <summary>
        /// Scan modes: ModeDup stops at the first entry whose uid matches, ModeList collects a
        /// summary row for each entry with a valid uid, and ModeOne records the byte range of the
        /// matching entry.
        /// </summary>
        private const int ModeDup = 1;
        private const int ModeList = 2;
        private const int ModeOne = 3;

        /// <summary>
        /// Returns the bytes of the single top-level object in body, without a leading UTF-8 BOM or
        /// surrounding whitespace, and sets uid from its "uid" field. Returns null with uid empty
        /// when the body is shorter than two bytes, anything but whitespace lies outside the
        /// object, or the object lacks a valid uid or an "items" array.
        /// </summary>
        public static byte[] SliceObject(byte[] body, out string uid)
        {
            uid = "";
            if (body == null || body.Length < 2) { return null; }
            int s = 0;
            if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF)
            {
                s = 3;
            }
            while (s < body.Length && IsWs(body[s])) { s++; }
            if (s >= body.Length || body[s] != 0x7B) { return null; }
            int e = MatchObject(body, s);
            // MatchObject returns -1 when the braces never close, which this test rejects.
            if (e < s) { return null; }
            int tail = e + 1;
            while (tail < body.Length && IsWs(body[tail])) { tail++; }
            // Trailing non-whitespace, such as a second object, rejects the body.
            if (tail != body.Length) { return null; }
            int n = e - s + 1;
            byte[] obj = new byte[n];
            Buffer.BlockCopy(body, s, obj, 0, n);
            Fields top = ReadTop(obj);
            // ItemsOk is set only when an "items" key with an array value was parsed, so a missing
            // key or "items":null fails here.
            if (!GoodUid(top.Uid) || !top.ItemsOk) { return null; }
            uid = top.Uid;
            return obj;
        }

        /// <summary>
        /// Returns true when the entry was stored, or when an entry with this uid already exists;
        /// in that case dup is set and nothing is written. Returns false on bad arguments, on an
        /// existing file that is not a hist envelope or is malformed inside the array, and on any
        /// I/O failure.
        /// </summary>
        public static bool Append(string file, byte[] obj, string uid, out bool dup)
        {
            dup = false;
            if (obj == null || obj.Length < 2 || obj[0] != 0x7B || obj[obj.Length - 1] != 0x7D) { return false; }
            if (!GoodUid(uid) || string.IsNullOrEmpty(file)) { return false; }
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
                // A missing or zero-length file gets a new envelope holding just this entry.
                if (!File.Exists(file) || new FileInfo(file).Length == 0)
                {
                    return WriteEnvelope(file, obj);
                }
                Hit h = Scan(file, ModeDup, uid);
                // Empty means the file held only a BOM or whitespace, so it is overwritten with a
                // fresh envelope.
                if (h.Kind == HitKind.Empty) { return WriteEnvelope(file, obj); }
                // NoArray and Bad leave the file untouched instead of rewriting content that was
                // not understood.
                if (h.Kind != HitKind.Ok) { return false; }
                if (h.Dup) { dup = true; return true; }
                return Insert(file, obj, h);
            }
            catch { return false; }
        }

        /// <summary>
        /// listSt is 0 with an empty list for an empty path, a missing, zero-length or
        /// whitespace-only file; 1 with the rows on success; 2 with null when the file is not a
        /// hist envelope or reading throws. Because ModeList tolerates damage, rows parsed before a
        /// cut-off or malformed entry still come back with listSt 1.
        /// </summary>
        public static List<string> List(string file, out int listSt)
        {
            listSt = 0;
            var rows = new List<string>();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { return rows; }
            try
            {
                if (new FileInfo(file).Length == 0) { return rows; }
                Hit h = Scan(file, ModeList, "");
                if (h.Kind == HitKind.Empty) { return rows; }
                if (h.Kind != HitKind.Ok) { listSt = 2; return null; }
                listSt = 1;
                if (h.Rows != null) { return h.Rows; }
                return rows;
            }
            catch
            {
                listSt = 2;
                return null;
            }
        }

        /// <summary>
        /// st is 3 for an invalid uid, an empty file or a uid not found; 0 with null when the path
        /// is empty or the file is missing; 2 for structural or read failures; 1 with the entry's
        /// bytes.
        /// </summary>
        public static byte[] One(string file, string uid, out int st)
        {
            st = 0;
            if (!GoodUid(uid))
            {
                st = 3;
                return null;
            }
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { return null; }
            try
            {
                if (new FileInfo(file).Length == 0)
                {
                    st = 3;
                    return null;
                }
                Hit h = Scan(file, ModeOne, uid);
                if (h.Kind == HitKind.Empty)
                {
                    st = 3;
                    return null;
                }
                if (h.Kind != HitKind.Ok)
                {
                    st = 2;
                    return null;
                }
                if (!h.Found || h.OneEnd <= h.OneStart)
                {
                    st = 3;
                    return null;
                }
                // Scan has already closed its stream. Its offsets come from Cursor.Position, which
                // counts a skipped BOM, so they are absolute positions in the file.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The file is opened with FileShare.ReadWrite and may have changed since Scan,
                    // so the range is checked again.
                    if (h.OneStart > fs.Length || h.OneEnd > fs.Length)
                    {
                        st = 2;
                        return null;
                    }
                    int n = (int)(h.OneEnd - h.OneStart);
                    if (n < 2)
                    {
                        st = 2;
                        return null;
                    }
                    var obj = new byte[n];
                    fs.Position = h.OneStart;
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // whole range is in.
                    while (off < n)
                    {
                        int r = fs.Read(obj, off, n - off);
                        if (r <= 0)
                        {
                            st = 2;
                            return null;
                        }
                        off += r;
                    }
                    // The range must still begin with '{' and end with '}' to count as the entry
                    // Scan found.
                    if (obj[0] != 0x7B || obj[obj.Length - 1] != 0x7D)
                    {
                        st = 2;
                        return null;
                    }
                    st = 1;
                    return obj;
                }
            }
            catch
            {
                st = 2;
                return null;
            }
        }

        /// <summary>
        /// A uid must be 1 to 80 characters of ASCII letters, digits, '-' or '_'; for example
        /// "ab-1" passes, while "a b" and "é" fail.
        /// </summary>
        private static bool GoodUid(string uid)
        {
            if (uid == null || uid.Length == 0 || uid.Length > 80) { return false; }
            for (int i = 0; i < uid.Length; i++)
            {
                char c = uid[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_';
                if (!ok) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Writes {"hist":[obj]} to the sibling temp file and commits it, replacing any previous
        /// content.
        /// </summary>
        private static bool WriteEnvelope(string file, byte[] obj)
        {
            string tmp = file + ".stk.tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] head = System.Text.Encoding.UTF8.GetBytes("{\"hist\":[");
                    byte[] foot = System.Text.Encoding.UTF8.GetBytes("]}");
                    fs.Write(head, 0, head.Length);
                    fs.Write(obj, 0, obj.Length);
                    fs.Write(foot, 0, foot.Length);
                    fs.Flush(true);
                }
                // The envelope adds 11 bytes around obj, so a temp file shorter than obj plus 10
                // means the write came up short.
                if (new FileInfo(tmp).Length < obj.Length + 10)
                {
                    TryDelete(tmp);
                    return false;
                }
                // oldLen 0 turns off Commit's growth check, since there is no earlier size to
                // compare with.
                return Commit(file, tmp, 0);
            }
            catch
            {
                TryDelete(tmp);
                return false;
            }
        }

        /// <summary>
        /// Streams the old file into the temp file with obj spliced in right after the "hist" '[',
        /// so the new entry becomes the first element. For {"hist":[ {"uid":"a"}]} without a BOM,
        /// Bracket is 8: the first 9 bytes are copied, then obj, then a comma, then everything from
        /// First, giving {"hist":[obj,{"uid":"a"}]}. Whitespace between '[' and the old first
        /// element is dropped.
        /// </summary>
        private static bool Insert(string file, byte[] obj, Hit hit)
        {
            string tmp = file + ".stk.tmp";
            // The length is taken before copying so Commit can confirm that the file grew.
            long oldLen = new FileInfo(file).Length;
            try
            {
                using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    CopyCount(src, dst, hit.Bracket + 1);
                    dst.Write(obj, 0, obj.Length);
                    // The comma is written only when the array already had an element; otherwise
                    // obj sits alone before ']'.
                    if (!hit.EmptyArray) { dst.WriteByte((byte)','); }
                    src.Position = hit.First;
                    CopyRest(src, dst);
                    dst.Flush(true);
                }
                // Inserting must make the file longer, so a temp file that is not longer is
                // discarded.
                if (new FileInfo(tmp).Length <= oldLen)
                {
                    TryDelete(tmp);
                    return false;
                }
                return Commit(file, tmp, oldLen);
            }
            catch
            {
                TryDelete(tmp);
                return false;
            }
        }

        /// <summary>
        /// Swaps the temp file in, trying up to four times 40 ms apart. File.Replace keeps the
        /// previous content as file.bak, and File.Move is used when no file exists. Afterwards the
        /// file must exist and be non-empty, and when oldLen is above zero it must be longer than
        /// oldLen. If it is not, false is returned even though the swap already happened.
        /// </summary>
        private static bool Commit(string file, string tmp, long oldLen)
        {
            bool wrote = false;
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    if (File.Exists(file)) { File.Replace(tmp, file, file + ".bak"); }
                    else { File.Move(tmp, file); }
                    wrote = true;
                    break;
                }
                catch
                {
                    // There is no wait after the last attempt.
                    if (i == 3) { break; }
                    try { System.Threading.Thread.Sleep(40); } catch { }
                }
            }
            if (!wrote)
            {
                TryDelete(tmp);
                return false;
            }
            try
            {
                if (!File.Exists(file)) { return false; }
                long len = new FileInfo(file).Length;
                if (len <= 0) { return false; }
                if (oldLen > 0 && len <= oldLen) { return false; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies exactly count bytes. It throws IOException when src ends first; Insert catches
        /// this, deletes the temp file and returns false.
        /// </summary>
        private static void CopyCount(Stream src, Stream dst, long count)
        {
            var buf = new byte[65536];
            while (count > 0)
            {
                int want = count > buf.Length ? buf.Length : (int)count;
                int r = src.Read(buf, 0, want);
                if (r <= 0) { throw new IOException("short"); }
                dst.Write(buf, 0, r);
                count -= r;
            }
        }

        /// <summary>
        /// Copies from the current position of src to its end.
        /// </summary>
        private static void CopyRest(Stream src, Stream dst)
        {
            var buf = new byte[65536];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
            }
        }

        /// <summary>
        /// Removes a leftover temp file and ignores any error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } } catch { }
        }

        /// <summary>
        /// Uses empty strings instead of null, with zero counts and false flags, so unset fields
        /// read as absent.
        /// </summary>
        private static Fields Blank()
        {
            return new Fields
            {
                Uid = "",
                At = "",
                Source = "",
                User = "",
                SupCode = "",
                SupName = "",
                ArriveSum = "",
                RefillOf = "",
            };
        }

        /// <summary>
        /// Parses the top-level fields of an in-memory object. When it does not begin with '{' or
        /// is malformed, it returns blank fields, which means an empty uid and ItemsOk false.
        /// </summary>
        private static Fields ReadTop(byte[] obj)
        {
            Fields f = Blank();
            using (var bodyStream = new MemoryStream(obj, false))
            {
                var c = new Cursor(bodyStream);
                c.SkipWs();
                if (c.Read() != 0x7B) { return f; }
                if (!WalkObject(c, ref f)) { return Blank(); }
            }
            return f;
        }

        /// <summary>
        /// Walks the top-level object key by key and skips each value, except a "hist" key whose
        /// value is an array, which goes to WalkArray. Kind is Empty when only a BOM or whitespace
        /// is present. It is NoArray when the top value is not an object, when a key is malformed
        /// before any hist array, or when no hist array exists. It is Ok once an array is found,
        /// and Bad when the array walk fails outside ModeList. A missing final '}' at end of file
        /// is accepted.
        /// </summary>
        private static Hit Scan(string file, int mode, string uid)
        {
            // Rows is created up front, so callers get a list even when nothing is found.
            var hit = new Hit { Kind = HitKind.Empty, Rows = new List<string>() };
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var c = new Cursor(fs);
                c.SkipWs();
                int p = c.Peek();
                if (p < 0) { hit.Kind = HitKind.Empty; return hit; }
                if (p != 0x7B) { hit.Kind = HitKind.NoArray; return hit; }
                c.Read();
                bool sawArray = false;
                while (true)
                {
                    c.SkipWs();
                    int q = c.Peek();
                    if (q < 0 || q == 0x7D)
                    {
                        if (q == 0x7D) { c.Read(); }
                        break;
                    }
                    if (q == 0x2C) { c.Read(); continue; }
                    if (q != 0x22)
                    {
                        // A malformed key before the array means the file is not understood
                        // (NoArray); after the array it means damage (Bad).
                        hit.Kind = sawArray ? HitKind.Bad : HitKind.NoArray;
                        return hit;
                    }
                    string key = c.ReadString();
                    c.SkipWs();
                    if (c.Read() != 0x3A) { hit.Kind = sawArray ? HitKind.Bad : HitKind.NoArray; return hit; }
                    c.SkipWs();
                    if (key != "hist" || c.Peek() != 0x5B) { c.SkipValue(); continue; }
                    sawArray = true;
                    hit.Kind = HitKind.Ok;
                    // Position is read before the '[' is consumed, so it is the offset of the
                    // bracket itself.
                    hit.Bracket = c.Position;
                    c.Read();
                    c.SkipWs();
                    hit.First = c.Position;
                    hit.EmptyArray = (c.Peek() == 0x5D);
                    if (!WalkArray(c, hit, mode, uid))
                    {
                        // In ModeList Kind stays Ok, so the rows gathered before the failure are
                        // returned.
                        if (mode != ModeList) { hit.Kind = HitKind.Bad; }
                        return hit;
                    }
                    if (mode == ModeDup && hit.Dup) { return hit; }
                    if (mode == ModeOne && hit.Found) { return hit; }
                    // Later keys are read as well; another "hist" array would also be walked and
                    // would overwrite Bracket and First.
                    continue;
                }
                if (!sawArray) { hit.Kind = HitKind.NoArray; }
            }
            return hit;
        }

        /// <summary>
        /// Reads elements from just after '[' until ']', which it consumes. Returns false when an
        /// element is not an object or an object is malformed. End of file before ']' counts as
        /// success only in ModeList.
        /// </summary>
        private static bool WalkArray(Cursor c, Hit hit, int mode, string uid)
        {
            while (true)
            {
                c.SkipWs();
                int q = c.Peek();
                if (q < 0) { return mode == ModeList; }
                if (q == 0x5D) { c.Read(); return true; }
                if (q == 0x2C) { c.Read(); continue; }
                if (q != 0x7B) { return false; }
                // start is taken before the '{' is read and end after WalkObject consumes '}', so
                // the range covers the whole entry.
                long start = c.Position;
                c.Read();
                var f = Blank();
                if (!WalkObject(c, ref f)) { return false; }
                long end = c.Position;
                // An entry whose uid is invalid never matches, and the comparison is ordinal, so
                // "A1" does not match "a1".
                bool match = GoodUid(f.Uid) && string.Equals(f.Uid, uid, StringComparison.Ordinal);
                if (match)
                {
                    if (mode == ModeDup) { hit.Dup = true; }
                    if (mode == ModeOne)
                    {
                        hit.Found = true;
                        hit.OneStart = start;
                        hit.OneEnd = end;
                        return true;
                    }
                }
                // ModeList leaves out entries whose uid is invalid.
                if (mode == ModeList && GoodUid(f.Uid))
                {
                    hit.Rows.Add(Summary(f));
                }
                // ModeDup stops at the first match and leaves the rest of the file unread.
                if (mode == ModeDup && hit.Dup) { break; }
            }
            return true;
        }

        /// <summary>
        /// Builds one JSON row, with strings quoted by ShopTicketSync.JsonQuote. count is the
        /// explicit "count" field when it parsed, otherwise the number of items elements; for
        /// example, no count and 3 items gives "count":3. arriveSum is already round-trip number
        /// text and is appended unquoted. supCode and supName are written together when either is
        /// non-empty.
        /// </summary>
        private static string Summary(Fields f)
        {
            int cnt = f.HasCount ? f.Count : f.Items;
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"uid\":").Append(ShopTicketSync.JsonQuote(f.Uid ?? ""));
            sb.Append(",\"at\":").Append(ShopTicketSync.JsonQuote(f.At ?? ""));
            sb.Append(",\"source\":").Append(ShopTicketSync.JsonQuote(f.Source ?? ""));
            sb.Append(",\"user\":").Append(ShopTicketSync.JsonQuote(f.User ?? ""));
            sb.Append(",\"count\":").Append(cnt.ToString(CultureInfo.InvariantCulture));
            if ((f.SupCode ?? "").Length > 0 || (f.SupName ?? "").Length > 0)
            {
                sb.Append(",\"supCode\":").Append(ShopTicketSync.JsonQuote(f.SupCode ?? ""));
                sb.Append(",\"supName\":").Append(ShopTicketSync.JsonQuote(f.SupName ?? ""));
            }
            if (f.HasArriveSum)
            {
                sb.Append(",\"arriveSum\":").Append(f.ArriveSum);
            }
            sb.Append(",\"red\":").Append(f.Red.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"yellow\":").Append(f.Yellow.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"zero\":").Append(f.Zero.ToString(CultureInfo.InvariantCulture));
            if (f.Skip > 0) { sb.Append(",\"skip\":").Append(f.Skip.ToString(CultureInfo.InvariantCulture)); }
            if (f.Wh) { sb.Append(",\"wh\":true"); }
            if (f.Refill)
            {
                sb.Append(",\"refill\":true");
                sb.Append(",\"refillOf\":").Append(ShopTicketSync.JsonQuote(f.RefillOf ?? ""));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Reads key/value pairs until it consumes '}'. Returns false at end of file, on a key that
        /// is not a string, or when a colon is missing. A repeated key overwrites the earlier
        /// value. refill and wh are true for any scalar whose text is true, including the string
        /// "true".
        /// </summary>
        private static bool WalkObject(Cursor c, ref Fields f)
        {
            while (true)
            {
                c.SkipWs();
                int p = c.Peek();
                if (p < 0) { return false; }
                if (p == 0x7D) { c.Read(); return true; }
                if (p == 0x2C) { c.Read(); continue; }
                if (p != 0x22) { return false; }
                string key = c.ReadString();
                c.SkipWs();
                if (c.Read() != 0x3A) { return false; }
                c.SkipWs();
                if (key == "uid") { f.Uid = ReadMaybeString(c); }
                else if (key == "at") { f.At = ReadMaybeString(c); }
                else if (key == "source") { f.Source = ReadMaybeString(c); }
                else if (key == "user") { f.User = ReadMaybeString(c); }
                else if (key == "supCode") { f.SupCode = ReadMaybeString(c); }
                else if (key == "supName") { f.SupName = ReadMaybeString(c); }
                else if (key == "refill") { f.Refill = ReadScalar(c) == "true"; }
                else if (key == "refillOf") { f.RefillOf = ReadMaybeString(c); }
                else if (key == "wh") { f.Wh = ReadScalar(c) == "true"; }
                else if (key == "arriveSum")
                {
                    // A number or a numeric string is accepted and rewritten in "R" form. Text
                    // that is unparsable or not finite leaves HasArriveSum false.
                    string ar = ReadScalar(c);
                    double d;
                    if (double.TryParse(ar, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                        && !double.IsNaN(d) && !double.IsInfinity(d))
                    {
                        f.ArriveSum = d.ToString("R", CultureInfo.InvariantCulture);
                        f.HasArriveSum = true;
                    }
                }
                else if (key == "count")
                {
                    // count must be integer text that fits in an int; "3.0" leaves HasCount false,
                    // and Summary then uses the item count.
                    string raw = ReadScalar(c);
                    int n;
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    {
                        f.Count = n;
                        f.HasCount = true;
                    }
                }
                else if (key == "items" && c.Peek() == 0x5B)
                {
                    // Only an array value reaches here. Any other "items" value is skipped, so
                    // ItemsOk stays false.
                    f.Items = 0;
                    CountItems(c, ref f);
                }
                else { c.SkipValue(); }
            }
        }

        /// <summary>
        /// A non-string value is consumed and gives "".
        /// </summary>
        private static string ReadMaybeString(Cursor c)
        {
            if (c.Peek() == 0x22) { return c.ReadString(); }
            c.SkipValue();
            return "";
        }

        /// <summary>
        /// Returns the contents of a string, the raw text of an atom such as 12.5 or true, or ""
        /// for null, objects and arrays, which are consumed.
        /// </summary>
        private static string ReadScalar(Cursor c)
        {
            int t = c.Peek();
            if (t == 0x22) { return c.ReadString(); }
            if (t == 0x7B || t == 0x5B) { c.SkipValue(); return ""; }
            string a = c.ReadAtom();
            if (a == "null") { return ""; }
            return a;
        }

        private static int CountArray(Cursor c)
        {
            if (c.Peek() != 0x5B) { c.SkipValue(); return 0; }
            c.Read();
            int n = 0;
            while (true)
            {
                c.SkipWs();
                int t = c.Peek();
                if (t < 0) { return n; }
                if (t == 0x5D) { c.Read(); break; }
                if (t == 0x2C) { c.Read(); continue; }
                c.SkipValue();
                n++;
            }
            return n;
        }

        /// <summary>
        /// From the opening brace, counts braces outside string literals and honours backslash
        /// escapes. Returns the index of the brace that brings the depth back to zero, or -1.
        /// Square brackets are not counted. For {"a":"}"} the brace inside the string is ignored
        /// and 8 is returned.
        /// </summary>
        private static int MatchObject(byte[] d, int open)
        {
            int depth = 0;
            bool instr = false;
            bool esc = false;
            for (int i = open; i < d.Length; i++)
            {
                byte b = d[i];
                if (instr)
                {
                    if (esc) { esc = false; }
                    else if (b == 0x5C) { esc = true; }
                    else if (b == 0x22) { instr = false; }
                    continue;
                }
                if (b == 0x22) { instr = true; continue; }
                if (b == 0x7B) { depth++; continue; }
                if (b == 0x7D)
                {
                    depth--;
                    if (depth == 0) { return i; }
                    continue;
                }
            }
            return -1;
        }

        /// <summary>
        /// Matches the four JSON whitespace bytes: space, LF, CR and tab.
        /// </summary>
        private static bool IsWs(byte b)
        {
            return b == 0x20 || b == 0x0A || b == 0x0D || b == 0x09;
        }

        /// <summary>
        /// Counts every element in Items, including non-objects, and sorts object elements into
        /// Skip, Red, Yellow or Zero. On end of file or a malformed element it returns quietly and
        /// keeps the counts so far.
        /// </summary>
        private static void CountItems(Cursor c, ref Fields f)
        {
            // Set before anything else, so even an empty or truncated items array satisfies
            // SliceObject.
            f.ItemsOk = true;
            if (c.Peek() != 0x5B) { c.SkipValue(); return; }
            c.Read();
            while (true)
            {
                c.SkipWs();
                int t = c.Peek();
                if (t < 0) { return; }
                if (t == 0x5D) { c.Read(); break; }
                if (t == 0x2C) { c.Read(); continue; }
                f.Items++;
                if (t != 0x7B) { c.SkipValue(); continue; }
                c.Read();
                string add = "";
                string exp = "";
                string xl = "";
                string arr = "";
                string cnt = "";
                string skip = "";
                while (true)
                {
                    c.SkipWs();
                    int q = c.Peek();
                    if (q < 0) { return; }
                    if (q == 0x7D) { c.Read(); break; }
                    if (q == 0x2C) { c.Read(); continue; }
                    if (q != 0x22) { return; }
                    string key = c.ReadString();
                    c.SkipWs();
                    if (c.Read() != 0x3A) { return; }
                    c.SkipWs();
                    if (key == "add") { add = ReadScalar(c); }
                    else if (key == "expectQty") { exp = ReadScalar(c); }
                    else if (key == "excelQty") { xl = ReadScalar(c); }
                    else if (key == "arriveQty") { arr = ReadScalar(c); }
                    else if (key == "counted") { cnt = ReadScalar(c); }
                    else if (key == "skip") { skip = ReadScalar(c); }
                    else { c.SkipValue(); }
                }
                // Any non-empty scalar marks a skip, including "skip":false or 0. Skipped items
                // are not classified further.
                if (skip.Length > 0)
                {
                    f.Skip++;
                    continue;
                }
                double exlv;
                // expectQty wins and excelQty is the fallback. Num resets exlv to 0 when it fails,
                // so the second try starts clean.
                bool hasExcel = Num(exp, out exlv) || Num(xl, out exlv);
                double add2;
                bool addOk = Num(add, out add2);
                bool cntFalse = (cnt == "false");
                double av;
                double qv;
                // The arrived quantity is arriveQty when it is numeric, forced to 0 when counted
                // is false. Otherwise it is excelQty plus add when both are numeric, else add
                // alone, else 0. For example, excelQty 5 with add -2 gives 3.
                if (Num(arr, out qv))
                {
                    av = cntFalse ? 0 : qv;
                }
                else if (Num(xl, out av) && addOk)
                {
                    av = av + add2;
                }
                else
                {
                    av = addOk ? add2 : 0;
                }
                // With a positive expected quantity, the item is red when counted is false or
                // nothing arrived, yellow when it is short, and not tallied when it is complete;
                // expected 5 with arrived 3 is yellow. Without one, a negative arrival is yellow
                // and zero is counted in Zero. Comparisons use a 1e-6 tolerance.
                if (hasExcel && exlv > 0)
                {
                    if (cntFalse || System.Math.Abs(av) < 1e-6)
                    {
                        f.Red++;
                    }
                    else if (av < exlv)
                    {
                        f.Yellow++;
                    }
                }
                else if (av < -1e-6)
                {
                    f.Yellow++;
                }
                else if (System.Math.Abs(av) < 1e-6)
                {
                    f.Zero++;
                }
            }
        }

        /// <summary>
        /// Succeeds only for non-empty text that parses as a finite invariant-culture number. On
        /// failure v is 0.
        /// </summary>
        private static bool Num(string raw, out double v)
        {
            v = 0;
            if (string.IsNullOrEmpty(raw)) { return false; }
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Gives the number of items elements: 0 when there is no items array or the object is
        /// malformed, and -1 if parsing throws.
        /// </summary>
        public static int ItemCount(byte[] obj)
        {
            try { return ReadTop(obj).Items; }
            catch { return -1; }
        }

        private enum HitKind { Empty, NoArray, Ok, Bad }

        private sealed class Hit
        {
            public HitKind Kind;
            /// <summary>
            /// Bracket is the absolute offset of the "hist" '['. First is the offset of the first
            /// non-whitespace byte after it, which Insert resumes copying from.
            /// </summary>
            public long Bracket;
            public long First;
            public bool EmptyArray;
            public bool Dup;
            public bool Found;
            /// <summary>
            /// OneStart is the offset of the entry's '{' and OneEnd the offset just past its '}'.
            /// </summary>
            public long OneStart;
            public long OneEnd;
            public List<string> Rows;
        }

        /// <summary>
        /// A forward-only byte reader with one byte of lookahead and a pushback stack. Position
        /// counts the bytes consumed from the start of the stream, including a skipped BOM.
        /// </summary>
        private sealed class Cursor
        {
            private readonly Stream _in;
            private readonly byte[] _buf = new byte[65536];
            private readonly byte[] _pre = new byte[3];
            private int _n;
            private int _i;
            private int _preN;
            private int _preI;
            private long _pos;
            /// <summary>
            /// -2 means nothing is peeked and -1 means end of stream.
            /// </summary>
            private int _peek = -2;
            /// <summary>
            /// Holds up to four pushed-back bytes, more than the three continuation bytes
            /// AppendUtf8 can return.
            /// </summary>
            private readonly int[] _undo = new int[4];
            private int _undoN;

            public Cursor(Stream input)
            {
                _in = input;
                // The first three bytes are read up front. A UTF-8 BOM is dropped and Position
                // starts at 3; any other bytes are replayed by ReadRaw.
                int preRead = input.Read(_pre, 0, 3);
                if (preRead < 0) { preRead = 0; }
                if (preRead == 3 && _pre[0] == 0xEF && _pre[1] == 0xBB && _pre[2] == 0xBF)
                {
                    _preN = 0;
                    _pos = 3;
                }
                else
                {
                    _preN = preRead;
                    _preI = 0;
                    _pos = 0;
                }
            }

            public long Position { get { return _pos; } }

            /// <summary>
            /// Pushed-back bytes come before the cached lookahead.
            /// </summary>
            public int Peek()
            {
                if (_undoN > 0) { return _undo[_undoN - 1]; }
                if (_peek != -2) { return _peek; }
                _peek = ReadRaw();
                return _peek;
            }

            /// <summary>
            /// Position advances only for real bytes, never for end of stream.
            /// </summary>
            public int Read()
            {
                int b;
                if (_undoN > 0)
                {
                    b = _undo[--_undoN];
                    if (b >= 0) { _pos++; }
                    return b;
                }
                b = Peek();
                if (b >= 0) { _pos++; }
                _peek = -2;
                return b;
            }

            /// <summary>
            /// End of stream and overflow are ignored. Position steps back so offsets stay true
            /// after a pushback.
            /// </summary>
            private void Unread(int b)
            {
                if (b < 0 || _undoN >= _undo.Length) { return; }
                if (_pos > 0) { _pos--; }
                _undo[_undoN++] = b;
            }

            public void SkipWs()
            {
                while (true)
                {
                    int c = Peek();
                    if (c != 0x20 && c != 0x0A && c != 0x0D && c != 0x09) { break; }
                    Read();
                }
            }

            public string ReadString()
            {
                if (Read() != 0x22) { return ""; }
                var sb = new System.Text.StringBuilder();
                while (true)
                {
                    int b = Read();
                    if (b < 0) { break; }
                    if (b == 0x22) { break; }
                    if (b == 0x5C)
                    {
                        int e = Read();
                        if (e < 0) { break; }
                        if (e == 0x75)
                        {
                            int cp = 0;
                            bool numEsc = true;
                            for (int i = 0; i < 4; i++)
                            {
                                int h = Hex(Read());
                                if (h < 0) { numEsc = false; break; }
                                cp = (cp << 4) + h;
                            }
                            if (numEsc) { sb.Append((char)cp); }
                            continue;
                        }
                        if (e == 0x6E) { sb.Append('\n'); continue; }
                        if (e == 0x72) { sb.Append('\r'); continue; }
                        if (e == 0x74) { sb.Append('\t'); continue; }
                        if (e == 0x62) { sb.Append('\b'); continue; }
                        if (e == 0x66) { sb.Append('\f'); continue; }
                        sb.Append((char)e);
                        continue;
                    }
                    // Raw non-ASCII bytes are decoded as UTF-8. A byte that does not start a valid
                    // sequence is appended as the character with the same code.
                    if (b < 0x80) { sb.Append((char)b); continue; }
                    if (AppendUtf8(sb, b)) { continue; }
                    sb.Append((char)b);
                }
                return sb.ToString();
            }

            /// <summary>
            /// The lead byte decides how many continuation bytes follow (1 to 3). If any is outside
            /// 0x80-0xBF, they are pushed back in reverse so the next Read returns them in their
            /// original order, and false is returned.
            /// </summary>
            private bool AppendUtf8(System.Text.StringBuilder sb, int b)
            {
                int need = 0;
                if (b >= 0xC0 && b <= 0xDF) { need = 1; }
                else if (b >= 0xE0 && b <= 0xEF) { need = 2; }
                else if (b >= 0xF0 && b <= 0xF7) { need = 3; }
                if (need == 0) { return false; }
                var tmp = new int[need];
                int used = 0;
                for (int i = 0; i < need; i++)
                {
                    int c = Read();
                    tmp[used++] = c;
                    if (c < 0x80 || c > 0xBF)
                    {
                        for (int k = used - 1; k >= 0; k--) { Unread(tmp[k]); }
                        return false;
                    }
                }
                var bytes = new byte[1 + need];
                bytes[0] = (byte)b;
                for (int i = 0; i < need; i++) { bytes[1 + i] = (byte)tmp[i]; }
                sb.Append(System.Text.Encoding.UTF8.GetString(bytes));
                return true;
            }

            /// <summary>
            /// Collects bytes up to a comma, closing brace or bracket, whitespace or end of stream.
            /// The delimiter is left unread.
            /// </summary>
            public string ReadAtom()
            {
                var sb = new System.Text.StringBuilder();
                while (true)
                {
                    int c = Peek();
                    if (c < 0) { break; }
                    if (c == 0x2C || c == 0x7D || c == 0x5D
                        || c == 0x20 || c == 0x0A || c == 0x0D || c == 0x09) { break; }
                    sb.Append((char)Read());
                }
                return sb.ToString();
            }

            /// <summary>
            /// Consumes one value: a string, an atom, or a container, tracking brace and bracket
            /// depth outside strings. It stops at end of stream.
            /// </summary>
            public void SkipValue()
            {
                SkipWs();
                int c = Peek();
                if (c < 0) { return; }
                if (c == 0x22) { ReadString(); return; }
                if (c == 0x7B || c == 0x5B)
                {
                    int objD = 0;
                    int arrD = 0;
                    bool instr = false;
                    bool esc = false;
                    int t = Read();
                    if (t == 0x7B) { objD = 1; }
                    else { arrD = 1; }
                    while (objD > 0 || arrD > 0)
                    {
                        t = Read();
                        if (t < 0) { return; }
                        if (instr)
                        {
                            if (esc) { esc = false; }
                            else if (t == 0x5C) { esc = true; }
                            else if (t == 0x22) { instr = false; }
                            continue;
                        }
                        if (t == 0x22) { instr = true; continue; }
                        if (t == 0x7B) { objD++; continue; }
                        if (t == 0x7D) { objD--; continue; }
                        if (t == 0x5B) { arrD++; continue; }
                        if (t == 0x5D) { arrD--; continue; }
                    }
                    return;
                }
                ReadAtom();
            }

            /// <summary>
            /// Serves the replayed prefix bytes first, then refills the 64 KiB buffer from the
            /// stream.
            /// </summary>
            private int ReadRaw()
            {
                if (_preI < _preN)
                {
                    return _pre[_preI++];
                }
                if (_i >= _n)
                {
                    _n = _in.Read(_buf, 0, _buf.Length);
                    _i = 0;
                    if (_n <= 0) { return -1; }
                }
                return _buf[_i++];
            }

            /// <summary>
            /// Returns the value of an ASCII hex digit in either case, or -1.
            /// </summary>
            private static int Hex(int c)
            {
                if (c >= 0x30 && c <= 0x39) { return c - 0x30; }
                if (c >= 0x61 && c <= 0x66) { return c - 0x61 + 10; }
                if (c >= 0x41 && c <= 0x46) { return c - 0x41 + 10; }
                return -1;
            }
        }

        /// <summary>
        /// Values parsed from one entry. The Has flags tell a parsed value apart from the default
        /// 0.
        /// </summary>
        private struct Fields
        {
            public string Uid;
            public string At;
            public string Source;
            public string User;
            public int Count;
            public bool HasCount;
            public int Items;
            public bool ItemsOk;
            public string SupCode;
            public string SupName;
            public string ArriveSum;
            public bool HasArriveSum;
            public int Red;
            public int Yellow;
            public int Zero;
            public int Skip;
            public bool Refill;
            public string RefillOf;
            public bool Wh;
        }
    }
}

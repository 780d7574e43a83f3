/*
 * Keeps, per package kind, the newest update package of that kind in its own folder, each package
 * described by a JSON .meta file beside it. Import checks a hand-picked .exe or .apk and copies it
 * to a temp file. ImportVerified moves that file into place, writes its meta and deletes older
 * packages of the kind. Current and ListJson then read the stored packages back only through
 * ReadMeta, so a package file without a matching meta never counts. For .apk files the version
 * code and name are read from the binary AndroidManifest.xml inside the zip by a small chunk
 * parser at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// Update packages kept on this till: the desktop setup (desktop) and the device apps
    /// (phone, s60, v3). Each kind has a folder under Root with its package files, every one with
    /// a "&lt;file&gt;.meta" JSON beside it; incoming\ holds what a slave staged for its own upgrade
    /// (pending.txt, last-fail.txt). Packages come from the release feed or a manual import.
    /// </summary>
    public static class UpdatePkg
    {
        /// <summary>
        /// Fixed order: "desktop" must stay at index 0, because Import's .apk name loop starts at 1
        /// to skip it, and ListJson writes the kinds in this order.
        /// </summary>
        static readonly string[] Kinds = { "desktop", "phone", "s60", "v3" };
        static readonly object LogGate = new object();
        /// <summary>
        /// Once update.log grows past this, Log moves it to update.log.old, which keeps the log to
        /// roughly twice this size on disk.
        /// </summary>
        const long LogMaxBytes = 1024 * 1024;

        /// <summary>One stored package.</summary>
        public sealed class Item
        {
            public string Kind = "";
            public string Name = "";
            public string Version = "";
            /// <summary>
            /// Orders app packages in Newer; Import leaves it at 0 for desktop setups, so their
            /// stored file names end in "-0.exe".
            /// </summary>
            public long VersionCode;
            /// <summary>
            /// ReadMeta rejects the package when the file's length no longer equals this, so a
            /// truncated or replaced file drops out of Current.
            /// </summary>
            public long Size;
            public string Sha256 = "";
            public string Path = "";
            /// <summary>feed or import.</summary>
            public string Source = "";
            public string MinHost = "";
            public string NotesZh = "";
            public string NotesEs = "";
            public string NotesCa = "";
            /// <summary>
            /// Local time of the import as "yyyy-MM-dd HH:mm:ss".
            /// </summary>
            public string At = "";
        }

        public static string Root
        {
            get { return Path.Combine(AppPaths.Data, "updates"); }
        }

        public static string IncomingDir
        {
            get { return Path.Combine(Root, "incoming"); }
        }

        public static string KindDir(string kind)
        {
            // A null kind yields Root itself, so callers check IsKind first, as Current and
            // ImportVerified do.
            return Path.Combine(Root, kind ?? "");
        }

        public static bool IsKind(string kind)
        {
            return Array.IndexOf(Kinds, kind ?? "") >= 0;
        }

        public static string Q(string s)
        {
            return PrinterBridge.JsonQuote(s ?? "");
        }

        /// <summary>The numeric parts of a version ("3.9.558.73" → 3,9,558,73); stops at the first part that is not a number.</summary>
        public static List<int> VersionParts(string v)
        {
            List<int> parts = new List<int>();
            string s = (v ?? "").Trim();
            // A leading "v" is dropped, so "v3.9" and "3.9" give the same parts.
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            if (s.Length == 0) return parts;
            foreach (string p in s.Split('.'))
            {
                int n;
                // Parts longer than 9 digits are refused so int.TryParse cannot overflow;
                // "3.9.rc1.2" gives 3,9 because parsing stops at "rc1".
                if (p.Length == 0 || p.Length > 9 || !int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n)) break;
                parts.Add(n);
            }
            return parts;
        }

        /// <summary>Part by part, a missing part counting as 0: "3.9.558" equals "3.9.558.0".</summary>
        public static int CompareVersion(string a, string b)
        {
            List<int> x = VersionParts(a), y = VersionParts(b);
            int n = Math.Max(x.Count, y.Count);
            for (int i = 0; i < n; i++)
            {
                // Numeric, not textual: "3.10" against "3.9" compares 10 with 9 and returns 1.
                int p = i < x.Count ? x[i] : 0, q = i < y.Count ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        /// <summary>Lower-case hex SHA-256 of a file, "" if it cannot be read.</summary>
        public static string Sha256File(string file)
        {
            try
            {
                // FileShare.Delete lets another process delete or rename the file while it is
                // being hashed, instead of that call failing.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (SHA256 h = SHA256.Create())
                {
                    byte[] d = h.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    for (int i = 0; i < d.Length; i++) sb.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Whether a file is a desktop setup: a Windows program with a version resource of at
        /// least three parts. version is that version, info its product name and description.
        /// </summary>
        public static bool ReadDesktopSetup(string file, out string version, out string info)
        {
            version = ""; info = "";
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // Only the first two bytes are read here; the version resource is then read
                    // through FileVersionInfo from the path.
                    if (fs.ReadByte() != 'M' || fs.ReadByte() != 'Z') return false;
                }
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(file);
                string v = (fv.ProductVersion ?? "").Trim();
                // The product version is preferred; the file version is used only when the product
                // version has fewer than three numeric parts.
                if (VersionParts(v).Count < 3) v = (fv.FileVersion ?? "").Trim();
                // "3.9.560.1 (build)" or "3.9.560.1+sha" keep only the version.
                int cut = v.IndexOfAny(new char[] { ' ', '+', '-' });
                // cut > 0 leaves a string that starts with a separator as it is, and such a string
                // then fails the three-part check below.
                if (cut > 0) v = v.Substring(0, cut);
                if (VersionParts(v).Count < 3) return false;
                version = v;
                info = ((fv.ProductName ?? "").Trim() + " " + (fv.FileDescription ?? "").Trim()).Trim();
                return true;
            }
            catch { return false; }
        }

        /// <summary>The package of a .meta file beside it, or null (no meta, or the file no longer matches its size).</summary>
        public static Item ReadMeta(string file)
        {
            try
            {
                string mf = file + ".meta";
                // Both the package file and its .meta must exist; a file left without meta gives
                // null and is ignored by Current.
                if (!File.Exists(file) || !File.Exists(mf)) return null;
                Dictionary<string, object> o = MiniJson.Parse(File.ReadAllText(mf, Encoding.UTF8)) as Dictionary<string, object>;
                if (o == null) return null;
                Item it = new Item();
                it.Kind = MiniJson.Str(o, "kind");
                it.Name = MiniJson.Str(o, "name");
                it.Version = MiniJson.Str(o, "version");
                it.VersionCode = MiniJson.Long(o, "versionCode");
                it.Size = MiniJson.Long(o, "size");
                it.Sha256 = MiniJson.Str(o, "sha256");
                it.Source = MiniJson.Str(o, "source");
                it.MinHost = MiniJson.Str(o, "minHost");
                it.NotesZh = MiniJson.Str(o, "notesZh");
                it.NotesEs = MiniJson.Str(o, "notesEs");
                it.NotesCa = MiniJson.Str(o, "notesCa");
                it.At = MiniJson.Str(o, "at");
                it.Path = file;
                // Kind must be a known one and Size positive, so a meta with "size":0 or missing
                // size never matches.
                if (!IsKind(it.Kind) || it.Size <= 0 || new FileInfo(file).Length != it.Size) return null;
                return it;
            }
            catch { return null; }
        }

        /// <summary>The newest stored package of a kind (desktop by version, apps by version code), or null.</summary>
        public static Item Current(string kind)
        {
            if (!IsKind(kind)) return null;
            Item best = null;
            try
            {
                string dir = KindDir(kind);
                if (!Directory.Exists(dir)) return null;
                foreach (string f in Directory.GetFiles(dir))
                {
                    string ext = (System.IO.Path.GetExtension(f) ?? "").ToLowerInvariant();
                    // Meta files and leftover partial or temp files are not packages and are
                    // skipped before ReadMeta.
                    if (ext == ".meta" || ext == ".part" || ext == ".tmp") continue;
                    Item it = ReadMeta(f);
                    if (it == null || it.Kind != kind) continue;
                    // Newer is strict, so among equal versions the first file in directory order
                    // stays the best.
                    if (best == null || Newer(it, best)) best = it;
                }
            }
            catch { }
            return best;
        }

        static bool Newer(Item a, Item b)
        {
            // Desktop setups are ordered by version string, apps only by versionCode; the app
            // version name plays no part.
            if (a.Kind == "desktop") return CompareVersion(a.Version, b.Version) > 0;
            return a.VersionCode > b.VersionCode;
        }

        /// <summary>
        /// Takes a checked package file into its kind's folder (the file is moved), writes its
        /// meta and drops older packages of the kind. null with err on failure, the file left.
        /// </summary>
        public static Item ImportVerified(string file, string kind, string version, long versionCode, string name, string minHost,
            string notesZh, string notesEs, string notesCa, string source, out string err)
        {
            err = "";
            if (!IsKind(kind)) { err = "kind"; return null; }
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { err = "no_file"; return null; }
            if (kind == "desktop")
            {
                string sv, si;
                if (!ReadDesktopSetup(file, out sv, out si) || CompareVersion(sv, version) != 0) { err = "not_setup"; return null; }
            }
            else if (versionCode <= 0) { err = "version"; return null; }
            try
            {
                string dir = KindDir(kind);
                Directory.CreateDirectory(dir);
                string ext = kind == "desktop" ? ".exe" : ".apk";
                // Example: kind phone, version "2.1 beta", code 57 gives "phone-2.1_beta-57.apk",
                // so a re-import of the same version and code replaces the same file.
                string dest = System.IO.Path.Combine(dir, kind + "-" + SafePart(version) + "-" + versionCode.ToString(CultureInfo.InvariantCulture) + ext);
                // When the file already sits at its destination the move is skipped, and only the
                // meta is rewritten.
                if (!string.Equals(System.IO.Path.GetFullPath(dest), System.IO.Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(file, dest);
                }
                Item it = new Item();
                it.Kind = kind;
                it.Name = string.IsNullOrEmpty(name) ? System.IO.Path.GetFileName(dest) : name;
                it.Version = version ?? "";
                it.VersionCode = versionCode;
                it.Size = new FileInfo(dest).Length;
                it.Sha256 = Sha256File(dest);
                it.Source = source ?? "";
                it.MinHost = minHost ?? "";
                it.NotesZh = notesZh ?? "";
                it.NotesEs = notesEs ?? "";
                it.NotesCa = notesCa ?? "";
                it.At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                it.Path = dest;
                // The meta is written after the file is in place, so ReadMeta cannot see a meta
                // whose package has not arrived yet.
                File.WriteAllText(dest + ".meta", ItemJson(it), new UTF8Encoding(false));
                foreach (string f in Directory.GetFiles(dir))
                {
                    // Besides its own file, every other non-meta file in the folder is a candidate
                    // for removal, including files with no meta and stray .tmp files.
                    if (string.Equals(f, dest, StringComparison.OrdinalIgnoreCase) || f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    Item old = ReadMeta(f);
                    // Only a strictly newer package survives; an equal or older one, or a file
                    // ReadMeta rejects, is deleted with its meta, each delete tolerating failure.
                    if (old != null && Newer(old, it)) continue;
                    try { File.Delete(f + ".meta"); } catch { }
                    try { File.Delete(f); } catch { }
                }
                Log("import " + kind + " " + it.Version + " code=" + versionCode + " size=" + it.Size + " src=" + it.Source);
                return it;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// A package picked by hand: a desktop setup (.exe) or a device app (.apk) whose file
        /// name starts with its kind ("phone-", "s60-", "v3-"), as the feed names them.
        /// </summary>
        public static Item Import(string src, out string reason)
        {
            reason = "";
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) { reason = "not_found"; return null; }
            string ext = (System.IO.Path.GetExtension(src) ?? "").ToLowerInvariant();
            string name = System.IO.Path.GetFileName(src);
            string kind, version;
            long code = 0;
            if (ext == ".exe")
            {
                string info;
                if (!ReadDesktopSetup(src, out version, out info)) { reason = "not_setup"; return null; }
                kind = "desktop";
            }
            else if (ext == ".apk")
            {
                kind = "";
                // Index 0 is "desktop", which an .apk never is; the kind comes from the file name
                // prefix, e.g. "s60-1.4.apk" gives s60.
                for (int i = 1; i < Kinds.Length; i++)
                    if (name.StartsWith(Kinds[i] + "-", StringComparison.OrdinalIgnoreCase)) kind = Kinds[i];
                if (kind.Length == 0) { reason = "kind"; return null; }
                string pkg;
                if (!ReadApk(src, out pkg, out version, out code)) { reason = "not_apk"; return null; }
            }
            else { reason = "kind"; return null; }
            Item cur = Current(kind);
            // A package not newer than the stored one is refused; with nothing stored any valid
            // package is taken.
            if (cur != null && !(kind == "desktop" ? CompareVersion(version, cur.Version) > 0 : code > cur.VersionCode))
            {
                reason = "not_newer";
                return null;
            }
            string dir = KindDir(kind);
            Directory.CreateDirectory(dir);
            // The source is copied, not moved, so the user's file stays where it was; the tick
            // count keeps temp names apart.
            string tmp = System.IO.Path.Combine(dir, "import-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".tmp");
            try { File.Copy(src, tmp, true); }
            catch (Exception ex) { reason = ex.Message; return null; }
            // Import passes no minHost or notes, and "import" as source.
            Item it = ImportVerified(tmp, kind, version, code, name, "", "", "", "", "import", out reason);
            // ImportVerified leaves the file on failure, so the temp copy is removed here; on
            // success it has already been moved to its package name.
            if (it == null) { try { File.Delete(tmp); } catch { } }
            return it;
        }

        public static string ItemJson(Item it)
        {
            if (it == null) return "null";
            // Flat: a slave reads the desktop fields straight out of this object.
            StringBuilder sb = new StringBuilder("{\"kind\":");
            sb.Append(Q(it.Kind));
            sb.Append(",\"name\":").Append(Q(it.Name));
            sb.Append(",\"version\":").Append(Q(it.Version));
            sb.Append(",\"versionCode\":").Append(it.VersionCode.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"size\":").Append(it.Size.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sha256\":").Append(Q(it.Sha256));
            sb.Append(",\"source\":").Append(Q(it.Source));
            sb.Append(",\"minHost\":").Append(Q(it.MinHost));
            sb.Append(",\"notesZh\":").Append(Q(it.NotesZh));
            sb.Append(",\"notesEs\":").Append(Q(it.NotesEs));
            sb.Append(",\"notesCa\":").Append(Q(it.NotesCa));
            sb.Append(",\"at\":").Append(Q(it.At));
            return sb.Append('}').ToString();
        }

        /// <summary>{"ok":true,"items":{"desktop":{...},...}} with the current package of each kind that has one.</summary>
        public static string ListJson()
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"items\":{");
            // Counts written entries so commas go only between them; with no packages the result
            // is {"ok":true,"items":{}}.
            int n = 0;
            for (int i = 0; i < Kinds.Length; i++)
            {
                Item it = Current(Kinds[i]);
                if (it == null) continue;
                if (n++ > 0) sb.Append(',');
                sb.Append(Q(Kinds[i])).Append(':').Append(ItemJson(it));
            }
            return sb.Append("}}").ToString();
        }

        /// <summary>One line in update.log; the log is rotated at 1 MB.</summary>
        public static void Log(string msg)
        {
            try
            {
                lock (LogGate)
                {
                    Directory.CreateDirectory(Root);
                    string f = System.IO.Path.Combine(Root, "update.log");
                    // The size check runs before the append, so the line that crosses 1 MB still
                    // goes into the current file.
                    if (File.Exists(f) && new FileInfo(f).Length > LogMaxBytes)
                    {
                        string old = f + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(f, old);
                    }
                    File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + (msg ?? "") + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        static string SafePart(string s)
        {
            StringBuilder sb = new StringBuilder();
            string u = s ?? "";
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                // Anything but ASCII letters, digits and dots becomes '_', so a version cannot add
                // path separators or odd characters to the file name.
                sb.Append(c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '.' ? c : '_');
            }
            return sb.ToString();
        }

        // ---- apk: package, versionName and versionCode from the binary AndroidManifest.xml ----

        static bool ReadApk(string file, out string pkg, out string versionName, out long versionCode)
        {
            pkg = ""; versionName = ""; versionCode = 0;
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(file))
                {
                    ZipArchiveEntry e = z.GetEntry("AndroidManifest.xml");
                    // The entry's uncompressed length is checked before anything is read, capping
                    // the memory this takes at 4 MB.
                    if (e == null || e.Length > 4 * 1024 * 1024) return false;
                    byte[] b;
                    using (Stream s = e.Open())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        b = ms.ToArray();
                    }
                    return ReadAxml(b, out pkg, out versionName, out versionCode);
                }
            }
            catch { return false; }
        }

        static bool ReadAxml(byte[] b, out string pkg, out string versionName, out long versionCode)
        {
            pkg = ""; versionName = ""; versionCode = 0;
            // The file header's type must be 3; its header size, read at offset 2, is where the
            // first chunk starts.
            if (b.Length < 8 || U16(b, 0) != 0x0003) return false;
            List<string> strings = null;
            int pos = U16(b, 2);
            while (pos + 8 <= b.Length)
            {
                int type = U16(b, pos), head = U16(b, pos + 2), size = I32(b, pos + 4);
                // Each chunk declares its own size; one below 8 or running past the buffer ends
                // the parse, which also keeps pos moving forward.
                if (size < 8 || pos + size > b.Length) return false;
                // A type 0x0001 chunk is read as the string pool; start tags seen before it are
                // passed over because names cannot be resolved yet.
                if (type == 0x0001) strings = ReadPool(b, pos, head);
                else if (type == 0x0102 && strings != null)
                {
                    // Start tag: after the chunk header, ns, name, attributeStart, attributeSize, attributeCount.
                    int x = pos + head;
                    // The element name is a string-pool index at 4 bytes into the tag body.
                    if (Pool(strings, I32(b, x + 4)) == "manifest")
                    {
                        // Attributes begin start bytes into the tag body and are asz bytes apart,
                        // read as 16-bit fields at offsets 8, 10 and 12.
                        int start = U16(b, x + 8), asz = U16(b, x + 10), count = U16(b, x + 12);
                        for (int i = 0; i < count; i++)
                        {
                            int a = x + start + i * asz;
                            if (a + 20 > b.Length) return false;
                            string an = Pool(strings, I32(b, a + 4));
                            // Per attribute: name index at 4, raw string index at 8 (-1 when
                            // none), data type byte at 15 and data word at 16.
                            int raw = I32(b, a + 8), dtype = b[a + 15], data = I32(b, a + 16);
                            if (an == "package") pkg = Pool(strings, raw);
                            else if (an == "versionName") versionName = raw >= 0 ? Pool(strings, raw) : dtype == 3 ? Pool(strings, data) : "";
                            else if (an == "versionCode")
                            {
                                // Data types 0x10 to 0x1f are read as integers; the uint cast
                                // keeps a data word of -1 as 4294967295 rather than a negative
                                // code.
                                if (dtype >= 0x10 && dtype <= 0x1f) versionCode = (uint)data;
                                else long.TryParse(Pool(strings, raw), NumberStyles.Integer, CultureInfo.InvariantCulture, out versionCode);
                            }
                        }
                        // Only the first manifest tag is read; the result depends on versionCode
                        // alone, so an empty package name still returns true.
                        return versionCode > 0;
                    }
                }
                pos += size;
            }
            return false;
        }

        static List<string> ReadPool(byte[] b, int pos, int head)
        {
            // Pool header fields: string count at 8, flags at 16 and the offset of the string data
            // at 20, all from the chunk start.
            int count = I32(b, pos + 8), flags = I32(b, pos + 16), start = I32(b, pos + 20);
            // Flag 0x100 marks UTF-8 strings; without it strings are read as UTF-16.
            bool utf8 = (flags & 0x100) != 0;
            List<string> list = new List<string>(Math.Max(0, Math.Min(count, 100000)));
            // The count comes from the file, so it is capped at 100000 both for the list capacity
            // and for the loop.
            for (int i = 0; i < count && i < 100000; i++)
            {
                // The offset table sits right after the chunk header, one 32-bit offset per
                // string, relative to the string data start.
                int p = pos + start + I32(b, pos + head + i * 4);
                string s = "";
                try
                {
                    if (utf8)
                    {
                        // In UTF-8 pools a character count of one or two bytes comes first and is
                        // skipped; the byte length read next is what is used.
                        if ((b[p] & 0x80) != 0) p += 2; else p += 1;
                        int len = b[p];
                        // A length byte with the high bit set takes a second byte: 0x81 0x05 gives
                        // (1 << 8) | 5 = 261 bytes.
                        if ((len & 0x80) != 0) { len = ((len & 0x7f) << 8) | b[p + 1]; p += 2; } else p += 1;
                        s = Encoding.UTF8.GetString(b, p, len);
                    }
                    else
                    {
                        int len = U16(b, p);
                        // UTF-16 lengths count 16-bit units; with the top bit set a second word
                        // extends them, and the byte count is twice the length.
                        if ((len & 0x8000) != 0) { len = ((len & 0x7fff) << 16) | U16(b, p + 2); p += 4; } else p += 2;
                        s = Encoding.Unicode.GetString(b, p, len * 2);
                    }
                }
                catch { s = ""; }
                list.Add(s);
            }
            return list;
        }

        static string Pool(List<string> s, int i)
        {
            // An out-of-range index, such as a raw value of -1, gives "" rather than throwing.
            return i >= 0 && i < s.Count ? s[i] : "";
        }

        static int U16(byte[] b, int p)
        {
            // Little-endian; reading past the end gives 0 instead of throwing, so header checks on
            // short buffers simply fail.
            return p + 1 < b.Length ? b[p] | (b[p + 1] << 8) : 0;
        }

        static int I32(byte[] b, int p)
        {
            // Little-endian; the top byte shifted by 24 can make the result negative, which the
            // callers' range checks treat as invalid.
            return p + 3 < b.Length ? b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24) : 0;
        }
    }
}

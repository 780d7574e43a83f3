/*
 * Checks a zipped import package and then reads its contents, and keeps a resumable record of an
 * import run on disk. BhPkg.Open runs Check, which verifies the manifest, every file's SHA-256, a
 * combined content hash and an authorization block. The authorization is either two ECDSA
 * signatures ("net") or an HMAC reply ("phone"). Failures are recorded in Error/ErrorMsg rather
 * than thrown out of Open. Once a package is open, Lines, Categories and Images reopen the zip on
 * each call to read entries. BhState loads and saves import progress, id maps, counters and skip
 * records as state.json; SmQty formats quantities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Globalization;
namespace SyraLor
{
    internal sealed class BhPkg
    {
        /// <summary>
        /// 32-symbol alphabet used both to validate the 8-character export code and as the digit
        /// set for B32.
        /// </summary>
        const string Alpha = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        public string Path = "";
        public string Error = "";
        public string ErrorMsg = "";
        public Dictionary<string, object> Manifest;
        public string ManifestRaw = "";
        public string Via = "";
        public string Code8 = "";
        public string ContentSha = "";
        public string PkgId = "";
        public string Industry = "";

        /// <summary>
        /// Never throws: any failure leaves Error non-empty, so callers must test Error before
        /// using the other fields. The caller's phoneKey array is zeroed in finally whether or not
        /// the check succeeds.
        /// </summary>
        public static BhPkg Open(string file, byte[] pub, byte[] phoneKey)
        {
            var p = new BhPkg { Path = file };
            try { p.Check(pub, phoneKey); }
            catch (Exception e) { if (p.Error.Length == 0) { p.Error = "bad"; p.ErrorMsg = e.Message; } }
            finally { if (phoneKey != null) Array.Clear(phoneKey, 0, phoneKey.Length); }
            return p;
        }

        /// <summary>
        /// Always throws after recording the code and message, so each "return" after a Fail call
        /// never runs; the one after OpenRead lets the compiler treat z as assigned.
        /// </summary>
        void Fail(string e, string m) { Error = e; ErrorMsg = m ?? ""; throw new InvalidDataException(e); }

        void Check(byte[] pub, byte[] phoneKey)
        {
            ZipArchive z;
            try { z = ZipFile.OpenRead(Path); }
            catch { Fail("notzip", "不是导入包"); return; }
            using (z)
            {
                ZipArchiveEntry me = z.GetEntry("manifest.json");
                if (me == null) { Fail("nomanifest", "包里没有 manifest.json"); return; }
                using (var r = new StreamReader(me.Open(), Encoding.UTF8)) ManifestRaw = r.ReadToEnd().Trim();
                Manifest = MiniJson.Parse(ManifestRaw) as Dictionary<string, object>;
                if (Manifest == null || MiniJson.Str(Manifest, "kind") != "torrelor-import" || MiniJson.Str(Manifest, "source") != "bohao")
                { Fail("kind", "不是博浩导入包"); return; }
                // Num yields 0 when "fmt" is missing or not a number, so a manifest without it is
                // accepted as format 0.
                double fmt = Num(Manifest, "fmt");
                if (fmt > 1) { Fail("fmt_new", "包的格式比这台收银新，请先升级收银"); return; }

                var files = MiniJson.Get(Manifest, "files") as Dictionary<string, object>;
                if (files == null || files.Count == 0) { Fail("files", "包里没有文件清单"); return; }
                int seen = 0;
                // Every non-directory entry except the manifest must be listed in "files" and
                // match its lowercase hex SHA-256 exactly; seen counts the matches so
                // listed-but-absent files are caught afterwards.
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    if (e.FullName == "manifest.json" || e.FullName.EndsWith("/")) continue;
                    object exp; if (!files.TryGetValue(e.FullName, out exp)) { Fail("files", "多了文件 " + e.FullName); return; }
                    string got;
                    using (SHA256 h = SHA256.Create()) { using (Stream s = e.Open()) got = Hex(h.ComputeHash(s)); }
                    if (!string.Equals(got, exp as string, StringComparison.Ordinal)) { Fail("files", e.FullName + " 被改过或没拷完整"); return; }
                    seen++;
                }
                if (seen != files.Count) { Fail("files", "少了 " + (files.Count - seen) + " 个文件"); return; }
                if (z.GetEntry("products.jsonl") == null) { Fail("files", "少了商品表"); return; }

                // Rebuilds the content hash from the manifest's own file list: names sorted
                // ordinally, one "name:hash\n" line each. For example,
                // {"b.json":"aa","a.json":"bb"} hashes "a.json:bb\nb.json:aa\n".
                var keys = new List<string>(files.Keys);
                keys.Sort(StringComparer.Ordinal);
                var sb = new StringBuilder();
                foreach (string k in keys) sb.Append(k).Append(':').Append(files[k] as string).Append('\n');
                ContentSha = Hex(Sha(sb.ToString()));
                if (MiniJson.Str(Manifest, "contentSha") != ContentSha) { Fail("files", "文件清单对不上"); return; }

                // Industry from meta.json wins; the manifest's options.industry is used only when
                // meta.json is absent, unparseable or has no industry.
                var metaEntry = files.ContainsKey("meta.json") ? z.GetEntry("meta.json") : null;
                if (metaEntry != null)
                {
                    string mt; using (var r = new StreamReader(metaEntry.Open(), Encoding.UTF8)) mt = r.ReadToEnd().Trim();
                    var m = MiniJson.Parse(mt) as Dictionary<string, object>;
                    if (m != null) Industry = MiniJson.Str(m, "industry");
                }
                if (Industry.Length == 0)
                {
                    var opt = MiniJson.Get(Manifest, "options") as Dictionary<string, object>;
                    if (opt != null) Industry = MiniJson.Str(opt, "industry");
                }
                // Any value other than these two is cleared rather than rejected.
                if (Industry != "retail" && Industry != "wholesale") Industry = "";
            }

            // Authorization is checked after the zip is closed, using only the manifest and the
            // ContentSha computed above. Its "sha" must equal that hash, which ties the signature
            // to these exact file contents.
            var auth = MiniJson.Get(Manifest, "auth") as Dictionary<string, object>;
            if (auth == null) { Fail("sig", "没有华速签名"); return; }
            Via = MiniJson.Str(auth, "via");
            Code8 = MiniJson.Str(auth, "code");
            if (Code8.Length != 8) { Fail("sig", "导出码不对"); return; }
            foreach (char c in Code8) if (Alpha.IndexOf(c) < 0) { Fail("sig", "导出码不对"); return; }
            if (MiniJson.Str(auth, "sha") != ContentSha) { Fail("sig", "签名对应的不是这份内容"); return; }

            if (Via == "net")
            {
                var t = MiniJson.Get(auth, "ticket") as Dictionary<string, object>;
                var done = MiniJson.Get(auth, "done") as Dictionary<string, object>;
                if (t == null || done == null) { Fail("sig", "没有华速签名"); return; }
                // Two signed messages are built from pipe-joined fields: the ticket covers code,
                // pc, nonce and ticket time, and the completion covers code, claimId, content hash
                // and completion time. Both must verify with the same public key.
                string tm = "bohao|" + Code8 + "|" + MiniJson.Str(auth, "pc") + "|" + MiniJson.Str(auth, "nonce") + "|" + Long(t, "t");
                string dm = "bohao-done|" + Code8 + "|" + MiniJson.Str(auth, "claimId") + "|" + ContentSha + "|" + Long(done, "t");
                if (!Verify(pub, tm, MiniJson.Str(t, "sig")) || !Verify(pub, dm, MiniJson.Str(done, "sig")))
                { Fail("sig", "华速签名对不上"); return; }
            }
            else if (Via == "phone")
            {
                string chal = MiniJson.Str(auth, "chal"), reply = MiniJson.Str(auth, "reply");
                // The key check comes after the length checks so that a missing key fails with the
                // same code as a bad reply.
                if (chal.Length != 10 || reply.Length != 16 || phoneKey == null) { Fail("sig", "电话码不对"); return; }
                byte[] mac;
                // The expected reply is the first 16 B32 characters (80 bits) of HMAC-SHA256 over
                // "bohao-phone|code|chal". A 32-byte MAC encodes to 52 characters.
                using (var h = new HMACSHA256(phoneKey)) mac = h.ComputeHash(Encoding.UTF8.GetBytes("bohao-phone|" + Code8 + "|" + chal));
                if (B32(mac).Substring(0, 16) != reply) { Fail("sig", "电话码不对"); return; }
            }
            else { Fail("sig", "没有华速签名"); return; }

            // Example: code "AB12CD34" and a content hash starting "0f3a9c21b7" give
            // "ab12cd34-0f3a9c21b7".
            PkgId = Code8.ToLowerInvariant() + "-" + ContentSha.Substring(0, 10);
        }

        /// <summary>
        /// Only a double counts as a number here; anything else reads as 0.
        /// </summary>
        static double Num(Dictionary<string, object> o, string k) { object v = MiniJson.Get(o, k); return v is double ? (double)v : 0; }
        /// <summary>
        /// Truncates toward zero and formats with invariant culture so the signed message text does
        /// not depend on locale.
        /// </summary>
        static string Long(Dictionary<string, object> o, string k) { return ((long)Num(o, k)).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Lowercase hex, the same form the manifest's per-file hashes are compared against.
        /// </summary>
        internal static string Hex(byte[] b) { StringBuilder sb = new StringBuilder(b.Length * 2); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
        static byte[] Sha(string s) { using (SHA256 h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Packs bits most-significant first, emitting one symbol per 5 bits and zero-padding the
        /// final partial group on the right. buf is never masked, so older bits shift out of the
        /// int; only its lowest n bits (at most 12) are ever read.
        /// </summary>
        static string B32(byte[] b)
        {
            var sb = new StringBuilder(); int buf = 0, n = 0;
            foreach (byte x in b) { buf = (buf << 8) | x; n += 8; while (n >= 5) { sb.Append(Alpha[(buf >> (n - 5)) & 31]); n -= 5; } }
            if (n > 0) sb.Append(Alpha[(buf << (5 - n)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Accepts a base64url signature, restores standard characters and '=' padding, and
        /// requires exactly 64 raw bytes. The public key is imported as a CNG ECC public blob and
        /// checked against the SHA-256 of the UTF-8 message. A null signature, malformed base64 or
        /// a bad key blob returns false instead of throwing.
        /// </summary>
        static bool Verify(byte[] pub, string msg, string sigB64Url)
        {
            try
            {
                string s = (sigB64Url ?? "").Replace('-', '+').Replace('_', '/');
                while (s.Length % 4 != 0) s += "=";
                byte[] sig = Convert.FromBase64String(s);
                if (sig.Length != 64) return false;
                using (CngKey key = CngKey.Import(pub, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(key))
                using (SHA256 h = SHA256.Create())
                {
                    ec.HashAlgorithm = CngAlgorithm.Sha256;
                    return ec.VerifyHash(h.ComputeHash(Encoding.UTF8.GetBytes(msg)), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads a JSON-lines entry into a list of objects. A missing entry gives an empty list,
        /// and blank, unparseable or non-object lines are skipped silently. The zip is reopened
        /// from Path on every call without re-running the hash checks.
        /// </summary>
        public List<Dictionary<string, object>> Lines(string name)
        {
            var res = new List<Dictionary<string, object>>();
            using (ZipArchive z = ZipFile.OpenRead(Path))
            {
                ZipArchiveEntry e = z.GetEntry(name);
                if (e == null) return res;
                using (var r = new StreamReader(e.Open(), Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        try { var o = MiniJson.Parse(line) as Dictionary<string, object>; if (o != null) res.Add(o); }
                        catch { }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Expects categories.json to hold a JSON array; a missing file or a non-array yields an
        /// empty list, and non-object elements are dropped.
        /// </summary>
        public List<Dictionary<string, object>> Categories()
        {
            var res = new List<Dictionary<string, object>>();
            using (ZipArchive z = ZipFile.OpenRead(Path))
            {
                ZipArchiveEntry e = z.GetEntry("categories.json");
                if (e == null) return res;
                using (var r = new StreamReader(e.Open(), Encoding.UTF8))
                {
                    var list = MiniJson.Parse(r.ReadToEnd().Trim()) as List<object>;
                    if (list != null) foreach (object it in list) { var o = it as Dictionary<string, object>; if (o != null) res.Add(o); }
                }
            }
            return res;
        }

        /// <summary>
        /// Each requested entry is read fully into memory and keyed by its exact name. Names not in
        /// the zip are simply absent from the result, and repeated names keep one entry.
        /// </summary>
        public Dictionary<string, byte[]> Images(ICollection<string> names)
        {
            var res = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (ZipArchive z = ZipFile.OpenRead(Path))
            {
                foreach (string n in names)
                {
                    ZipArchiveEntry e = z.GetEntry(n);
                    if (e == null) continue;
                    using (Stream s = e.Open()) using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); res[n] = ms.ToArray(); }
                }
            }
            return res;
        }
    }

    /// <summary>
    /// Option flags for an import; Img and Blocked default to true, the rest to false or empty.
    /// </summary>
    internal sealed class BhOpts
    {
        public bool CatEs, Update;
        public bool Img = true;
        public bool Blocked = true;
        public bool PriceOnly;
        public string Owner = "";
        public string Pass = "";
    }

    /// <summary>
    /// Progress of one import run, persisted as state.json in dir. Steps records finished step
    /// names, the four string maps are stored under "sup", "cat", "prod" and "cust", N holds named
    /// counters and Skips holds up to 20000 skip records.
    /// </summary>
    internal sealed class BhState
    {
        public bool Exists;
        public bool Finished;
        public string StartedAt = "", FinishedAt = "", Owner = "";
        public HashSet<string> Steps = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, string> Sup = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Cat = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Prod = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Cust = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, int> N = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<string[]> Skips = new List<string[]>();
        string dir;

        /// <summary>
        /// A missing or unparseable file gives a fresh state with Exists false but dir set, so a
        /// later Save creates it. Finished is true only for a JSON true, counters are truncated to
        /// int, and skip records with fewer than three elements are dropped.
        /// </summary>
        public static BhState Load(string dir)
        {
            var s = new BhState { dir = dir };
            string f = Path.Combine(dir, "state.json");
            if (!File.Exists(f)) return s;
            Dictionary<string, object> o = null;
            try { o = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8).Trim()) as Dictionary<string, object>; } catch { }
            if (o == null) return s;
            s.Exists = true;
            s.Finished = MiniJson.Get(o, "finished") is bool && (bool)MiniJson.Get(o, "finished");
            s.StartedAt = MiniJson.Str(o, "startedAt"); s.FinishedAt = MiniJson.Str(o, "finishedAt"); s.Owner = MiniJson.Str(o, "owner");
            var steps = MiniJson.Get(o, "steps") as List<object>;
            if (steps != null) foreach (object x in steps) if (x is string) s.Steps.Add((string)x);
            Map(o, "sup", s.Sup); Map(o, "cat", s.Cat); Map(o, "prod", s.Prod); Map(o, "cust", s.Cust);
            var n = MiniJson.Get(o, "n") as Dictionary<string, object>;
            if (n != null) foreach (var kv in n) if (kv.Value is double) s.N[kv.Key] = (int)(double)kv.Value;
            var skips = MiniJson.Get(o, "skips") as List<object>;
            if (skips != null)
                foreach (object x in skips)
                {
                    var a = x as List<object>;
                    if (a != null && a.Count >= 3) s.Skips.Add(new[] { (a[0] as string) ?? "", (a[1] as string) ?? "", (a[2] as string) ?? "" });
                }
            return s;
        }

        /// <summary>
        /// Merges a JSON object into the target map; non-string values become empty strings.
        /// </summary>
        static void Map(Dictionary<string, object> o, string k, Dictionary<string, string> into)
        {
            var map = MiniJson.Get(o, k) as Dictionary<string, object>;
            if (map != null) foreach (var kv in map) into[kv.Key] = (kv.Value as string) ?? "";
        }

        /// <summary>
        /// A missing counter starts at 0, and d may be negative.
        /// </summary>
        public void Add(string key, int d = 1) { int v; N.TryGetValue(key, out v); N[key] = v + d; }
        public int Get(string key) { int v; return N.TryGetValue(key, out v) ? v : 0; }

        /// <summary>
        /// The counter key combines kind and reason, e.g. Skip("prod","dup",…) increments
        /// "skip.prod.dup". The counter always increments even after the detail list reaches its
        /// 20000 cap.
        /// </summary>
        public void Skip(string kind, string why, string detail)
        {
            Add("skip." + kind + "." + why, 1);
            if (Skips.Count < 20000) Skips.Add(new[] { kind, why, detail ?? "" });
        }

        /// <summary>
        /// Serializes the whole state by hand in the same shape Load reads. Skip records are
        /// separated by newlines, and Exists becomes true once the write call returns.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder("{");
            sb.Append("\"finished\":").Append(Finished ? "true" : "false");
            sb.Append(",\"startedAt\":").Append(Q(StartedAt)).Append(",\"finishedAt\":").Append(Q(FinishedAt)).Append(",\"owner\":").Append(Q(Owner));
            sb.Append(",\"steps\":[");
            int c = 0;
            foreach (string x in Steps) { if (c++ > 0) sb.Append(','); sb.Append(Q(x)); }
            sb.Append(']');
            W(sb, "sup", Sup); W(sb, "cat", Cat); W(sb, "prod", Prod); W(sb, "cust", Cust);
            sb.Append(",\"n\":{"); c = 0;
            foreach (var kv in N) { if (c++ > 0) sb.Append(','); sb.Append(Q(kv.Key)).Append(':').Append(kv.Value); }
            sb.Append("},\"skips\":[");
            for (int i = 0; i < Skips.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                sb.Append('[').Append(Q(Skips[i][0])).Append(',').Append(Q(Skips[i][1])).Append(',').Append(Q(Skips[i][2])).Append(']');
            }
            sb.Append("]}");
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, "state.json");
            HttpHost.BhWriteRetry(f, sb.ToString());
            Exists = true;
        }

        /// <summary>
        /// The key k is written unquoted-escaped because callers pass fixed names; map keys and
        /// values go through Q.
        /// </summary>
        static void W(StringBuilder b, string k, Dictionary<string, string> m)
        {
            b.Append(",\"").Append(k).Append("\":{"); int c = 0;
            foreach (var kv in m) { if (c++ > 0) b.Append(','); b.Append(Q(kv.Key)).Append(':').Append(Q(kv.Value)); }
            b.Append('}');
        }

        static string Q(string s) { return ShopTicketSync.JsonQuote(s ?? ""); }

        /// <summary>
        /// Reports a fixed set of counters, with dots turned into underscores ("prod.new" becomes
        /// "prod_new") and missing counters as 0.
        /// </summary>
        public string SummaryJson()
        {
            var sb = new StringBuilder("{");
            sb.Append("\"finished\":").Append(Finished ? "true" : "false").Append(",\"startedAt\":").Append(Q(StartedAt)).Append(",\"finishedAt\":").Append(Q(FinishedAt)).Append(",\"owner\":").Append(Q(Owner));
            string[] ks = { "sup.new", "cust.new", "cat.new", "prod.new", "prod.existing", "prod.updated", "img", "po.items" };
            foreach (var k in ks) sb.Append(",\"").Append(k.Replace(".", "_")).Append("\":").Append(Get(k));
            sb.Append('}');
            return sb.ToString();
        }
    }

    internal static class SmQty
    {
        /// <summary>
        /// Volatile so a flag set on one thread is seen by readers on another; On is true if either
        /// flag is set.
        /// </summary>
        internal static volatile bool LicOn, HintOn;
        internal static bool On { get { return LicOn || HintOn; } }
        /// <summary>
        /// Rounds to three decimals away from zero, then prints whole values with no decimal point
        /// and others with up to three decimals, always in invariant culture. For example,
        /// 3.0000001 gives "3" and 1.23456 gives "1.235".
        /// </summary>
        internal static string Num(double n)
        {
            double r = Math.Round(n, 3, MidpointRounding.AwayFromZero);
            if (Math.Abs(r - Math.Truncate(r)) < 1e-7) return ((long)r).ToString(CultureInfo.InvariantCulture);
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Fetches the signed update manifest from a server base URL and checks its ECDSA signature before
 * parsing it. It then picks the best package for a device, decides between server and host copies,
 * and downloads the package with resume and throttling. Fetch is the entry point: GetSmall loads
 * manifest.json and manifest.sig, Verify checks the signature, and Parse turns the JSON into
 * Manifest/Pkg objects and drops invalid packages. Pick, Newer and the related methods compare
 * packages against each other or against installed versions. Download then writes a chosen
 * package's URL to a part file, which the caller can check with CheckDesktopFile. Network calls
 * try the given https URL and then the same path over http.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>服务器更新清单：取用、验签、解析、按设备选包、选源与断点续传下载。</summary>
    public static class ReleaseFeed
    {
        /// <summary>验签公钥（CNG ECC 公钥 blob，Base64）。</summary>
        private const string PublicBlobB64 =
            "RUNTMSAAAADc7ZrNNpWpwx+ek1D6EMYxneLwWUfrX4mFCAGqMrcSP1W4OqnXbgoCOwWR/cV8AhuVTkOsf/FDpAgjUcgD1e8d";
        /// <summary>写死的兜底入口（feed-url.txt 缺失/损坏/非 http(s) 时用）。</summary>
        public const string DefaultBase = "https://releases.example/rel/";
        /// <summary>下载的节流上限（字节/秒）；门店忙时转 BUSY 档。</summary>
        public const int RateIdleBytes = 1024 * 1024;
        /// <summary>
        /// RateIdleBytes also serves as the size cap for manifest.json in Fetch.
        /// </summary>
        public const int RateBusyBytes = 96 * 1024;

        /// <summary>入口 = UpdatePkg.Root 下的 feed-url.txt；读不到/无效就用写死的兜底。</summary>
        public static string BaseUrl()
        {
            // Any I/O or parse failure here is swallowed, so the method always returns some base
            // URL. The result ends in "/" because callers append file names directly.
            try
            {
                string f = Path.Combine(UpdatePkg.Root, "feed-url.txt");
                if (File.Exists(f))
                {
                    string v = File.ReadAllText(f, Encoding.UTF8).Trim();
                    Uri u;
                    if (v.Length > 0 && Uri.TryCreate(v, UriKind.Absolute, out u) &&
                        (u.Scheme == "http" || u.Scheme == "https"))
                        return v.EndsWith("/") ? v : v + "/";
                }
            }
            catch { }
            return DefaultBase;
        }

        /// <summary>用内置公钥校验 64 字节的 ECDSA（SHA-256）签名，签名以 Base64 给出；任何异常都算不通过。</summary>
        public static bool Verify(byte[] data, string sigB64)
        {
            try
            {
                // Whitespace around the Base64 signature is trimmed. Invalid Base64 throws and
                // falls into the catch, so it counts as a failed check.
                byte[] sig = Convert.FromBase64String((sigB64 ?? "").Trim());
                if (sig.Length != 64 || data == null || data.Length == 0) return false;
                byte[] blob = Convert.FromBase64String(PublicBlobB64);
                using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng e = new ECDsaCng(k))
                using (SHA256 h = SHA256.Create())
                {
                    // The SHA-256 hash is computed separately and checked with VerifyHash. The
                    // 64-byte signature must be in the fixed-length form that ECDsaCng expects.
                    e.HashAlgorithm = CngAlgorithm.Sha256;
                    return e.VerifyHash(h.ComputeHash(data), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>设备标识 → 清单里的目标串："d:" + 去空白大写后 UTF-8 的 SHA-256 小写 hex。</summary>
        public static string TargetOf(string deviceId)
        {
            // Only spaces and tabs are removed from inside the ID, and the result is upper-cased.
            // For example, " ab 12 " becomes "AB12", and the result is "d:" followed by 64
            // lowercase hex characters of its SHA-256. A blank ID gives "", which Pick treats as
            // matching only "*".
            string code = (deviceId ?? "").Replace(" ", "").Replace("\t", "").Trim().ToUpperInvariant();
            if (code.Length == 0) return "";
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(code));
                StringBuilder sb = new StringBuilder("d:");
                for (int i = 0; i < d.Length; i++) sb.Append(d[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>格式 1 才用；字段缺失按“无”处理，不合格的包跳过。</summary>
        public static Manifest Parse(byte[] data)
        {
            // Invalid UTF-8 bytes do not throw here; they decode to replacement characters and are
            // then parsed as they are.
            string txt = Encoding.UTF8.GetString(data);      // 格式错误由 MiniJson 抛 FormatException，调用方 try 住
            object root = MiniJson.Parse(txt);
            Dictionary<string, object> o = root as Dictionary<string, object>;
            if (o == null) return null;
            // A missing or non-numeric "format" reads as 0, so such a manifest is rejected like
            // any other version.
            if (MiniJson.Long(o, "format") != 1) return null;
            Manifest m = new Manifest();
            m.Seq = MiniJson.Long(o, "seq");
            m.Issued = MiniJson.Str(o, "issued");
            List<object> pkgs = MiniJson.Get(o, "packages") as List<object>;
            if (pkgs == null) return m; // 无 packages：空清单
            foreach (object rp in pkgs)
            {
                Dictionary<string, object> p = rp as Dictionary<string, object>;
                if (p == null) continue;
                Pkg x = new Pkg();
                x.Kind = MiniJson.Str(p, "kind");
                x.Version = MiniJson.Str(p, "version");
                x.VersionCode = MiniJson.Long(p, "versionCode");
                x.Package = MiniJson.Str(p, "package");
                x.Name = MiniJson.Str(p, "name");
                x.Size = MiniJson.Long(p, "size");
                x.Sha256 = MiniJson.Str(p, "sha256");
                x.Url = MiniJson.Str(p, "url");
                x.MinHost = MiniJson.Str(p, "minHost");
                Dictionary<string, object> n = MiniJson.Get(p, "notes") as Dictionary<string, object>;
                if (n != null)
                {
                    x.NotesZh = MiniJson.Str(n, "zh");
                    x.NotesEs = MiniJson.Str(n, "es");
                    x.NotesCa = MiniJson.Str(n, "ca");
                }
                List<object> ts = MiniJson.Get(p, "targets") as List<object>;
                if (ts != null) foreach (object t in ts) if (t is string) x.Targets.Add((string)t);
                // A package is kept only if it has a known kind, a positive size, a 64-character
                // sha256 and a non-empty url. Its targets are not checked, so a package with no
                // targets is kept but Pick never selects it.
                if (!UpdatePkg.IsKind(x.Kind) || x.Size <= 0 || x.Sha256.Length != 64 || x.Url.Length == 0) continue;
                // Desktop packages need a version that VersionParts splits into at least three
                // parts. Other kinds need a positive versionCode instead.
                if (x.Kind == "desktop"
                        ? UpdatePkg.VersionParts(x.Version).Count < 3
                        : x.VersionCode <= 0) continue;
                m.Packages.Add(x);
            }
            return m;
        }

        /// <summary>给定设备的最佳候选：目标为 * 或本机目标串命中的最高者（desktop 比版本号；android/kiosk 比 versionCode）。</summary>
        public static Pkg Pick(Manifest m, string kind, string deviceId)
        {
            if (m == null) return null;
            string hex = TargetOf(deviceId);
            Pkg best = null;
            foreach (Pkg p in m.Packages)
            {
                if (p.Kind != kind) continue;
                bool hit = false;
                foreach (string t in p.Targets)
                    if (t == "*" || (hex.Length > 0 && string.Equals(t, hex, StringComparison.OrdinalIgnoreCase))) { hit = true; break; }
                if (!hit) continue;
                // Only a strictly newer package replaces best. Among packages with equal versions,
                // the one listed first in the manifest wins.
                if (best == null || Newer(p, best)) best = p;
            }
            return best;
        }

        /// <summary>desktop 比版本号，android/kiosk 比 versionCode；严格更大才算新。</summary>
        public static bool Newer(Pkg c, Pkg cur)
        {
            // The comparison is chosen by c.Kind alone, so both packages are expected to be of the
            // same kind, as Pick guarantees.
            if (c.Kind == "desktop") return UpdatePkg.CompareVersion(c.Version, cur.Version) > 0;
            return c.VersionCode > cur.VersionCode;
        }

        /// <summary>是否比已有的那一项新；没有已有项就算新。</summary>
        public static bool NewerThanItem(Pkg p, UpdatePkg.Item cur)
        {
            // A null item means nothing is installed yet, so any candidate counts as newer.
            if (cur == null) return true;
            if (p.Kind == "desktop") return UpdatePkg.CompareVersion(p.Version, cur.Version) > 0;
            return p.VersionCode > cur.VersionCode;
        }

        /// <summary>挑 desktop 侧更新的候选：严格 > currentVersion 才算。</summary>
        public static Pkg PickNewerDesktop(Manifest m, string hostDeviceId, string currentVersion)
        {
            Pkg p = Pick(m, "desktop", hostDeviceId);
            if (p == null) return null;
            // An equal version returns null, so reinstalling the same version is never offered.
            if (UpdatePkg.CompareVersion(p.Version, currentVersion) <= 0) return null;
            return p;
        }

        /// <summary>选源：server（比当前新，且主机副本不更新）优先，否则 host（比当前新）；都不新返回空串。</summary>
        public static string ChooseSource(string hostVer, string feedVer, string currentVersion)
        {
            // An empty version string on either side means that source is unavailable.
            bool hostNewer = !string.IsNullOrEmpty(hostVer) && UpdatePkg.CompareVersion(hostVer, currentVersion) > 0;
            bool feedNewer = !string.IsNullOrEmpty(feedVer) && UpdatePkg.CompareVersion(feedVer, currentVersion) > 0;
            // On a tie the host copy wins. With current 1.2.0, host 1.3.0 and feed 1.3.0 the
            // result is "host". With feed 1.4.0 it is "server".
            if (feedNewer && (!hostNewer || UpdatePkg.CompareVersion(feedVer, hostVer) > 0))
                return "server";
            return hostNewer ? "host" : "";
        }

        /// <summary>一个本地文件是否是可用的桌面安装包：SHA256 与清单一致 + 内含 setup + 版本吻合。失败原因写进 err。</summary>
        public static bool CheckDesktopFile(string file, string sha, string ver, out string err)
        {
            err = "";
            // The hash is compared case-insensitively, so upper- or lowercase hex in the manifest
            // both match.
            string h = UpdatePkg.Sha256File(file);
            if (!string.Equals(h, sha, StringComparison.OrdinalIgnoreCase)) { err = "sha256"; return false; }
            string setupVer, setupSha;
            // Both a failed setup read and a version mismatch report "not_setup", so the caller
            // cannot tell them apart.
            if (!UpdatePkg.ReadDesktopSetup(file, out setupVer, out setupSha) || UpdatePkg.CompareVersion(setupVer, ver) != 0) { err = "not_setup"; return false; }
            return true;
        }

        public static string FileUrl(string baseUrl, string rel)
        {
            // Only plain relative paths are joined onto the base. Absolute URLs, a leading "/",
            // any "..", and backslashes all return "". Callers must treat an empty result as a
            // refusal, not as a URL.
            if (string.IsNullOrEmpty(rel) || rel.IndexOf("://", StringComparison.Ordinal) >= 0 || rel.StartsWith("/") || rel.IndexOf("..", StringComparison.Ordinal) >= 0 || rel.IndexOf('\\') >= 0)
                return "";
            return baseUrl + rel;
        }

        // ---- 网络 ----
        private static void Tls() { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }

        /// <summary>https 地址连不上时退到同路径 http——正文到手后由签名与 sha256 判真伪。</summary>
        private static List<string> Candidates(string url)
        {
            // Over https the list has two entries, https first and then http. Otherwise it has
            // only the URL given. A manifest fetched over http is still covered by Verify.
            List<string> l = new List<string>();
            l.Add(url);
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                l.Add("http://" + url.Substring(8));
            return l;
        }

        /// <summary>小文件全量读取（manifest.json / manifest.sig）；err 写原因。</summary>
        public static byte[] GetSmall(string url, int timeoutMs, int maxBytes, out string err)
        {
            err = "";
            Tls();
            // Each candidate is tried in order, and the first full body wins. err holds the
            // message of the last failure, if every candidate fails.
            foreach (string u in Candidates(url))
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                    req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                    req.UserAgent = "SYRALOR/" + AppVersion.Text;
                    req.AllowAutoRedirect = true;
                    req.Headers["Cache-Control"] = "no-cache";
                    using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = rsp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[16384];
                        int n, total = 0;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n); total += n;
                            // An oversized body throws inside the try, so it is recorded in err
                            // and the http candidate is still tried.
                            if (total > maxBytes) throw new IOException("too big");
                        }
                        return ms.ToArray();
                    }
                }
                catch (Exception ex) { err = ex.Message; }
            }
            return null;
        }

        // ---- manifest 的取用：下载 → 验签 → 解析 ----
        public static Manifest Fetch(string baseUrl, out string err)
        {
            // Each file gets its own 15-second timeout. manifest.json may be up to 1 MiB and
            // manifest.sig up to 4096 bytes.
            byte[] data = GetSmall(baseUrl + "manifest.json", 15000, RateIdleBytes, out err);
            if (data == null) { err = "net: " + err; return null; }
            byte[] sig = GetSmall(baseUrl + "manifest.sig", 15000, 4096, out err);
            if (sig == null) { err = "net: " + err; return null; }
            // The signature is checked over the raw downloaded bytes, before any parsing, so an
            // unverified manifest is never parsed.
            if (!Verify(data, Encoding.ASCII.GetString(sig))) { err = "bad_signature"; return null; }
            Manifest m;
            try { m = Parse(data); }
            catch (Exception ex) { err = "bad_manifest: " + ex.Message; return null; }
            if (m == null) { err = "bad_manifest"; return null; }
            return m;
        }

        /// <summary>断点续传到 part 文件，按门店忙闲节流；最多 8 轮，每轮失败后等待递增，stop 随时中止。</summary>
        public static bool Download(string url, string part, long size,
            Func<bool> busy, Action<long, long> progress, Func<bool> stop, out string err)
        {
            err = "";
            Tls();
            List<string> cands = Candidates(url);
            // Each of the eight attempts first measures the existing part file and resumes from
            // its length. This way a download interrupted in an earlier call also continues.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (stop != null && stop())
                {
                    err = "stopped";
                    return false;
                }
                long have = 0;
                try { if (File.Exists(part)) have = new FileInfo(part).Length; } catch { }
                // A part file longer than the expected size cannot be a valid prefix, so it is
                // discarded and the download starts over.
                if (have > size) { try { File.Delete(part); } catch { } have = 0; }
                if (have == size) return true;

                // Attempts alternate between candidates. For an https URL, attempts 0, 2, 4 and 6
                // use https, and attempts 1, 3, 5 and 7 use the http copy.
                string u = cands[attempt % cands.Count];
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                    req.Timeout = 20000; req.ReadWriteTimeout = 30000;
                    req.UserAgent = "SYRALOR/" + AppVersion.Text;
                    req.AllowAutoRedirect = true;
                    // A Range header is sent only when some bytes are already on disk.
                    if (have > 0) req.AddRange(have);
                    using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                    {
                        int code = (int)rsp.StatusCode;
                        FileMode mode;
                        // A 206 response appends to the part file. A 200 response means the server
                        // sent the whole file, so it is rewritten from zero. Any other status,
                        // like the length check below, uses continue, which skips the
                        // end-of-attempt check and the backoff wait.
                        if (code == 206 && have > 0) mode = FileMode.Append;
                        else if (code == 200) { mode = FileMode.Create; have = 0; }
                        else { err = "http " + code; continue; }
                        long declared = rsp.ContentLength;
                        // A ContentLength of -1 (unknown) skips the check. Otherwise what is on
                        // disk plus what is coming must equal size exactly. For example, with have
                        // 1000 and size 5000, the response must declare 4000.
                        if (declared >= 0 && have + declared != size)
                        {
                            err = "length " + declared;
                            try { File.Delete(part); } catch { }
                            continue;
                        }
                        using (Stream s = rsp.GetResponseStream())
                        using (FileStream fs = new FileStream(part, mode, FileAccess.Write, FileShare.Read, 65536))
                        {
                            byte[] buf = new byte[32768];
                            long got = have;
                            long window = Environment.TickCount;
                            long inWindow = 0, reported = 0;
                            while (got < size)
                            {
                                if (stop != null && stop())
                                {
                                    err = "stopped";
                                    return false;
                                }
                                // Reads never ask for more than what is left, so extra bytes from
                                // the server are never written past size.
                                int n = s.Read(buf, 0, (int)Math.Min(buf.Length, size - got));
                                if (n <= 0) break;
                                fs.Write(buf, 0, n);
                                got += n; inWindow += n;
                                if (progress != null && got - reported >= 1024 * 1024)
                                {
                                    reported = got;
                                    progress(got, size);
                                }
                                // Throttling keeps a time window. earned is how many milliseconds
                                // the bytes in the window should take at the cap. At the 1 MiB/s
                                // idle rate, 512 KiB earns 500 ms, so with 200 ms elapsed the loop
                                // sleeps 300 ms. Each sleep lasts at most 2 s, and the window
                                // restarts once more than 4 s have passed. busy() is checked on
                                // every chunk, so the rate changes at once.
                                int cap = busy != null && busy() ? ReleaseFeed.RateBusyBytes : ReleaseFeed.RateIdleBytes;
                                long elapsed = Environment.TickCount - window;
                                long earned = inWindow * 1000 / cap;
                                if (earned > elapsed) Thread.Sleep((int)Math.Min(2000, earned - elapsed));
                                if (elapsed > 4000) { window = Environment.TickCount; inWindow = 0; }
                            }
                            if (progress != null) progress(got, size);
                        }
                    }
                }
                catch (WebException wx)
                {
                    HttpWebResponse rsp = wx.Response as HttpWebResponse;
                    // A 416 response means the stored range is no longer valid, so the part file
                    // is deleted and the next attempt starts from zero.
                    if (rsp != null && rsp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        try { File.Delete(part); } catch { }
                    }
                    err = wx.Message;
                }
                catch (Exception ex) { err = ex.Message; }
                // Success is judged by the file length alone. The caller still has to check the
                // hash, for example with CheckDesktopFile.
                try { if (File.Exists(part) && new FileInfo(part).Length == size) return true; } catch { }
                // The wait grows with each attempt: 4 s after the first, 8 s after the second, and
                // up to 32 s after the eighth. stop is checked every second.
                for (int s = 0; s < 4 * (attempt + 1); s++)
                {
                    if (stop != null && stop()) { err = "stopped"; return false; }
                    Thread.Sleep(1000);
                }
            }
            // err is empty here only when every attempt ended with a short read and no error was
            // recorded.
            if (err.Length == 0) err = "incomplete";
            return false;
        }

        /// <summary>
        /// Intervals for automatic checks are exposed here: 182 days between checks, and one day
        /// before retrying after a failure.
        /// </summary>
        public static readonly TimeSpan AutoCheckEvery = TimeSpan.FromDays(182);
        public static readonly TimeSpan RetryAfterFail = TimeSpan.FromDays(1);

        /// <summary>清单里的一个包。</summary>
        public sealed class Pkg
        {
            public long VersionCode;
            public long Size;
            public string Kind = "";
            public string Version = "";
            public string Package = "";
            public string Name = "";
            public string Sha256 = "";
            public string Url = "";
            public string MinHost = "";
            public string NotesZh = "";
            public string NotesEs = "";
            public string NotesCa = "";
            public List<string> Targets = new List<string>();
        }

        /// <summary>解析后的更新清单。</summary>
        public sealed class Manifest
        {
            public long Seq;
            public string Issued = "";
            public List<Pkg> Packages = new List<Pkg>();
        }
    }
}

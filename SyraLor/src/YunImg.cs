/*
 * Keeps a disk cache of JPEG images keyed by a normalized barcode and fills it from cloud hosts or
 * from LAN peers. Fetch is the main path. It checks the licence file, the cache, a 12-hour "no
 * image" memory backed by miss.txt and a 60-second in-memory cooldown, then a circuit breaker and
 * a semaphore, and finally calls GetBytes, GetBytesCloud and ReadYunResponse. Revalidate and
 * LanReval re-ask about images already cached, using reval.txt to track each barcode's upstream
 * Last-Modified and when it was last checked. Conditional requests pass their timestamps through
 * the thread-static _reqIms and _respLm, so a caller sets them, issues the request and clears them
 * on the same thread. Each group of static maps has its own lock object, and FetchShared merges
 * concurrent fetches of one barcode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// All members are static and shared by every caller thread; Gate, BreakGate, RevalGate,
    /// KvCheckGate and the DnsCache and InFlight instances are the locks that keep each group of
    /// maps consistent.
    /// </summary>
    public static class YunImg
    {
        // 云端图库地址
        public static readonly string[] Hosts = new string[] { "https://torrelor.example/yun" };
        // Last host that answered; tried first next time (faster recovery).
        private static volatile string Remembered = "";

        /// <summary>
        /// Guards Miss, TempMiss, LastFetch, Remembered resets and the _miss* file-tracking fields;
        /// EnsureMissLoadedLocked and AddMissLocked assume the caller already holds it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Normalized barcode to UTC expiry ticks for "cloud has no image"; loaded from and
        /// appended to miss.txt, with duplicate keys resolved to the latest expiry.
        /// </summary>
        private static readonly Dictionary<string, long> Miss = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private const long MissTtlTicks = 432000000000L; // 12h
        /// <summary>
        /// Normalized barcode to expiry ticks of a short cooldown after a failed fetch other than
        /// 404; kept in memory only and consulted only for ModeNormal and ModeQueue.
        /// </summary>
        private static readonly Dictionary<string, long> TempMiss = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized barcode to the UTC ticks of the last fetch that left a usable image (new
        /// download or 304); refresh and ClearFetchLocks drop entries.
        /// </summary>
        private static readonly Dictionary<string, long> LastFetch = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private const long TempMissTtlTicks = 600000000L; // 60s cooldown
        /// <summary>
        /// Cache directory that Miss was last loaded for; switching to another directory empties
        /// Miss before reloading.
        /// </summary>
        private static string _missDir = "";
        /// <summary>
        /// Fingerprint of miss.txt (last-write ticks XOR length) as last seen: -1 means never
        /// loaded, 0 means the file was absent.
        /// </summary>
        private static long _missStamp = -1;
        /// <summary>
        /// UTC ticks of the last miss.txt check, used to skip file system checks for 5 seconds.
        /// </summary>
        private static long _missCheckAt;

        /// <summary>
        /// Fetch picks a timeout by mode (Normal 3 s, Queue 5 s, others 10 s); only Normal and
        /// Queue consult the miss and cooldown memory, and only Scan bypasses CloudSlots, the pause
        /// check and BreakerEnter.
        /// </summary>
        public const int ModeNormal = 0;
        public const int ModeScan = 1;
        public const int ModeBatch = 2;
        public const int ModeQueue = 3;

        /// <summary>
        /// 6,000,000,000 ticks is 600 seconds, added to the current time when a lookup succeeds.
        /// </summary>
        private const long DnsOkTtlTicks = 6000000000L; // 10min
        /// <summary>
        /// 300,000,000 ticks is 30 seconds; a failed lookup is cached as a null address for this
        /// long, so ResolveCloudHost returns null without calling DNS again.
        /// </summary>
        private const long DnsFailTtlTicks = 300000000L; // 30s 负缓存，避免反复死等

        /// <summary>
        /// At most four non-scan cloud requests at once; Fetch waits for a slot in 200 ms steps up
        /// to CloudSlotWaitMs.
        /// </summary>
        private static readonly SemaphoreSlim CloudSlots = new SemaphoreSlim(4, 4);
        // 扫码单独 3 槽（与后台 4 槽互不挤占）
        private static readonly SemaphoreSlim ScanSlots = new SemaphoreSlim(3, 3);
        /// <summary>
        /// Count of scan-mode Fetch calls currently inside the slot wait or the request, changed
        /// only with Interlocked.
        /// </summary>
        private static int _scanBusy;
        public static int ScanBusy { get { return Thread.VolatileRead(ref _scanBusy); } }
        /// <summary>
        /// Total time Fetch will wait for a slot (75 polls of 200 ms); GetLanJpeg also passes it as
        /// the request timeout.
        /// </summary>
        private const int CloudSlotWaitMs = 15000;
        /// <summary>
        /// Host name to (address, expiry ticks); a null address is a cached failure that still
        /// returns null until it expires.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<IPAddress, long>> DnsCache =
            new Dictionary<string, KeyValuePair<IPAddress, long>>(StringComparer.OrdinalIgnoreCase);
        // 同一条码正在进行的取图（FetchShared 合并用）
        private static readonly Dictionary<string, ManualResetEvent> InFlight =
            new Dictionary<string, ManualResetEvent>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Incremented once per HTTP attempt in GetBytesCloud, so a keep-alive retry counts twice.
        /// </summary>
        private static int _cloudSent;
        public static int CloudSentCount { get { return _cloudSent; } }

        static YunImg()
        {
            // OR-ing adds TLS 1.2 to whatever protocols are already enabled rather than replacing
            // them; a platform that rejects the value leaves the setting unchanged.
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a host name into one address, preferring IPv4, with results cached per host for 10
        /// minutes on success and 30 seconds on failure; GetBytesCloud uses it before each cloud
        /// request.
        /// </summary>
        private static IPAddress ResolveCloudHost(string host)
        {
            // 已是 IP 就直接用，不解析
            IPAddress direct;
            if (IPAddress.TryParse(host, out direct))
            {
                return direct;
            }
            long now = DateTime.UtcNow.Ticks;
            // A cache hit is used only while its expiry lies in the future; an expired entry falls
            // through and is replaced below.
            lock (DnsCache)
            {
                KeyValuePair<IPAddress, long> hit;
                if (DnsCache.TryGetValue(host, out hit) && hit.Value > now)
                {
                    return hit.Key;
                }
            }
            IPAddress resolved = null;
            // The DNS call runs outside the lock so one slow lookup does not block cache hits for
            // other hosts; two threads may resolve the same host at once and the later write wins.
            try
            {
                IPAddress[] addrs = Dns.GetHostAddresses(host);
                for (int i = 0; addrs != null && i < addrs.Length; i++)
                {
                    // 优先 IPv4
                    if (addrs[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        resolved = addrs[i];
                        break;
                    }
                }
                // With no IPv4 address the first returned address (for example IPv6) is used
                // instead.
                if (resolved == null && addrs != null && addrs.Length > 0)
                {
                    resolved = addrs[0];
                }
            }
            catch
            {
                resolved = null;
            }
            lock (DnsCache)
            {
                // Example: a successful lookup at time T is reused until T plus 10 minutes, while
                // a failed one makes every call return null until T plus 30 seconds.
                DnsCache[host] = new KeyValuePair<IPAddress, long>(
                    resolved, now + (resolved != null ? DnsOkTtlTicks : DnsFailTtlTicks));
            }
            return resolved;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, stops after 32 kept characters and lower-cases the
        /// result; fewer than two kept characters gives "". Example: " 69-01 23Ab " becomes
        /// "690123ab", and "-7-" becomes "". Every map key and file name in this class uses this
        /// form.
        /// </summary>
        public static string NormBarcode(string raw)
        {
            if (raw == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // The 32 limit counts kept characters, so separators in long input do not shorten the
            // result.
            for (int i = 0; i < raw.Length && sb.Length < 32; i++)
            {
                char c = raw[i];
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    sb.Append(c);
                }
            }
            string s = sb.ToString().ToLowerInvariant();
            return s.Length >= 2 ? s : "";
        }

        /// <summary>
        /// Builds the cache file name "y" + normalized barcode + ".jpg", for example "AB12" gives
        /// "yab12.jpg" when StdBarcode.Is accepts "ab12"; an empty result means the barcode is not
        /// cacheable and every cache method then does nothing.
        /// </summary>
        public static string FileName(string bc)
        {
            bc = NormBarcode(bc);
            if (bc.Length == 0 || !StdBarcode.Is(bc))
            {
                return "";
            }
            return "y" + bc + ".jpg";
        }

        /// <summary>
        /// A licence code counts only if, after trimming, it has at least 20 characters and starts
        /// with "HSU1." in any letter case; null or empty gives false.
        /// </summary>
        public static bool IsRealCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            code = code.Trim();
            if (code.Length < 20)
            {
                return false;
            }
            if (string.Equals(code, "test", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return code.StartsWith("HSU1.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces an expiry to its first ten characters when they look like YYYY-MM-DD (dashes at
        /// positions 4 and 7), so "YYYY-MM-DDThh:mm:ss" compares as a plain date; any other text is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        private static string AuthYmd(string expires)
        {
            if (string.IsNullOrEmpty(expires))
            {
                return "";
            }
            expires = expires.Trim();
            // 仅取日期部分 YYYY-MM-DD（兼容携带时间串）
            return expires.Length >= 10 && expires[4] == '-' && expires[7] == '-'
                ? expires.Substring(0, 10)
                : expires;
        }

        /// <summary>
        /// An empty expiry means the licence never expires. Otherwise the YYYY-MM-DD strings are
        /// compared ordinally with today, which orders correctly because the fields are
        /// zero-padded, and the licence is expired only when its day is strictly before today, so
        /// the expiry day itself still passes.
        /// </summary>
        private static bool AuthExpired(string expires)
        {
            string ymd = AuthYmd(expires);
            if (ymd.Length == 0)
            {
                return false; // permanent
            }
            string today;
            try
            {
                // LicClock supplies today's date; if it throws, the local system clock formatted
                // the same way is used instead.
                today = LicClock.LocalYmd();
            }
            catch
            {
                today = DateTime.Now.ToString("yyyy-MM-dd");
            }
            return string.CompareOrdinal(ymd, today) < 0;
        }

        /// <summary>
        /// True only for hosts containing one specific domain substring; HostTimeout shortens
        /// timeouts for those hosts.
        /// </summary>
        private static bool HostIsSlow(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            return host.IndexOf("yun.torrelor.example", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A non-positive timeout becomes 3000 ms; matching hosts are capped at 1500 ms. Example:
        /// ModeScan asks for 10000 ms, and a matching host gets 1500 ms while others keep 10000 ms.
        /// </summary>
        private static int HostTimeout(string host, int timeoutMs)
        {
            if (timeoutMs <= 0)
            {
                timeoutMs = 3000;
            }
            if (HostIsSlow(host))
            {
                return Math.Min(timeoutMs, 1500);
            }
            return timeoutMs;
        }

        /// <summary>
        /// Forgets all negative memory so the next Fetch goes to the network at once: in-memory
        /// miss, cooldown and last-fetch maps, the remembered host, miss.txt on disk, the pull
        /// queue's no-image marks and the circuit breaker state.
        /// </summary>
        private static void ClearFetchLocks(string dataDir)
        {
            lock (Gate)
            {
                Miss.Clear();
                TempMiss.Clear();
                LastFetch.Clear();
                Remembered = "";
                try
                {
                    if (!string.IsNullOrEmpty(dataDir))
                    {
                        string miss = MissFile(dataDir);
                        if (File.Exists(miss))
                        {
                            File.Delete(miss);
                        }
                    }
                }
                catch
                {
                }
                // -1 and 0 force the next EnsureMissLoadedLocked to skip its 5-second throttle and
                // reread whatever file exists.
                _missStamp = -1;
                _missCheckAt = 0;
            }
            try
            {
                YunPullQueue.ClearNoImg();
            }
            catch
            {
            }
            BreakerReset();
        }

        // 断路器：连续失败时暂停云端请求
        private static readonly object BreakGate = new object();
        /// <summary>
        /// Consecutive failures needed to open the breaker from the closed state; in half-open
        /// state a single failure reopens it.
        /// </summary>
        private const int TripAfter = 5;
        /// <summary>
        /// Consecutive failures counted since the last success or trip.
        /// </summary>
        private static int _failRun;
        /// <summary>
        /// Number of trips since the last success; it indexes TripSecs, so the pause grows on
        /// repeated trips.
        /// </summary>
        private static int _tripLevel;
        /// <summary>
        /// UTC ticks until which non-scan cloud requests are refused; 0 when closed.
        /// </summary>
        private static long _openUntil;
        /// <summary>
        /// Pause lengths in seconds for the first, second and third and later trips; levels beyond
        /// the array reuse the last value.
        /// </summary>
        private static readonly int[] TripSecs = { 30, 60, 300 };
        private static bool _halfOpen; // 已跳闸过，等半开探测
        private static bool _probeBusy; // 半开探测正在进行（只放一个）
        /// <summary>
        /// BreakerEnter hands this value to each request, and BreakerResult ignores failures whose
        /// value is stale, so requests that started before a trip or reset cannot trip it again.
        /// </summary>
        private static int _breakGen; // 每次跳闸递增；迟到的失败会被忽略

        /// <summary>
        /// Only reports whether the pause window is still running; once it ends this returns false
        /// even though the breaker is still half-open.
        /// </summary>
        public static bool CloudPaused()
        {
            lock (BreakGate)
            {
                return DateTime.UtcNow.Ticks < _openUntil;
            }
        }

        // 能否发起本次云请求（暂停期内拒绝）
        private static bool BreakerEnter(out bool probe, out int gen)
        {
            // Admits a request unless the pause window is running; in half-open state only one
            // caller at a time is admitted, as the probe, and BreakerResult or BreakerCancel must
            // later release it.
            probe = false;
            lock (BreakGate)
            {
                // The generation is captured before the checks so that BreakerResult can tell
                // whether a trip or reset happened while this request was running.
                gen = _breakGen;
                if (DateTime.UtcNow.Ticks < _openUntil)
                {
                    return false; // 暂停窗口内
                }
                if (_halfOpen)
                {
                    if (_probeBusy)
                    {
                        return false; // 已有一条探测在飞，别再打
                    }
                    // Later callers see _probeBusy and are refused until this probe's result or
                    // cancellation clears it.
                    _probeBusy = true;
                    probe = true;
                }
                return true;
            }
        }

        /// <summary>
        /// Called when a request admitted by BreakerEnter ends without BreakerResult (an exception
        /// before the result was reported); it frees the probe slot without counting a failure,
        /// otherwise half-open state would refuse every later request.
        /// </summary>
        private static void BreakerCancel(bool probe)
        {
            // 未真正发出请求就释放探测位（别用来记失败）
            if (probe)
            {
                lock (BreakGate)
                {
                    _probeBusy = false;
                }
            }
        }

        // ok=能连上(含正常404/304)；downtime=断网/超时/5xx
        private static void BreakerResult(bool ok, bool probe, int gen)
        {
            // Worked trace: five failures in a row close with level 0 give a 30-second pause,
            // level 1, half-open and a new generation; after 30 s one probe goes out; if it fails
            // the pause becomes 60 s, then 300 s for every later failed probe; any success returns
            // everything to the closed state.
            lock (BreakGate)
            {
                if (probe)
                {
                    _probeBusy = false; // 探测结果单独判
                }
                // A success is accepted even from a stale generation, because reaching the server
                // proves the connection works now.
                if (ok)
                {
                    _failRun = 0;
                    _tripLevel = 0;
                    _halfOpen = false;
                    _openUntil = 0;
                    return;
                }
                // 迟到的失败（gen 已过时）一律不记
                if (gen != _breakGen)
                {
                    return;
                }
                _failRun++;
                // 半开态失败立即再跳闸，否则连续 TripAfter 次失败才跳
                if (_halfOpen || _failRun >= TripAfter)
                {
                    // Clamps the index so that trip levels above 2 keep using the last (longest)
                    // pause.
                    int idx = _tripLevel < TripSecs.Length ? _tripLevel : TripSecs.Length - 1;
                    // Seconds times 10,000,000 gives ticks.
                    _openUntil = DateTime.UtcNow.Ticks + TripSecs[idx] * 10000000L;
                    _tripLevel++;
                    _halfOpen = true; // 放行后会有一次探测请求
                    _failRun = 0;
                    _breakGen++;
                }
            }
        }

        /// <summary>
        /// Returns the breaker to closed and bumps the generation, so failures from requests still
        /// running are ignored instead of reopening it.
        /// </summary>
        private static void BreakerReset()
        {
            lock (BreakGate)
            {
                _failRun = 0;
                _tripLevel = 0;
                _halfOpen = false;
                _probeBusy = false;
                _openUntil = 0;
                _breakGen++;
            }
        }

        /// <summary>
        /// All cache files (images, miss.txt, reval.txt, auth.json) live in the yun-img subfolder
        /// of the given data directory.
        /// </summary>
        public static string Dir(string dataDir)
        {
            return Path.Combine(dataDir, "yun-img");
        }

        // MISS 记忆：记住云端曾无图，TTL 12h，不再反复请求
        private static string MissFile(string dataDir)
        {
            return Path.Combine(Dir(dataDir), "miss.txt");
        }

        /// <summary>
        /// Reloads miss.txt into Miss when its fingerprint changes; the caller must hold Gate.
        /// Checks are limited to once per 5 seconds per directory, file lines are merged into Miss
        /// (entries added in memory survive), expired and malformed lines are dropped, and the file
        /// is rewritten when such dead lines dominate it.
        /// </summary>
        private static void EnsureMissLoadedLocked(string dataDir)
        {
            if (string.IsNullOrEmpty(dataDir))
            {
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            string d = Dir(dataDir);
            if (_missDir.Equals(d, StringComparison.OrdinalIgnoreCase) && now - _missCheckAt < 5 * TimeSpan.TicksPerSecond)
            {
                return; // 5s 内不重复 File.Exists
            }
            _missCheckAt = now;
            // Moving to another data directory discards the previous directory's entries and
            // forces a full load.
            if (!_missDir.Equals(d, StringComparison.OrdinalIgnoreCase))
            {
                _missDir = d;
                _missStamp = -1;
                Miss.Clear();
            }
            string f = MissFile(dataDir);
            long stamp = 0;
            try
            {
                FileInfo fi = new FileInfo(f);
                if (fi.Exists)
                {
                    // Last-write ticks XOR length changes when either value changes, so an
                    // external edit or deletion is noticed without reading the file.
                    stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
                }
            }
            catch
            {
                return;
            }
            if (stamp == _missStamp)
            {
                return;
            }
            // A fingerprint of 0 means the file is absent.
            if (stamp == 0)
            {
                // A positive _missStamp means a file was loaded before and has since been deleted,
                // so the entries taken from it are dropped; the initial -1 leaves Miss untouched.
                if (_missStamp > 0)
                {
                    Miss.Clear(); // 外部删了缓存文件
                }
                _missStamp = 0;
                return;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(f, Encoding.ASCII);
            }
            catch
            {
                return;
            }
            // The fingerprint is recorded only after a successful read, so a failed read is
            // retried at the next check.
            _missStamp = stamp;
            // 解析并合并未过期条目，丢掉过期条目
            int deadLines = 0;
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li];
                int tab = line.IndexOf('\t');
                // A missing tab (-1) or a tab at position 0 (empty key) makes the line dead.
                if (tab <= 0)
                {
                    deadLines++;
                    continue;
                }
                string kbc = NormBarcode(line.Substring(0, tab));
                long exp;
                if (kbc.Length == 0 || !long.TryParse(line.Substring(tab + 1).Trim(), out exp))
                {
                    deadLines++;
                    continue;
                }
                if (exp <= now)
                {
                    deadLines++; // 已过期 → 丢弃
                    continue;
                }
                long old;
                // Duplicate lines keep the latest expiry, and an entry already in memory is
                // replaced only by a later one.
                if (!Miss.TryGetValue(kbc, out old) || old < exp)
                {
                    Miss[kbc] = exp; // 重复行取最大过期
                }
            }
            // 文件里过期/垃圾行 > 200 且超过总行数一半，就改写文件
            if (deadLines > 200 && deadLines * 2 > lines.Length)
            {
                // Example: 300 dead lines out of 500 triggers a rewrite (more than 200 and more
                // than half); 250 out of 600 does not, because 500 is not above 600.
                try
                {
                    StringBuilder txt = new StringBuilder();
                    foreach (KeyValuePair<string, long> kv in Miss)
                    {
                        if (kv.Value > now)
                        {
                            txt.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                        }
                    }
                    // The new content goes to a .tmp file and File.Replace swaps it in, so a
                    // reader sees either the complete old file or the complete new one.
                    string tmp = f + ".tmp";
                    File.WriteAllText(tmp, txt.ToString(), Encoding.ASCII);
                    if (File.Exists(f))
                    {
                        File.Replace(tmp, f, null);
                    }
                    else
                    {
                        File.Move(tmp, f);
                    }
                    FileInfo nfi = new FileInfo(f);
                    // Recording the fingerprint of the file just written stops the next check from
                    // treating this rewrite as an external change and reloading it.
                    _missStamp = nfi.LastWriteTimeUtc.Ticks ^ nfi.Length; // 自己写的不算外部改动
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records a 12-hour miss in memory and appends one "barcode&lt;TAB&gt;expiry ticks" line
        /// to miss.txt; the caller must hold Gate. File errors are ignored, so the in-memory entry
        /// still applies for this process.
        /// </summary>
        private static void AddMissLocked(string dataDir, string bc)
        {
            long exp = DateTime.UtcNow.Ticks + MissTtlTicks;
            Miss[bc] = exp;
            if (string.IsNullOrEmpty(dataDir))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Dir(dataDir));
                string f = MissFile(dataDir);
                File.AppendAllText(f, bc + "\t" + exp + "\r\n", Encoding.ASCII);
                FileInfo nfi = new FileInfo(f);
                // Updating the fingerprint after the append stops the next EnsureMissLoadedLocked
                // from rereading the file just because of this write.
                _missStamp = nfi.LastWriteTimeUtc.Ticks ^ nfi.Length;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public check of the 12-hour miss memory; it loads miss.txt first, so misses recorded by
        /// another process sharing the directory are seen within about 5 seconds.
        /// </summary>
        public static bool IsMissed(string dataDir, string bc)
        {
            bc = NormBarcode(bc);
            if (bc.Length == 0)
            {
                return false;
            }
            lock (Gate)
            {
                EnsureMissLoadedLocked(dataDir);
                long exp;
                if (Miss.TryGetValue(bc, out exp))
                {
                    if (exp > DateTime.UtcNow.Ticks)
                    {
                        return true; // TTL 内不重试
                    }
                    // Expired entries are removed lazily here instead of by a sweep.
                    Miss.Remove(bc);
                }
                return false;
            }
        }

        /// <summary>
        /// Writes auth.json with code, machine and expiry and then clears all fetch memory, so
        /// images refused under an old licence are asked for again at once. Nothing is written for
        /// an empty data directory, an empty machine or a code that IsRealCode rejects.
        /// </summary>
        public static void SaveAuth(string dataDir, string code, string machine, string expiresAt)
        {
            if (string.IsNullOrEmpty(dataDir) || string.IsNullOrEmpty(machine))
            {
                return;
            }
            if (!IsRealCode(code))
            {
                return;
            }
            // Null is turned into "" so that it compares equal to the "" ReadAuth produces and
            // repeated saves of the same licence are skipped.
            if (expiresAt == null)
            {
                expiresAt = "";
            }
            // 同样的授权写回不要反复落盘
            string oldCode;
            string oldM;
            string oldExp;
            ReadAuth(dataDir, out oldCode, out oldM, out oldExp);
            if (oldCode == code && oldM == machine && oldExp == expiresAt)
            {
                return;
            }
            string d = Dir(dataDir);
            Directory.CreateDirectory(d);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"code\":").Append(PrinterBridge.JsonQuote(code));
            sb.Append(",\"machine\":").Append(PrinterBridge.JsonQuote(machine));
            sb.Append(",\"expiresAt\":").Append(PrinterBridge.JsonQuote(expiresAt));
            sb.Append('}');
            // ReadAuth reads these same three keys back with PrinterBridge.JsonStr.
            File.WriteAllText(Path.Combine(d, "auth.json"), sb.ToString(), Encoding.UTF8);
            // 授权更新后清旧云图缓存锁，让新授权立刻补图
            ClearFetchLocks(dataDir);
        }

        /// <summary>
        /// Licence check that first reads auth.json; if that fails it re-syncs from kv.json at most
        /// once per 5 seconds per directory and reads auth.json again.
        /// </summary>
        public static bool IsOn(string dataDir)
        {
            if (IsOnFile(dataDir))
            {
                return true;
            }
            // Auth file may be stale after a license update.
            // Re-sync from store kv at most once every 5s.
            if (string.IsNullOrEmpty(dataDir))
            {
                return false;
            }
            long now = DateTime.UtcNow.Ticks;
            lock (KvCheckGate)
            {
                // The throttle remembers only one directory, so a licence newly stored in kv.json
                // may take up to 5 seconds to be noticed here.
                if (now - _kvCheckAt < 5 * TimeSpan.TicksPerSecond
                    && string.Equals(_kvCheckDir, dataDir, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                _kvCheckAt = now;
                _kvCheckDir = dataDir;
            }
            try
            {
                EnsureAuthFromKv(dataDir);
            }
            catch
            {
            }
            return IsOnFile(dataDir);
        }

        // 5s 内重复调用不再从 kv 同步
        private static readonly object KvCheckGate = new object();
        /// <summary>
        /// UTC ticks of the last kv.json sync attempt made by IsOn.
        /// </summary>
        private static long _kvCheckAt;
        private static string _kvCheckDir = "";

        /// <summary>
        /// Valid only with a real code, a non-empty machine and an expiry that is empty or not
        /// earlier than today.
        /// </summary>
        private static bool IsOnFile(string dataDir)
        {
            string code;
            string machine;
            string expires;
            ReadAuth(dataDir, out code, out machine, out expires);
            if (!IsRealCode(code) || machine.Length == 0)
            {
                return false;
            }
            if (AuthExpired(expires))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every output starts as "" and stays that way when the directory is empty, auth.json is
        /// missing or it cannot be read; otherwise each field is whatever JsonStr extracts.
        /// </summary>
        public static void ReadAuth(string dataDir, out string code, out string machine, out string expires)
        {
            code = "";
            machine = "";
            expires = "";
            if (string.IsNullOrEmpty(dataDir))
            {
                return;
            }
            string p = Path.Combine(Dir(dataDir), "auth.json");
            if (!File.Exists(p))
            {
                return;
            }
            string txt;
            try
            {
                txt = File.ReadAllText(p, Encoding.UTF8);
            }
            catch
            {
                return;
            }
            code = PrinterBridge.JsonStr(txt, "code");
            machine = PrinterBridge.JsonStr(txt, "machine");
            expires = PrinterBridge.JsonStr(txt, "expiresAt");
        }

        /// <summary>
        /// Copies the licence held in kv.json into auth.json when it is usable and differs from
        /// what is already there. kv.json is looked for in the store subfolder first and then at
        /// the top of the data directory, and its code and expiry sit inside a nested licence
        /// object while the machine id is a separate top-level key.
        /// </summary>
        public static void EnsureAuthFromKv(string dataDir)
        {
            if (string.IsNullOrEmpty(dataDir))
            {
                return;
            }
            string kv = Path.Combine(dataDir, "store", "kv.json");
            if (!File.Exists(kv))
            {
                kv = Path.Combine(dataDir, "kv.json");
            }
            if (!File.Exists(kv))
            {
                return;
            }
            string txt;
            try
            {
                txt = File.ReadAllText(kv, Encoding.UTF8);
            }
            catch
            {
                return;
            }
            string lic = PrinterBridge.JsonStr(txt, "torrelor_yun_license");
            string code = PrinterBridge.JsonStr(lic, "code");
            string expires = PrinterBridge.JsonStr(lic, "expiresAt");
            string machine = PrinterBridge.JsonStr(txt, "torrelor_machine_req");
            if (!IsRealCode(code))
            {
                return;
            }
            // kv 缺机器/到期时间时，从 code 里解出兜底
            string lt;
            string hw;
            string peekExp;
            string tailExp;
            if (machine.Length == 0 || expires.Length == 0)
            {
                // When kv.json lacks the machine or expiry, LicenseCrypto.PeekCode reads them from
                // the code; a "master" licence never takes an expiry this way, so its expiry stays
                // empty and AuthExpired treats it as permanent.
                if (LicenseCrypto.PeekCode(code, out lt, out hw, out peekExp, out tailExp))
                {
                    if (machine.Length == 0)
                    {
                        machine = hw;
                    }
                    if (expires.Length == 0 && lt != "master")
                    {
                        expires = peekExp;
                    }
                }
            }
            // auth.json 里可能已有本机 machine，解码不出机器时沿用
            if (machine.Length == 0)
            {
                // If the code decodes to no machine, the machine already stored in auth.json is
                // reused, but only when it was saved with the same code.
                string oc;
                string om;
                string oe;
                ReadAuth(dataDir, out oc, out om, out oe);
                if (oc == code)
                {
                    machine = om;
                }
            }
            // Without a machine id no usable auth file can be written, so the existing one is left
            // as it is.
            if (machine.Length == 0)
            {
                return;
            }
            // An expired licence in kv.json is not copied, so a still-valid auth.json is never
            // replaced by an expired one from this path.
            if (AuthExpired(expires))
            {
                return;
            }
            // 与当前授权一致时不重写 auth.json
            string curCode;
            string curM;
            string curExp;
            ReadAuth(dataDir, out curCode, out curM, out curExp);
            // Skipping an identical valid licence avoids SaveAuth, whose ClearFetchLocks would
            // otherwise wipe the miss memory on every sync.
            if (IsRealCode(curCode) && curM.Length > 0 && !AuthExpired(curExp)
                && curCode == code && curM == machine && curExp == expires)
            {
                return;
            }
            SaveAuth(dataDir, code, machine, expires);
        }

        /// <summary>
        /// True when the cached image file exists with at least 32 bytes; unlike ReadCache it does
        /// not check the JPEG header.
        /// </summary>
        public static bool HasCache(string dataDir, string bc)
        {
            string fn = FileName(bc);
            if (fn.Length == 0 || string.IsNullOrEmpty(dataDir))
            {
                return false;
            }
            try
            {
                // Both paths are made absolute and the file must lie under the cache folder with a
                // trailing backslash, so a name that resolved elsewhere is reported as not cached.
                string root = Path.GetFullPath(Path.Combine(Dir(dataDir), fn));
                string baseDir = Path.GetFullPath(Dir(dataDir));
                if (!baseDir.EndsWith("\\"))
                {
                    baseDir += "\\";
                }
                if (!root.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                FileInfo fi = new FileInfo(root);
                return fi.Exists && fi.Length >= 32;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached bytes only when the file is inside the cache folder, has at least 32
        /// bytes and starts with the JPEG marker FF D8; any other case, including read errors,
        /// gives null, which callers treat as "no cache".
        /// </summary>
        public static byte[] ReadCache(string dataDir, string bc)
        {
            string fn = FileName(bc);
            if (fn.Length == 0 || string.IsNullOrEmpty(dataDir))
            {
                return null;
            }
            string root = Path.GetFullPath(Path.Combine(Dir(dataDir), fn));
            string baseDir = Path.GetFullPath(Dir(dataDir));
            if (!baseDir.EndsWith("\\"))
            {
                baseDir += "\\";
            }
            if (!root.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (!File.Exists(root))
            {
                return null;
            }
            try
            {
                byte[] data = File.ReadAllBytes(root);
                if (data == null || data.Length < 32)
                {
                    return null;
                }
                if (data[0] != 0xFF || data[1] != 0xD8)
                {
                    return null; // not a JPEG
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores an image only if it has at least 32 bytes and starts with FF D8, the same test
        /// ReadCache applies, so everything written here can be read back; write errors are
        /// ignored.
        /// </summary>
        public static void WriteCache(string dataDir, string bc, byte[] jpeg)
        {
            string fn = FileName(bc);
            if (fn.Length == 0 || jpeg == null || jpeg.Length < 32)
            {
                return;
            }
            if (jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            {
                return;
            }
            string d = Dir(dataDir);
            Directory.CreateDirectory(d);
            string f = Path.Combine(d, fn);
            try
            {
                File.WriteAllBytes(f, jpeg);
            }
            catch
            {
            }
        }

        // 局域网拉取：从 yun-img URL 的 b= 参数取条码
        private static string LanUrlBarcode(Uri u)
        {
            // Takes the value after the first "b=" in the query up to the next '&', unescapes it
            // and normalizes it. Example: "?b=690%2D123&yc=1" gives "690-123" and then "690123"; a
            // bad escape gives "".
            string q = u.Query == null ? "" : u.Query;
            int i = q.IndexOf("b=", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                return "";
            }
            i += 2;
            int j = q.IndexOf('&', i);
            string raw = j < 0 ? q.Substring(i) : q.Substring(i, j - i);
            try
            {
                return NormBarcode(Uri.UnescapeDataString(raw));
            }
            catch
            {
                return "";
            }
        }

        public static byte[] GetLanJpeg(string url, out int status)
        {
            // Normal LAN pull: fetch even when there is no local copy yet.
            return GetLanJpeg(url, out status, false);
        }

        // revalOnly：只验证本机已有缓存的图，本地没缓存就不取
        public static byte[] GetLanJpeg(string url, out int status, bool revalOnly)
        {
            // Status 0 means no HTTP answer was obtained; every early rejection below leaves it at
            // 0.
            status = 0;
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                return null;
            }
            if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Only plain http is accepted, so an implicit port is always 80.
            int port = u.IsDefaultPort ? 80 : u.Port;
            // Ports outside the fixed peer range are allowed only when TestMode.PeerPortOk accepts
            // them, and TestMode.BlocksRealHostPort can still refuse any port while testing.
            if (port < 18765 || port > 18769)
            {
                // 测试模式：仅放行受控端口
                if (!TestMode.PeerPortOk(port))
                {
                    return null;
                }
            }
            if (TestMode.BlocksRealHostPort(port))
            {
                return null;
            }
            string h = u.Host == null ? "" : u.Host;
            // Requests addressed to the cloud domain or to one fixed cloud address are never made
            // through the LAN path, even when every other check passes.
            if (h.IndexOf("torrelor.example", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null; // 外网永不经局域网取图
            }
            if (string.Equals(h, "203.0.113.10", StringComparison.OrdinalIgnoreCase))
            {
                return null; // 云服务器自身地址也不经局域网取图
            }
            if (u.AbsolutePath.IndexOf("/api/yun-img", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }
            IPAddress ip;
            // The host must be a literal IPv4 address; host names and IPv6 are refused, so no DNS
            // lookup happens here.
            if (!IPAddress.TryParse(h, out ip))
            {
                return null;
            }
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return null;
            }
            byte[] b4 = ip.GetAddressBytes();
            // Accepted ranges: loopback, 10.x, 192.168.x, 172.16 to 172.31, and 100.64 to 100.127;
            // anything else returns null.
            bool ok = IPAddress.IsLoopback(ip)
                || b4[0] == 10
                || (b4[0] == 192 && b4[1] == 168)
                || (b4[0] == 172 && b4[1] >= 16 && b4[1] <= 31)
                || (b4[0] == 100 && b4[1] >= 64 && b4[1] <= 127);
            if (!ok)
            {
                return null;
            }
            // The cache directory comes from AppPaths.Data rather than a parameter, so LAN pulls
            // always fill the application's main cache.
            string dataDir = AppPaths.Data;
            string bc = LanUrlBarcode(u);
            // 局域网取图一律带 yc=1
            if (bc.Length > 0 && url.IndexOf("yc=1", StringComparison.OrdinalIgnoreCase) < 0)
            {
                url = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "yc=1";
            }
            // Without a barcode there is no cache file to compare with, so the request goes out
            // unconditional.
            FileInfo curInfo = bc.Length > 0 ? CacheInfo(dataDir, bc) : null;
            if (revalOnly && curInfo == null)
            {
                return null; // 没这张缓存就不拉
            }
            // GetBytesOne reads this thread-static to send If-Modified-Since; fallbackFile false
            // means only a recorded upstream Last-Modified is used and never the local file time,
            // so without a record the peer returns the whole image.
            _reqIms = curInfo != null ? UpstreamLm(dataDir, bc, null, false) : 0L;
            _respLm = 0L;
            byte[] data;
            long srvLm;
            try
            {
                data = GetBytesOne(url, "", "", CloudSlotWaitMs, out status);
                // _respLm is filled by ReadYunResponse or the 304 handler in GetBytesOne during
                // the call and is read before the finally clears both thread-statics.
                srvLm = _respLm;
            }
            finally
            {
                _reqIms = 0L;
                _respLm = 0L;
            }
            // A 202 answer yields null and leaves the cache and the reval record untouched.
            if (status == 202)
            {
                return null;
            }
            // 对方说「不变」→ 用本地的图
            if (status == 304 && curInfo != null)
            {
                RevalNote(dataDir, bc, srvLm, DateTime.UtcNow.Ticks);
                byte[] same = ReadCache(dataDir, bc);
                if (same == null)
                {
                    status = 0;
                }
                return same;
            }
            // A valid JPEG replaces the cache and is recorded with the peer's Last-Modified, or
            // the current Unix time if the peer sent none.
            if (data != null && data.Length >= 32 && data[0] == 0xFF && data[1] == 0xD8)
            {
                if (bc.Length > 0)
                {
                    WriteCache(dataDir, bc, data);
                    RevalNote(dataDir, bc, srvLm > 0 ? srvLm : ToUnix(DateTime.UtcNow), DateTime.UtcNow.Ticks);
                }
                return data;
            }
            // 验证模式：对方没图一律当没答复，绝不替换本地图
            if (revalOnly)
            {
                return null;
            }
            // 空包不当作图返回
            if (data != null && data.Length == 0)
            {
                return null;
            }
            return data;
        }

        // 经局域网验证本机缓存：200=新图(jpeg)；304=未变；404=对方无图；0=失败（进入退避）；-1=没发起
        public static int LanReval(string url, bool force, out byte[] jpeg)
        {
            // Returns -1 without any request when the URL has no barcode, when RevalDue says the
            // check is not due (no local cache, cooldown, backoff or busy) or when another thread
            // holds the barcode's busy flag.
            jpeg = null;
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                return -1;
            }
            string bc = LanUrlBarcode(u);
            if (bc.Length == 0)
            {
                return -1;
            }
            if (!RevalDue(AppPaths.Data, bc, force))
            {
                return -1;
            }
            if (!RevalEnter(bc, force))
            {
                return -1;
            }
            bool failed = true;
            try
            {
                string q = url;
                if (q.IndexOf("pull=1", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    q = q + (q.IndexOf('?') >= 0 ? "&" : "?") + "pull=1";
                }
                if (force)
                {
                    q += "&rv=1";
                }
                if (q.IndexOf("aq=1", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    q += "&aq=1";
                }
                int st;
                // revalOnly true makes GetLanJpeg return null when nothing is cached and never
                // overwrite the cache with a non-JPEG answer.
                byte[] data = GetLanJpeg(q, out st, true);
                if (st == 304)
                {
                    failed = false;
                    return 304;
                }
                // GetLanJpeg has already written the new image to the cache and the reval record;
                // the bytes are also handed back to the caller.
                if (st == 200 && data != null && data.Length >= 32)
                {
                    jpeg = data;
                    failed = false;
                    return 200;
                }
                // A 404 is recorded as a check with Lm 0, which keeps the earlier Lm and starts
                // the one-day cooldown, so the peer is not asked again for this image.
                if (st == 404)
                {
                    failed = false;
                    RevalNote(AppPaths.Data, bc, 0, DateTime.UtcNow.Ticks);
                    return 404;
                }
                // Any other outcome is a failure; failed stays true so RevalLeave starts the
                // 60-second retry backoff.
                return 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                RevalLeave(bc, failed);
            }
        }

        public static byte[] Fetch(string dataDir, string bc)
        {
            return Fetch(dataDir, bc, false);
        }

        // 问之前把我们认识的本机缓存时间戳带上去，让对方能判断「一样/分叉」而不是永远 200 一发。
        // _reqIms：线程内临时值
        [ThreadStatic]
        private static long _reqIms;
        /// <summary>
        /// Thread-static: Last-Modified (Unix seconds) of the most recent response read on this
        /// thread, or 0; readers take it right after their request and then clear it.
        /// </summary>
        [ThreadStatic]
        private static long _respLm;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts to whole Unix seconds, rounding down; Local values are converted to UTC and
        /// Unspecified values are taken as UTC. Times before the epoch give 0.
        /// </summary>
        public static long ToUnix(DateTime utc)
        {
            if (utc.Kind == DateTimeKind.Local)
            {
                utc = utc.ToUniversalTime();
            }
            long s = (long)Math.Floor((utc - Epoch).TotalSeconds);
            return s < 0 ? 0 : s;
        }

        public static string HttpDate(long unixSec)
        {
            // Turns Unix seconds into the RFC 1123 "r" string, formatted with the invariant
            // culture.
            return Epoch.AddSeconds(unixSec).ToString("r", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with the invariant culture, treating a value without a zone as UTC; an empty or
        /// unparseable value gives 0, which every caller reads as "no Last-Modified".
        /// </summary>
        public static long ParseHttpDate(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return 0;
            }
            DateTime t;
            if (DateTime.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
            {
                return ToUnix(DateTime.SpecifyKind(t, DateTimeKind.Utc));
            }
            return 0;
        }

        // 验证记录：每个条码上游版本（Last-Modified 秒）和最近验证时间
        private const long RevalCooldownTicks = 864000000000L; // 1 天
        /// <summary>
        /// 600,000,000 ticks is 60 seconds; RevalLeave sets this backoff after a failed check, and
        /// RevalNote clears it.
        /// </summary>
        private const long RevalRetryTicks = 600000000L; // 失败后 60s 退避
        /// <summary>
        /// A forced check for one barcode is let through at most once per day, counted from
        /// RevalForceAt.
        /// </summary>
        private const long RevalForceGapTicks = 864000000000L; // 强制验证至多 1 天一次
        /// <summary>
        /// Guards RevalMap, RevalRetry, RevalForceAt, RevalBusy and the _reval* file-tracking
        /// fields.
        /// </summary>
        private static readonly object RevalGate = new object();
        /// <summary>
        /// Barcode to record of the last known upstream Last-Modified (seconds) and last check
        /// (ticks), loaded from and written to reval.txt.
        /// </summary>
        private static readonly Dictionary<string, RevalRec> RevalMap = new Dictionary<string, RevalRec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Barcode to ticks until which non-forced checks are refused after a failure; memory only.
        /// </summary>
        private static readonly Dictionary<string, long> RevalRetry = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Barcode to ticks of the last forced check, set by RevalEnter; memory only, so a restart
        /// allows a new forced check.
        /// </summary>
        private static readonly Dictionary<string, long> RevalForceAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Barcodes with a check in progress; used as a set and cleared by RevalLeave.
        /// </summary>
        private static readonly Dictionary<string, bool> RevalBusy = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static string _revalDir = "";
        private static long _revalStamp = -1;
        private static long _revalCheckAt;
        /// <summary>
        /// Line count of reval.txt as known to this process; RevalNote compares it with the map
        /// size to decide when to compact the file.
        /// </summary>
        private static int _revalLines;

        private static string RevalFile(string dataDir)
        {
            return Path.Combine(Dir(dataDir), "reval.txt");
        }

        /// <summary>
        /// Merges reval.txt into RevalMap when its fingerprint changes, at most once per 5 seconds
        /// per directory; the caller must hold RevalGate. Unlike the miss loader, a missing file
        /// leaves the map as it is.
        /// </summary>
        private static void EnsureRevalLoadedLocked(string dataDir)
        {
            if (string.IsNullOrEmpty(dataDir))
            {
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            string d = Dir(dataDir);
            if (_revalDir.Equals(d, StringComparison.OrdinalIgnoreCase)
                && now - _revalCheckAt < 5 * TimeSpan.TicksPerSecond)
            {
                return;
            }
            _revalCheckAt = now;
            if (!_revalDir.Equals(d, StringComparison.OrdinalIgnoreCase))
            {
                _revalDir = d;
                _revalStamp = -1;
                RevalMap.Clear();
            }
            string f = RevalFile(dataDir);
            long stamp = 0;
            try
            {
                FileInfo fi = new FileInfo(f);
                if (fi.Exists)
                {
                    stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
                }
            }
            catch
            {
                return;
            }
            // Fingerprint 0 means no file exists; entries in memory are kept because they are
            // still the newest known state.
            if (stamp == _revalStamp || stamp == 0)
            {
                return;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(f, Encoding.ASCII);
            }
            catch
            {
                return;
            }
            _revalStamp = stamp;
            _revalLines = lines.Length;
            for (int i = 0; i < lines.Length; i++)
            {
                // Each line is "barcode<TAB>lm<TAB>checked"; lines with fewer fields or
                // unparseable numbers are skipped silently.
                string[] sp = lines[i].Split('\t');
                if (sp.Length < 3)
                {
                    continue;
                }
                string kbc = NormBarcode(sp[0]);
                long lm;
                long chk;
                if (kbc.Length == 0 || !long.TryParse(sp[1], out lm) || !long.TryParse(sp[2], out chk))
                {
                    continue;
                }
                RevalRec r;
                if (!RevalMap.TryGetValue(kbc, out r))
                {
                    r = new RevalRec();
                    RevalMap[kbc] = r;
                }
                // The line with the newest check time wins, and its Lm is taken only when
                // positive, so a later 404 note (Lm 0) does not erase the version learned earlier.
                if (chk >= r.Checked)
                {
                    r.Checked = chk;
                    if (lm > 0)
                    {
                        r.Lm = lm;
                    }
                }
            }
        }

        /// <summary>
        /// Records one check for a barcode: updates the check time, updates Lm only when positive,
        /// clears the failure backoff, and writes to reval.txt. Example of the write choice: 4500
        /// known lines with 2000 records triggers a compaction to 2000 lines, while 4500 lines with
        /// 2300 records just appends.
        /// </summary>
        private static void RevalNote(string dataDir, string bc, long lm, long checkedTicks)
        {
            if (string.IsNullOrEmpty(dataDir) || bc.Length == 0)
            {
                return;
            }
            lock (RevalGate)
            {
                EnsureRevalLoadedLocked(dataDir);
                RevalRec r;
                if (!RevalMap.TryGetValue(bc, out r))
                {
                    r = new RevalRec();
                    RevalMap[bc] = r;
                }
                r.Checked = checkedTicks;
                if (lm > 0)
                {
                    r.Lm = lm;
                }
                RevalRetry.Remove(bc);
                try
                {
                    Directory.CreateDirectory(Dir(dataDir));
                    string f = RevalFile(dataDir);
                    // 文件膨胀（同 bc 反复写入的历史行）明显大于去重后的 map → 改写；否则追加一行
                    if (_revalLines > 4000 && _revalLines > RevalMap.Count * 2)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (KeyValuePair<string, RevalRec> it in RevalMap)
                        {
                            sb.Append(it.Key).Append('\t').Append(it.Value.Lm).Append('\t').Append(it.Value.Checked).Append("\r\n");
                        }
                        string tmp = f + ".tmp";
                        File.WriteAllText(tmp, sb.ToString(), Encoding.ASCII);
                        if (File.Exists(f))
                        {
                            File.Replace(tmp, f, null);
                        }
                        else
                        {
                            File.Move(tmp, f);
                        }
                        _revalLines = RevalMap.Count;
                    }
                    else
                    {
                        // The appended line carries the record's current Lm, so a 404 note (lm 0)
                        // repeats the earlier version instead of writing 0.
                        File.AppendAllText(f, bc + "\t" + r.Lm + "\t" + r.Checked + "\r\n", Encoding.ASCII);
                        _revalLines++;
                    }
                    FileInfo fi = new FileInfo(f);
                    // Storing the fingerprint of this process's own write stops the next load from
                    // rereading the file.
                    _revalStamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the cache file's FileInfo when it exists with at least 32 bytes, otherwise null;
        /// unlike ReadCache it does not check the JPEG header or that the path stays inside the
        /// folder.
        /// </summary>
        private static FileInfo CacheInfo(string dataDir, string bc)
        {
            string fn = FileName(bc);
            if (fn.Length == 0 || string.IsNullOrEmpty(dataDir))
            {
                return null;
            }
            try
            {
                FileInfo fi = new FileInfo(Path.Combine(Dir(dataDir), fn));
                return fi.Exists && fi.Length >= 32 ? fi : null;
            }
            catch
            {
                return null;
            }
        }

        // 我们知道的「上游这一版」秒数：优先记录（云端响应的 Last-Modified，和服务端 filemtime 同一把尺），
        // 没有记录才退回本机文件时间。
        private static long UpstreamLm(string dataDir, string bc, FileInfo fi, bool fallbackFile)
        {
            // Returns the recorded upstream Last-Modified in seconds when one exists; that value
            // is what gets sent as If-Modified-Since.
            lock (RevalGate)
            {
                EnsureRevalLoadedLocked(dataDir);
                RevalRec r;
                if (RevalMap.TryGetValue(bc, out r) && r.Lm > 0)
                {
                    return r.Lm;
                }
            }
            // The LAN path passes false, so without a record it sends no conditional header.
            if (!fallbackFile)
            {
                return 0; // 没有可信的 Last-Modified 记录就别硬问——让对方 200 整包
            }
            if (fi == null)
            {
                fi = CacheInfo(dataDir, bc);
            }
            // The cloud path passes true and falls back to the local file's write time in Unix
            // seconds; without a cache file the result is 0 and the request is unconditional.
            if (fi != null)
            {
                return ToUnix(fi.LastWriteTimeUtc);
            }
            return 0;
        }

        // 本机缓存版本（秒）
        public static long CacheVersion(string dataDir, string bc)
        {
            // Normalizes the barcode and reports the cache file's write time, not the recorded
            // upstream version; 0 when nothing valid is cached.
            FileInfo fi = CacheInfo(dataDir, NormBarcode(bc));
            return fi == null ? 0 : ToUnix(fi.LastWriteTimeUtc);
        }

        /// <summary>
        /// Order of checks: no local cache, an invalid barcode or a check in progress means not
        /// due; forced checks are then limited to once per day; otherwise the 60-second failure
        /// backoff and the one-day cooldown apply. Example: a record checked 30 hours ago is due;
        /// with no record, a file written 10 hours ago is not.
        /// </summary>
        public static bool RevalDue(string dataDir, string bc, bool force)
        {
            bc = NormBarcode(bc);
            if (bc.Length == 0)
            {
                return false;
            }
            FileInfo fi = CacheInfo(dataDir, bc);
            if (fi == null)
            {
                return false; // 没有本机缓存就不验证
            }
            long now = DateTime.UtcNow.Ticks;
            lock (RevalGate)
            {
                if (RevalBusy.ContainsKey(bc))
                {
                    return false;
                }
                // A forced check skips the backoff and cooldown but is still limited per day;
                // RevalEnter records the time only when the check actually starts.
                if (force)
                {
                    // 强制：一个条码至多 1 天触发一次
                    long fat;
                    return !RevalForceAt.TryGetValue(bc, out fat)
                        || (now - fat) >= RevalForceGapTicks;
                }
                long retry;
                if (RevalRetry.TryGetValue(bc, out retry) && retry > now)
                {
                    return false; // 还在失败退避窗口里
                }
                EnsureRevalLoadedLocked(dataDir);
                RevalRec r;
                long checkedAt = RevalMap.TryGetValue(bc, out r) ? r.Checked : 0;
                if (checkedAt <= 0)
                {
                    // For a cached image with no record, the file's write time stands in for the
                    // last check, so freshly downloaded files wait a full day.
                    checkedAt = fi.LastWriteTimeUtc.Ticks; // 没记录的旧缓存：从这份图的年龄起算
                }
                return (now - checkedAt) >= RevalCooldownTicks;
            }
        }

        /// <summary>
        /// Claims the barcode's busy flag under the lock; RevalDue checked it earlier under a
        /// separate lock, so this second check is what settles a race between two callers.
        /// </summary>
        private static bool RevalEnter(string bc, bool force)
        {
            lock (RevalGate)
            {
                if (RevalBusy.ContainsKey(bc))
                {
                    return false;
                }
                RevalBusy[bc] = true;
                if (force)
                {
                    RevalForceAt[bc] = DateTime.UtcNow.Ticks;
                }
                return true;
            }
        }

        /// <summary>
        /// Always releases the busy flag; after a failure it also blocks non-forced checks for 60
        /// seconds.
        /// </summary>
        private static void RevalLeave(string bc, bool failed)
        {
            lock (RevalGate)
            {
                RevalBusy.Remove(bc);
                if (failed)
                {
                    RevalRetry[bc] = DateTime.UtcNow.Ticks + RevalRetryTicks;
                }
            }
        }

        // 验证本机缓存：200=新图(jpeg)；304=未变；404=云端无图；0=失败（进入退避）；-1=没发起。
        // 绝不删缓存、绝不写 miss。
        public static int Revalidate(string dataDir, string bc, bool force, int mode, out byte[] jpeg)
        {
            // Returns -1 with no request for an empty barcode, a slave machine, a check that is
            // not due or a barcode already being checked; the finally calls RevalLeave only once
            // RevalEnter has succeeded.
            jpeg = null;
            bc = NormBarcode(bc);
            if (bc.Length == 0 || IsSlaveDir(dataDir))
            {
                return -1;
            }
            if (!RevalDue(dataDir, bc, force))
            {
                return -1; // 冷却期内验过 / 失败退避中 → 不问
            }
            if (!RevalEnter(bc, force))
            {
                return -1;
            }
            bool failed = true;
            try
            {
                int st;
                // refresh true makes Fetch skip the early return of the cached copy and the
                // 60-second cooldown, while the 12-hour miss memory still applies and gives status
                // 0 here.
                byte[] data = Fetch(dataDir, bc, true, out st, mode);
                if (st == 200 && data != null && data.Length >= 32)
                {
                    jpeg = data;
                    failed = false;
                    return 200;
                }
                // A 404 with a local copy does not add a miss record or delete anything: Fetch
                // returns the cached bytes and only the check time is noted here.
                if (st == 304 || st == 404)
                {
                    if (st == 404)
                    {
                        RevalNote(dataDir, bc, 0, DateTime.UtcNow.Ticks); // 冷却期内别为这张反复问
                    }
                    failed = false;
                    return st;
                }
                // Status 0, 403, 5xx or any other answer counts as failure and starts the backoff.
                return 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                RevalLeave(bc, failed);
            }
        }

        // 返回 2=无图记忆命中；1=短期失败冷却中；0=可以请求
        private static int RecentlyFetched(string dataDir, string bc, bool refresh)
        {
            // Answers 2 (12-hour miss memory hit), 1 (60-second cooldown still running) or 0 (go
            // ahead). The miss memory applies even on refresh, while refresh clears the cooldown
            // and last-fetch entries and returns 0.
            lock (Gate)
            {
                long now = DateTime.UtcNow.Ticks;
                EnsureMissLoadedLocked(dataDir);
                long exp;
                if (Miss.TryGetValue(bc, out exp))
                {
                    if (exp > now)
                    {
                        return 2;
                    }
                    Miss.Remove(bc);
                }
                if (refresh)
                {
                    TempMiss.Remove(bc);
                    LastFetch.Remove(bc);
                    return 0;
                }
                if (TempMiss.TryGetValue(bc, out exp))
                {
                    if (exp > now)
                    {
                        return 1;
                    }
                    TempMiss.Remove(bc);
                }
                return 0;
            }
        }

        private static void MarkTempMiss(string bc)
        {
            lock (Gate)
            {
                // Starts or extends a 60-second cooldown during which ModeNormal and ModeQueue
                // return without asking the cloud.
                TempMiss[bc] = DateTime.UtcNow.Ticks + TempMissTtlTicks;
            }
        }

        private static void MarkFetched(string bc)
        {
            lock (Gate)
            {
                // Stamps the time of a fetch that produced a usable image, whether new bytes or a
                // confirmed 304.
                LastFetch[bc] = DateTime.UtcNow.Ticks;
            }
        }

        public static byte[] Fetch(string dataDir, string bc, bool refresh)
        {
            int status;
            return Fetch(dataDir, bc, refresh, out status);
        }

        // hub-role.txt 为 slave 的子机器不向云端取图
        public static bool IsSlaveDir(string dataDir)
        {
            // Reads hub-role.txt on every call; the machine is a slave only when the trimmed,
            // lower-cased content is exactly "slave". A missing or unreadable file means not a
            // slave.
            if (string.IsNullOrEmpty(dataDir))
            {
                return false;
            }
            try
            {
                string p = Path.Combine(dataDir, "hub-role.txt");
                if (!File.Exists(p))
                {
                    return false;
                }
                string role = File.ReadAllText(p, Encoding.UTF8).Trim().ToLowerInvariant();
                return role == "slave";
            }
            catch
            {
                return false;
            }
        }

        public static byte[] Fetch(string dataDir, string bc, bool refresh, out int status)
        {
            // Mode 0 is ModeNormal: 3-second timeout, with miss and cooldown memory applied.
            return Fetch(dataDir, bc, refresh, out status, 0);
        }

        // 批量同条码合并：第一条真正走 Fetch 并写盘，其余阻塞等待同一 bc 结果，读一次缓存返回。
        public static byte[] FetchShared(string dataDir, string bc, int mode, out int status)
        {
            // Invalid barcodes get 404 at once without becoming a leader, so they never create an
            // entry in InFlight.
            status = 0;
            bc = NormBarcode(bc);
            if (bc.Length == 0 || !StdBarcode.Is(bc))
            {
                status = 404;
                return null;
            }
            ManualResetEvent done;
            bool leader = false;
            // The first caller for a barcode becomes the leader and stores the event; later
            // callers find it and wait for that event instead of sending their own requests.
            lock (InFlight)
            {
                if (!InFlight.TryGetValue(bc, out done))
                {
                    done = new ManualResetEvent(false);
                    InFlight[bc] = done;
                    leader = true;
                }
            }
            if (!leader)
            {
                try
                {
                    // Followers wait at most 20 seconds; after a timeout they read whatever is
                    // cached at that moment, even while the leader is still running.
                    done.WaitOne(20000);
                }
                catch
                {
                }
                // A follower's status comes from disk: 200 for a valid cached image, 404 when the
                // 12-hour miss memory holds the barcode, otherwise 0.
                byte[] hit = ReadCache(dataDir, bc);
                if (hit != null)
                {
                    status = 200;
                    return hit;
                }
                lock (Gate)
                {
                    EnsureMissLoadedLocked(dataDir);
                    long exp;
                    status = Miss.TryGetValue(bc, out exp) && exp > DateTime.UtcNow.Ticks ? 404 : 0;
                }
                return null;
            }
            try
            {
                // The leader never uses refresh, so an existing valid cache file is returned
                // without any network request.
                return Fetch(dataDir, bc, false, out status, mode);
            }
            finally
            {
                // The entry is removed before the event is set, so a caller arriving afterwards
                // starts a new fetch instead of attaching to a finished event.
                lock (InFlight)
                {
                    InFlight.Remove(bc);
                }
                try
                {
                    done.Set();
                }
                catch
                {
                }
            }
        }

        // 返回 JPEG 字节。仅 404 记 12h 无图；5xx/断网只记短期冷却。
        // mode：ModeNormal 3s / ModeQueue 5s / 其它 10s 云端超时；ModeScan 走单独槽位且不受断路器限制
        public static byte[] Fetch(string dataDir, string bc, bool refresh, out int status, int mode)
        {
            // Order of gates: barcode validity, slave role and licence, then the cache, miss and
            // cooldown memory, the breaker pause, a fresh licence read, a slot, and BreakerEnter.
            // Any gate that stops the request returns the cached copy when one exists, with status
            // 0 for a transient reason and 404 for a permanent one.
            status = 0;
            bc = NormBarcode(bc);
            if (bc.Length == 0 || !StdBarcode.Is(bc))
            {
                status = 404;
                return null;
            }
            if (IsSlaveDir(dataDir))
            {
                status = 404;
                return null;
            }
            // A failed licence check triggers one explicit kv.json sync before giving up with 404.
            if (!IsOn(dataDir))
            {
                EnsureAuthFromKv(dataDir);
                if (!IsOn(dataDir))
                {
                    status = 404;
                    return null;
                }
            }
            byte[] fv = ReadCache(dataDir, bc);
            // Without refresh a valid cached image is returned at once with status 0, and nothing
            // else is checked.
            if (fv != null && !refresh)
            {
                return fv;
            }
            // ModeScan and ModeBatch skip both memories, so they ask the cloud even for barcodes
            // recently reported missing.
            int hit = (mode == ModeNormal || mode == ModeQueue) ? RecentlyFetched(dataDir, bc, refresh) : 0;
            if (hit == 2)
            {
                if (fv != null)
                {
                    return fv;
                }
                status = 404;
                return null;
            }
            if (hit == 1)
            {
                if (fv != null)
                {
                    return fv;
                }
                status = 0;
                return null;
            }
            // While the breaker pause runs, non-scan requests return the cached copy or null with
            // status 0; scan requests continue.
            if (mode != ModeScan && CloudPaused())
            {
                status = 0;
                return fv;
            }
            // Syncs from kv.json again right before a real request, so a licence changed elsewhere
            // is used without waiting for IsOn's 5-second throttle.
            EnsureAuthFromKv(dataDir);
            if (!IsOn(dataDir))
            {
                status = 404;
                return null;
            }
            string code;
            string machine;
            string expires;
            ReadAuth(dataDir, out code, out machine, out expires);
            // The licence passed IsOn but its fields are unusable, so the cached copy is returned
            // with status 0.
            if (!IsRealCode(code) || machine.Length == 0)
            {
                return fv;
            }
            // Example: barcode "6901234567" gives "/img?b=6901234567", which GetBytes appends to
            // each host URL.
            string path = "/img?b=" + Uri.EscapeDataString(bc);
            byte[] data = null;
            bool acquired = false;
            bool scanLane = (mode == ModeScan);
            SemaphoreSlim mySlots = scanLane ? ScanSlots : CloudSlots;
            // The scan counter goes up before waiting for a slot, so ScanBusy includes scan
            // requests still queued.
            if (scanLane)
            {
                Interlocked.Increment(ref _scanBusy);
            }
            try
            {
                // Up to 75 polls of 200 ms; non-scan callers stop early once the breaker opens
                // instead of queuing for the full 15 seconds.
                for (int wait = 0; wait < CloudSlotWaitMs; wait += 200)
                {
                    if (mySlots.Wait(200))
                    {
                        acquired = true;
                        break;
                    }
                    if (mode != ModeScan && CloudPaused())
                    {
                        break; // 断网期：别再等满 15s 去排队
                    }
                }
                if (!acquired)
                {
                    status = 0;
                    return fv;
                }
                try
                {
                    bool probe = false;
                    int gen = 0;
                    // Scan requests skip BreakerEnter and report only successes, so they can close
                    // an open breaker but their failures never count toward tripping it.
                    bool useBreaker = mode != ModeScan;
                    if (useBreaker && !BreakerEnter(out probe, out gen))
                    {
                        status = 0;
                        return fv;
                    }
                    bool broke = false;
                    try
                    {
                        int timeout;
                        switch (mode)
                        {
                            case ModeQueue:
                                timeout = 5000;
                                break;
                            case ModeNormal:
                                timeout = 3000;
                                break;
                            default:
                                timeout = 10000;
                                break;
                        }
                        // With a cached copy the request is conditional on the recorded
                        // Last-Modified, or the file time if none; this must be set on the same
                        // thread just before GetBytes, which reads it inside GetBytesCloud.
                        _reqIms = fv != null ? UpstreamLm(dataDir, bc, null, true) : 0L;
                        _respLm = 0;
                        data = GetBytes(path, code, machine, timeout, out status);
                        // On 403 the licence is re-synced from kv.json, and the request is
                        // repeated once, only when the code actually changed.
                        if (status == 403)
                        {
                            string oldCode = code;
                            EnsureAuthFromKv(dataDir);
                            ReadAuth(dataDir, out code, out machine, out expires);
                            if (IsRealCode(code) && machine.Length > 0
                                && !string.Equals(code, oldCode, StringComparison.Ordinal))
                            {
                                // 授权已更新：用新授权再问一次
                                data = GetBytes(path, code, machine, timeout, out status);
                            }
                        }
                        // Only no answer or a 5xx counts as a broken connection; 403, 404 and 304
                        // prove the server is reachable.
                        bool broken = (status == 0 || status >= 500);
                        if (useBreaker)
                        {
                            BreakerResult(!broken, probe, gen);
                        }
                        else if (!broken)
                        {
                            BreakerResult(true, false, gen);
                        }
                        // Set only after the result is reported; if anything throws earlier, the
                        // finally frees the probe slot through BreakerCancel.
                        broke = true;
                    }
                    finally
                    {
                        if (!broke && useBreaker)
                        {
                            BreakerCancel(probe);
                        }
                    }
                }
                finally
                {
                    mySlots.Release();
                }
            }
            finally
            {
                if (scanLane)
                {
                    Interlocked.Decrement(ref _scanBusy);
                }
            }
            // The thread-statics are copied and cleared so that later unrelated requests on this
            // thread do not send a stale If-Modified-Since.
            long reqIms = _reqIms;
            long srvLm = _respLm;
            _reqIms = 0;
            _respLm = 0;
            // An empty array is the 304 marker from GetBytesCloud or ReadYunResponse: the cached
            // image stays, and the confirmed version is the server's Last-Modified or the value
            // that was sent. Without a local copy null is returned with status 304.
            if (data != null && data.Length == 0)
            {
                // 上游说「没变」：继续用本机那张
                if (fv != null)
                {
                    MarkFetched(bc);
                    if (status == 304)
                    {
                        RevalNote(dataDir, bc, srvLm > 0 ? srvLm : reqIms, DateTime.UtcNow.Ticks);
                    }
                }
                return fv;
            }
            // Anything that is not a JPEG of 32 bytes to 2 MiB (2,097,152 bytes) is treated as no
            // image; a cached copy is never deleted or replaced here.
            if (data == null || data.Length < 32 || data[0] != 0xFF || data[1] != 0xD8
                || data.Length > 2097152)
            {
                // 取图没收到：不删本机缓存
                if (fv != null)
                {
                    return fv;
                }
                // Only a 404 without a local copy is remembered for 12 hours on disk; other
                // failures (status 0, 403, 5xx or a bad body) get only the 60-second cooldown.
                if (status == 404)
                {
                    lock (Gate)
                    {
                        EnsureMissLoadedLocked(dataDir);
                        AddMissLocked(dataDir, bc);
                    }
                }
                else
                {
                    MarkTempMiss(bc); // 瞬时失败：记短记性
                }
                return null;
            }
            // A new image is written, its version is recorded as the server's Last-Modified or the
            // current time, and the fetch is stamped.
            WriteCache(dataDir, bc, data);
            RevalNote(dataDir, bc, srvLm > 0 ? srvLm : ToUnix(DateTime.UtcNow), DateTime.UtcNow.Ticks);
            MarkFetched(bc);
            return data;
        }

        // 依次尝试各主机，上次应答的主机优先
        private static byte[] GetBytes(string path, string code, string machine, int timeoutMs, out int status)
        {
            // Tries the last host that answered first, then the rest of Hosts in order without
            // repeating it. Example: with one host and nothing remembered the order is just that
            // host; once it answers, it becomes Remembered.
            status = 0;
            string[] hosts = Hosts;
            List<string> order = new List<string>(hosts.Length + 1);
            string rem = Remembered;
            if (!string.IsNullOrEmpty(rem))
            {
                order.Add(rem);
            }
            for (int i = 0; i < hosts.Length; i++)
            {
                if (!string.Equals(hosts[i], rem, StringComparison.OrdinalIgnoreCase))
                {
                    order.Add(hosts[i]);
                }
            }
            for (int i = 0; i < order.Count; i++)
            {
                string host = order[i];
                int st;
                bool canSwitch;
                byte[] data = GetBytesCloud(host + path, code, machine, HostTimeout(host, timeoutMs), out st, out canSwitch);
                // Any HTTP status, including 403, 404 and 5xx, counts as an answer and ends the
                // loop, so another host is tried only after a network-level failure.
                if (st != 0)
                {
                    Remembered = host; // answered (incl. 404) → prefer on the next request
                    status = st;
                    return data;
                }
                // An unreachable host is forgotten so the next call does not try it first.
                if (string.Equals(Remembered, host, StringComparison.OrdinalIgnoreCase))
                {
                    Remembered = "";
                }
                // Timeouts and other failures GetBytesCloud marks as not switchable end the search
                // without trying the remaining hosts.
                if (!canSwitch)
                {
                    status = 0;
                    return null; // 不可切换的失败：不再试其他主机
                }
            }
            status = 0;
            return null;
        }

        // One host. status=0 = unreachable/timeout(network), >0 = HTTP
        private static byte[] GetBytesCloud(string url, string code, string machine, int timeoutMs, out int status, out bool canSwitch)
        {
            // In test mode no cloud request is made; the result is status 0 with no host switch.
            if (TestMode.On)
            {
                // 测试模式不连云端
                status = 0;
                canSwitch = false;
                return null;
            }
            status = 0;
            canSwitch = false;
            if (timeoutMs <= 0)
            {
                timeoutMs = 3000;
            }
            Uri originalUri;
            try
            {
                originalUri = new Uri(url);
            }
            catch
            {
                canSwitch = true;
                return null; // URL 无效：换下一台主机
            }
            // The original host, including a non-default port, is kept for the Host header when
            // the URL is rewritten to an IP.
            string originalHost = originalUri.IsDefaultPort
                ? originalUri.Host
                : originalUri.Host + ":" + originalUri.Port;
            // Resolution goes through DnsCache; a failed lookup lets GetBytes move on to the next
            // host.
            IPAddress resolved = ResolveCloudHost(originalUri.Host);
            if (resolved == null)
            {
                canSwitch = true;
                return null;
            }
            string requestUrl = url;
            // Only http URLs with a DNS name are rewritten to the resolved address; https URLs
            // keep their host name, so for them the lookup result is used only to decide whether
            // the host is reachable.
            if (originalUri.HostNameType == UriHostNameType.Dns
                && string.Equals(originalUri.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                UriBuilder directIp = new UriBuilder(originalUri);
                // IPv6 literals need brackets inside a URL host.
                directIp.Host = resolved.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? "[" + resolved + "]" : resolved.ToString();
                requestUrl = directIp.Uri.AbsoluteUri;
            }
            // A second attempt happens only after a keep-alive or closed-connection failure on the
            // first.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                HttpWebRequest req;
                try
                {
                    req = (HttpWebRequest)WebRequest.Create(requestUrl);
                }
                catch
                {
                    canSwitch = true;
                    return null;
                }
                if (!string.Equals(requestUrl, url, StringComparison.Ordinal))
                {
                    // 直连解析出的 IP，Host 头保留原域名
                    try
                    {
                        // The Host header is set only when the URL was rewritten, so the server
                        // still sees the original name.
                        req.Host = originalHost;
                    }
                    catch
                    {
                    }
                }
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // 直连服务器，不走系统代理
                req.Proxy = null;
                req.KeepAlive = true;
                // A named connection group keeps these pooled connections apart from other
                // requests to the same endpoint; the limit of 4 equals the CloudSlots count.
                req.ConnectionGroupName = "torrelor-yun";
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                try
                {
                    ServicePoint sp = req.ServicePoint;
                    sp.ConnectionLimit = 4;
                    sp.MaxIdleTime = 4000; // 空闲 4s 回收连接
                    sp.Expect100Continue = false;
                }
                catch
                {
                }
                if (!string.IsNullOrEmpty(code))
                {
                    req.Headers["X-Torrelor-Yun"] = code;
                }
                if (!string.IsNullOrEmpty(machine))
                {
                    req.Headers["X-Torrelor-Machine"] = machine;
                }
                // _reqIms was set by Fetch on this same thread; 0 means unconditional.
                if (_reqIms > 0)
                {
                    // 只在对「上游这一版」有把握时才问（缓存来自上游 Last-Modified）
                    try
                    {
                        // HttpWebRequest.IfModifiedSince takes a local DateTime, so the UTC epoch
                        // value is converted first.
                        req.IfModifiedSince = Epoch.AddSeconds(_reqIms).ToLocalTime();
                    }
                    catch
                    {
                    }
                }
                Interlocked.Increment(ref _cloudSent);
                try
                {
                    System.IAsyncResult ar = req.BeginGetResponse(null, null);
                    // The wait adds 400 ms to the request timeout as a hard bound; on expiry the
                    // request is aborted and any late response closed so its connection is
                    // released.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs + 400))
                    {
                        // 超时：中止请求
                        try
                        {
                            req.Abort();
                        }
                        catch
                        {
                        }
                        try
                        {
                            WebResponse late = req.EndGetResponse(ar);
                            if (late != null)
                            {
                                late.Close();
                            }
                        }
                        catch
                        {
                        }
                        status = 0;
                        return null;
                    }
                    // Error statuses from HttpWebRequest arrive as a WebException carrying the
                    // response, handled below; ReadYunResponse handles what arrives normally.
                    WebResponse resp = req.EndGetResponse(ar);
                    byte[] ok = ReadYunResponse(resp, out status);
                    return ok;
                }
                catch (WebException wex)
                {
                    HttpWebResponse fail = wex.Response as HttpWebResponse;
                    if (fail != null)
                    {
                        status = (int)fail.StatusCode;
                        // A 304 returns the empty-array marker along with the server's
                        // Last-Modified, whichever of the two paths delivers it.
                        if (status == 304)
                        {
                            try
                            {
                                _respLm = ParseHttpDate(fail.Headers["Last-Modified"]);
                            }
                            catch
                            {
                            }
                        }
                        try
                        {
                            fail.Close();
                        }
                        catch
                        {
                        }
                        if (status == 304)
                        {
                            return new byte[0]; // 上游说「没变」→ 继续用本机那张
                        }
                        return null;
                    }
                    // No response object means a network-level failure, reported as status 0.
                    status = 0;
                    // NameResolutionFailure / ConnectFailure：这台主机连不上，可换下一台
                    if (wex.Status == WebExceptionStatus.NameResolutionFailure
                        || wex.Status == WebExceptionStatus.ConnectFailure)
                    {
                        canSwitch = true;
                        return null;
                    }
                    // 第一次撞上复用连接被对端关掉 → 开新连接再试一次。
                    if (attempt == 0 && (wex.Status == WebExceptionStatus.KeepAliveFailure
                        || wex.Status == WebExceptionStatus.ConnectionClosed))
                    {
                        continue;
                    }
                    return null;
                }
                catch
                {
                    // Non-web exceptions end with status 0 and no host switch.
                    status = 0;
                    return null;
                }
            }
            return null;
        }

        // --test：只允许打本机/私网受控端口的 yun-img
        private static bool TestPeerUrl(string url)
        {
            // Test-mode filter for LAN URLs: http only, a test-allowed port (80 when none is
            // given), the /api/yun-img path, and a literal loopback, 10.x, 192.168.x or 172.16–31
            // IPv4 address.
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                return false;
            }
            if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!TestMode.PeerPortOk(u.Port))
            {
                return false;
            }
            if (u.AbsolutePath.IndexOf("/api/yun-img", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(u.Host, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] b4 = ip.GetAddressBytes();
            return IPAddress.IsLoopback(ip)
                || b4[0] == 10
                || (b4[0] == 192 && b4[1] == 168)
                || (b4[0] == 172 && b4[1] >= 16 && b4[1] <= 31);
        }

        /// <summary>
        /// One synchronous request with no host ordering, breaker, slot or retry, used for LAN
        /// peers; in test mode only URLs accepted by TestPeerUrl go out.
        /// </summary>
        private static byte[] GetBytesOne(string url, string code, string machine, int timeoutMs, out int status)
        {
            if (TestMode.On && !TestPeerUrl(url))
            {
                status = 0;
                return null;
            }
            status = 0;
            HttpWebRequest req = null;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // A non-positive timeout becomes 3000 ms for both the connect and read phases.
                req.Timeout = timeoutMs > 0 ? timeoutMs : 3000;
                req.ReadWriteTimeout = timeoutMs > 0 ? timeoutMs : 3000;
                req.Proxy = null;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                if (!string.IsNullOrEmpty(code))
                {
                    req.Headers["X-Torrelor-Yun"] = code;
                }
                if (!string.IsNullOrEmpty(machine))
                {
                    req.Headers["X-Torrelor-Machine"] = machine;
                }
                // _reqIms is set by GetLanJpeg on this thread and is 0 unless a trusted upstream
                // Last-Modified is recorded.
                if (_reqIms > 0)
                {
                    try
                    {
                        req.IfModifiedSince = Epoch.AddSeconds(_reqIms).ToLocalTime();
                    }
                    catch
                    {
                    }
                }
                return ReadYunResponse(req.GetResponse(), out status);
            }
            catch (WebException wex)
            {
                // The request is aborted on any failure so its connection is not left open.
                if (req != null)
                {
                    try
                    {
                        req.Abort();
                    }
                    catch
                    {
                    }
                }
                HttpWebResponse fail = wex.Response as HttpWebResponse;
                if (fail != null)
                {
                    status = (int)fail.StatusCode;
                    if (status == 304)
                    {
                        try
                        {
                            _respLm = ParseHttpDate(fail.Headers["Last-Modified"]);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        fail.Close();
                    }
                    catch
                    {
                    }
                    // As on the cloud path, a 304 becomes the empty-array marker and other error
                    // statuses become null.
                    if (status == 304)
                    {
                        return new byte[0];
                    }
                    return null;
                }
                // Without a response the status stays 0 (no answer).
                return null;
            }
            catch
            {
                if (req != null)
                {
                    try
                    {
                        req.Abort();
                    }
                    catch
                    {
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Reads one HTTP response: the status is set only once a stream is obtained, Last-Modified
        /// goes into _respLm (0 when missing or unparseable), 304 gives the empty-array marker and
        /// other non-2xx statuses give null. The response is always closed.
        /// </summary>
        private static byte[] ReadYunResponse(WebResponse response, out int status)
        {
            status = 0;
            HttpWebResponse http = response as HttpWebResponse;
            if (http == null)
            {
                return null;
            }
            try
            {
                using (Stream stream = http.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    status = (int)http.StatusCode;
                    try
                    {
                        _respLm = ParseHttpDate(http.Headers["Last-Modified"]);
                    }
                    catch
                    {
                        _respLm = 0;
                    }
                    if (status == 304)
                    {
                        return new byte[0]; // 标记：上游说没变（调用方保留本机那张）
                    }
                    if (status < 200 || status >= 300)
                    {
                        return null;
                    }
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[4096];
                    int n;
                    int total = 0;
                    // The body is read in 4 KB chunks and abandoned once it passes 2 MiB, so an
                    // oversized answer is never held whole in memory.
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        if (total > 2097152)
                        {
                            return null; // 异常超大回应直接放弃
                        }
                        ms.Write(buf, 0, n);
                    }
                    return ms.ToArray();
                }
            }
            finally
            {
                try
                {
                    http.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mutable record kept in RevalMap and updated in place: Lm is upstream Last-Modified in
        /// Unix seconds (0 when unknown) and Checked is the UTC ticks of the last check.
        /// </summary>
        private sealed class RevalRec
        {
            public long Lm;
            public long Checked;
        }
    }
}

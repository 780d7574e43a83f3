/*
 * Runs a small, pausable background fetch of product images for a batch of barcodes. Add filters a
 * comma-separated list, pushes the survivors onto the front of a shared linked list and starts the
 * worker threads the first time there is work. Each worker takes from the front, briefly yields
 * while the host is scanning, takes a slot from the shared YunDlGate semaphore, fetches the image
 * and hands it to OnGot. All queue state and counters are guarded by the Gate monitor, and workers
 * sleep on it until Add or a finishing worker pulses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// 进程级浏览拉图队列：批量入队的码由 2 条常驻 worker 拉取，新入队的排在最前；
    /// 可随时暂停并清队。Add 返回本次实际新入队条数。
    /// </summary>
    internal static class YunBrowseQueue
    {
        public const int MaxRunning = 2;
        public const int MaxQueued = 40;
        /// <summary>worker 条数：与 MaxRunning 一致。</summary>
        private const int Workers = 2;
        /// <summary>失败码记忆保留时长。</summary>
        private const long FailTtlTicks = 2L * TimeSpan.TicksPerMinute;
        /// <summary>宿主扫码占位时本条让路等待；约 3 秒后忽略（避免饿死）。</summary>
        private const int YieldToScanMs = 3000;

        /// <summary>拉图成功回调：收银端据此把图字节灌进自己的内存缓存。</summary>
        internal static Action<string, byte[]> OnGot;

        private static readonly object Gate = new object();
        private static readonly LinkedList<string> Queue = new LinkedList<string>();
        /// <summary>
        /// Holds every code that is queued or being fetched, so the same code is never in flight
        /// twice; it is matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> Pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a code to the UTC ticks of its last failed fetch, so Add skips that code for
        /// FailTtlTicks.
        /// </summary>
        private static readonly Dictionary<string, long> FailAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static string _dataDir = "";
        /// <summary>
        /// Starts paused: workers do nothing until the first Add clears it, and Stop sets it again.
        /// </summary>
        private static bool _paused = true;
        private static bool _started;
        private static int _running;
        private static int _peak;
        private static int _added, _drop, _got, _no, _fail, _stops, _cut;

        /// <summary>批量入队（逗号分隔 csv）。返回本次实际新入队条数。</summary>
        public static int Add(string dataDir, string csv)
        {
            if (string.IsNullOrEmpty(dataDir) || string.IsNullOrEmpty(csv)) return 0;
            bool ok;
            try { ok = CanPull(dataDir); } catch { ok = false; }
            if (!ok) return 0;
            var cand = new List<string>();
            string[] parts = csv.Split(new char[] { ',' });
            long now = DateTime.UtcNow.Ticks;
            // Scanning stops once MaxQueued distinct candidates are collected, so extra entries in
            // a long list are ignored.
            for (int i = 0; i < parts.Length && cand.Count < MaxQueued; i++)
            {
                string bc = YunImg.NormBarcode(parts[i]);
                if (bc.Length == 0) continue;
                if (cand.Contains(bc)) continue;
                lock (Gate)
                {
                    // This `continue` leaves the lock normally, because `lock` releases on every
                    // exit path.
                    if (Pending.Contains(bc)) continue;
                    long at;
                    if (FailAt.TryGetValue(bc, out at))
                    {
                        if (now - at < FailTtlTicks) continue;
                        // An expired failure mark is removed so the code can be tried again.
                        FailAt.Remove(bc);
                    }
                }
                bool has;
                try { has = HasLocal(dataDir, bc) || KnownMissing(dataDir, bc); }
                catch { has = true; }
                if (has) continue;
                cand.Add(bc);
            }
            int added = 0;
            lock (Gate)
            {
                _dataDir = dataDir;
                _paused = false;
                // Walking backwards with AddFirst keeps the list order at the front. With "A,B,C"
                // and queue [X], the result is A,B,C,X.
                for (int i = cand.Count - 1; i >= 0; i--)
                {
                    string bc = cand[i];
                    // Pending is checked again because another Add may have queued the same code
                    // between the first lock and this one.
                    if (Pending.Contains(bc)) continue;
                    Pending.Add(bc);
                    Queue.AddFirst(bc);
                    added++;
                    _added++;
                }
                // Trimming removes from the tail, so older entries give way to the newest batch.
                // Dropped codes leave Pending so a later Add can queue them again.
                while (Queue.Count > MaxQueued)
                {
                    string dead = Queue.Last.Value;
                    Queue.RemoveLast();
                    Pending.Remove(dead);
                    _drop++;
                }
                // Threads are started once only, and only when there is something to do.
                if (!_started && Queue.Count > 0)
                {
                    _started = true;
                    for (int i = 0; i < Workers; i++)
                    {
                        var t = new Thread(Loop);
                        t.IsBackground = true;
                        t.Priority = ThreadPriority.BelowNormal;
                        t.Name = "yun-browse";
                        t.Start();
                    }
                }
                // Wakes every waiting worker, since the pause flag and the queue have both
                // changed.
                Monitor.PulseAll(Gate);
            }
            return added;
        }

        /// <summary>立即停：暂停消费并清队（模块关闭 / 停止）。在途的做完。</summary>
        public static void Stop()
        {
            lock (Gate)
            {
                _stops++;
                _paused = true;
                // Only queued codes are released. Codes already being fetched stay in Pending
                // until their worker finishes.
                foreach (string s in Queue) Pending.Remove(s);
                _cut += Queue.Count;
                Queue.Clear();
            }
        }

        private static void Loop()
        {
            for (;;)
            {
                string barcode;
                string dataDir;
                lock (Gate)
                {
                    while (_paused || Queue.Count == 0 || _running >= MaxRunning) Monitor.Wait(Gate);
                    barcode = Queue.First.Value;
                    Queue.RemoveFirst();
                    _running++;
                    if (_running > _peak) _peak = _running;
                    // The data directory is copied now because a later Add may overwrite _dataDir.
                    dataDir = _dataDir;
                }

                int outcome = -1;
                byte[] got = null;
                try
                {
                    // Polls every 200 ms, at most 15 times, then proceeds even if the host is
                    // still scanning.
                    for (int waited = 0; waited < YieldToScanMs; waited += 200)
                    {
                        int busy;
                        try { busy = HostScanBusy(); } catch { busy = 0; }
                        if (busy <= 0) break;
                        Thread.Sleep(200);
                    }
                    bool paused;
                    lock (Gate) { paused = _paused; }
                    bool has;
                    // A failed local check counts as present, so nothing is fetched for that code.
                    try { has = HasLocal(dataDir, barcode); } catch { has = true; }
                    bool canPull;
                    try { canPull = !paused && !has && CanPull(dataDir); } catch { canPull = false; }
                    // When the pull is skipped, outcome stays -1. No counter or failure mark
                    // changes; only Pending is cleared below.
                    if (canPull)
                    {
                        YunDlGate.Slots.Wait();
                        try
                        {
                            bool paused2;
                            // The pause flag is read again after acquiring the semaphore, because
                            // the wait may have been long enough for Stop to be called.
                            lock (Gate) { paused2 = _paused; }
                            if (!paused2)
                            {
                                byte[] bytes = FetchOne(dataDir, barcode);
                                // FetchOne reports failure as null and "no image" as an empty
                                // array, so length separates 404 from success.
                                if (bytes == null) { outcome = 0; }
                                else if (bytes.Length == 0) outcome = 404;
                                else { outcome = 200; got = bytes; }
                            }
                        }
                        finally { YunDlGate.Slots.Release(); }
                    }
                }
                catch { outcome = 0; }

                // The callback runs outside the lock so a slow receiver cannot hold up other
                // workers. Its exceptions are swallowed so the worker loop keeps running.
                if (outcome == 200 && got != null)
                {
                    try { var o = OnGot; if (o != null) o(barcode, got); } catch { }
                }

                lock (Gate)
                {
                    _running--;
                    Pending.Remove(barcode);
                    if (outcome == 200) _got++;
                    else if (outcome == 404) _no++;
                    else if (outcome == 0)
                    {
                        _fail++;
                        // When the map reaches 5000 entries it is cleared wholesale, which bounds
                        // memory at the cost of forgetting recent failures.
                        if (FailAt.Count >= 5000) FailAt.Clear();
                        FailAt[barcode] = DateTime.UtcNow.Ticks;
                    }
                    // Pulses so workers blocked by the MaxRunning limit can take the next code.
                    Monitor.PulseAll(Gate);
                }
            }
        }

        public static string StatsJson()
        {
            var sb = new StringBuilder();
            // The counters are read under one lock, so the JSON is a consistent snapshot.
            lock (Gate)
            {
                sb.Append("{\"paused\":").Append(_paused ? "true" : "false");
                sb.Append(",\"queued\":").Append(Queue.Count);
                sb.Append(",\"running\":").Append(_running);
                sb.Append(",\"peak\":").Append(_peak);
                sb.Append(",\"added\":").Append(_added);
                sb.Append(",\"drop\":").Append(_drop);
                sb.Append(",\"got\":").Append(_got);
                sb.Append(",\"no\":").Append(_no);
                sb.Append(",\"fail\":").Append(_fail);
                sb.Append(",\"stops\":").Append(_stops);
                sb.Append(",\"cut\":").Append(_cut);
                sb.Append('}');
            }
            return sb.ToString();
        }

        // ---------------- 网络层（测试可替换）----------------
        internal static Func<string, bool> CanPull = delegate(string dataDir)
        {
            return YunPullQueue.CanPull(dataDir);
        };

        internal static Func<string, string, bool> HasLocal = delegate(string dataDir, string bc)
        {
            // If HasCache throws, the exception reaches the caller, and both callers in this file
            // treat that as present. A failing file check here only falls through to false.
            if (YunImg.HasCache(dataDir, bc)) return true;
            try
            {
                string fn = ProductImages.FileNameForBarcode(bc);
                if (fn.Length > 0 && System.IO.File.Exists(System.IO.Path.Combine(ProductImages.Dir(dataDir), fn))) return true;
            }
            catch { }
            return false;
        };
        internal static Func<string, string, bool> KnownMissing = delegate(string dataDir, string bc)
        {
            return YunImg.IsMissed(dataDir, bc);
        };
        internal static Func<int> HostScanBusy = delegate() { return YunImg.ScanBusy; };

        /// <summary>与主拉图同走 FetchShared。
        /// 200 回图片字节；404 回空数组；其他失败回 null。</summary>
        internal static Func<string, string, byte[]> FetchOne = delegate(string dataDir, string bc)
        {
            int sc;
            byte[] got = YunImg.FetchShared(dataDir, bc, YunPri.Batch, out sc);
            // Bodies shorter than 32 bytes are not accepted as images. A short body with any
            // status other than 404 becomes null and is counted as a failure.
            if (got != null && got.Length >= 32) return got;
            if (sc != 404) return null;
            return new byte[0];
        };
    }

    /// <summary>
    /// 收银端「拉图」全局并发闸：各拉图路径共用这一个信号量。
    /// </summary>
    internal static class YunDlGate
    {
        /// <summary>同时在飞的收银端图片请求上限。</summary>
        public static readonly System.Threading.SemaphoreSlim Slots = new System.Threading.SemaphoreSlim(2, 2);
    }
}

/*
 * Queues image pulls for individual barcodes in two lanes: cart jobs in Queue, and batch or
 * revalidation jobs in BatchQueue. Enqueue validates the code, checks for duplicates, recent
 * no-image results, capacity and permission, then appends the job and starts three worker threads
 * on first use. Workers take jobs through TakeLocked, with the cart lane first and each lane
 * capped at two running. Cart jobs fetch directly; other kinds go through RunBatch and the shared
 * YunDlGate semaphore. Outcomes update the counters, the one-day NoImg map and the two-minute
 * FailAt map, all guarded by Gate, and TakeFail later consumes FailAt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// 进程级拉图队列：所有拉图统一入队，3 条常驻 worker 干活（顾客单 + 选品单分流）。
    /// 优先级：顾客单先于选品单（各自上限 2 条并发）。Enqueue 返回 1/2/3/4/5/6/7（AddXxx）。
    /// </summary>
    internal static class YunPullQueue
    {
        public const int MaxRunning = 2;
        public const int MaxQueued = 200;
        public const int MaxRunningBatch = 2;
        public const int MaxQueuedBatch = 600;
        private const int Workers = 3;

        private const long NoImgTtlTicks = 1L * TimeSpan.TicksPerDay;
        private const long FailTtlTicks = 2L * TimeSpan.TicksPerMinute;
        private const int NoImgCap = 20000;
        private const int FailCap = 5000;
        /// <summary>宿主扫码占位时本条让路等待；约 3 秒后忽略（避免饿死）。</summary>
        private const int YieldToScanMs = 3000;
        private const int BatchWaitPauseMs = 60000;

        public const int KindCart = 0;
        public const int KindBatch = 1;
        public const int KindReval = 2;
        public const int KindRevalForce = 3;

        private static readonly object Gate = new object();
        private static readonly LinkedList<Job> Queue = new LinkedList<Job>();
        private static readonly LinkedList<Job> BatchQueue = new LinkedList<Job>();
        private static readonly HashSet<string> Pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a code to the UTC ticks until which a 404 is remembered. Enqueue rejects such codes
        /// as AddMissing until then.
        /// </summary>
        private static readonly Dictionary<string, long> NoImg = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds failure marks for batch jobs only. Cart failures just increment _fail.
        /// </summary>
        private static readonly Dictionary<string, long> FailAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        private static int _running;
        private static int _runningBatch;
        private static bool _started;

        private static int _enqueued, _dupDrop, _fullDrop, _missDrop, _offDrop, _haveDrop, _got, _no, _fail, _peak;
        private static int _bEnqueued, _bFull, _bGot, _bNo, _bFail, _bReval, _bPeak;

        /// <summary>拉图入队结果。</summary>
        public const int AddQueued = 1;
        public const int AddDup = 2;
        public const int AddFull = 3;
        public const int AddMissing = 4;
        public const int AddOff = 5;
        public const int AddHave = 6;
        public const int AddBad = 7;

        private sealed class Job
        {
            public string DataDir;
            public string Bc;
            public int Kind;
        }

        /// <summary>兼容旧调用：顾客单（高优先级）。</summary>
        public static int Enqueue(string dataDir, string barcode)
        {
            return Enqueue(dataDir, barcode, KindCart);
        }

        /// <summary>拉图后台任务入队；kind 非 KindCart 为选品批量（低优先级）。</summary>
        public static int Enqueue(string dataDir, string barcode, int kind)
        {
            string bc = YunImg.NormBarcode(barcode);
            // Non-standard codes are rejected before any lock or I/O, so custom codes never enter
            // either lane.
            if (bc.Length == 0 || string.IsNullOrEmpty(dataDir) || !StdBarcode.Is(bc)) return AddBad;
            // Any kind other than KindCart goes to the batch lane. An unknown value such as 7 runs
            // as a plain batch fetch.
            bool batch = kind != KindCart;
            // Revalidation applies to codes that already have a local image, which RunBatch
            // enforces. That is why the no-image memory and the known-missing check are skipped
            // for it.
            bool reval = kind == KindReval || kind == KindRevalForce;
            long now = DateTime.UtcNow.Ticks;

            // These cheap checks run first, under the lock. The slower CanPull and KnownMissing
            // calls below run outside it, and everything is re-checked before the job is
            // committed.
            lock (Gate)
            {
                if (Pending.Contains(bc)) { _dupDrop++; return AddDup; }
                long until;
                if (!reval && NoImg.TryGetValue(bc, out until))
                {
                    if (until > now) { _missDrop++; return AddMissing; }
                    // An expired no-image entry is removed, and the code proceeds.
                    NoImg.Remove(bc);
                }
                if (batch ? BatchQueue.Count >= MaxQueuedBatch : Queue.Count >= MaxQueued)
                {
                    if (batch) _bFull++; else _fullDrop++;
                    return AddFull;
                }
            }

            bool canPull;
            try { canPull = CanPull(dataDir); } catch { canPull = false; }
            if (!canPull) { lock (Gate) { _offDrop++; } return AddOff; }

            if (!reval)
            {
                bool missed;
                try { missed = KnownMissing(dataDir, bc); } catch { missed = false; }
                if (missed) { lock (Gate) { _missDrop++; } return AddMissing; }
            }

            lock (Gate)
            {
                // Repeated because another thread may have queued the code or filled the lane
                // while the lock was released.
                if (Pending.Contains(bc)) { _dupDrop++; return AddDup; }
                if (batch ? BatchQueue.Count >= MaxQueuedBatch : Queue.Count >= MaxQueued)
                {
                    if (batch) _bFull++; else _fullDrop++;
                    return AddFull;
                }
                Pending.Add(bc);
                // Clears any stale failure mark so TakeFail cannot report an old failure while a
                // new attempt is pending.
                FailAt.Remove(bc);
                var j = new Job { DataDir = dataDir, Bc = bc, Kind = kind };
                if (batch) { BatchQueue.AddLast(j); _bEnqueued++; }
                else { Queue.AddLast(j); _enqueued++; }
                if (!_started)
                {
                    _started = true;
                    for (int i = 0; i < Workers; i++)
                    {
                        var t = new Thread(Loop);
                        t.IsBackground = true;
                        t.Priority = ThreadPriority.BelowNormal;
                        t.Name = "yun-pull-peer";
                        t.Start();
                    }
                }
                Monitor.PulseAll(Gate);
            }
            return AddQueued;
        }

        public static bool IsPending(string barcode)
        {
            string bc = YunImg.NormBarcode(barcode);
            if (bc.Length == 0) return false;
            lock (Gate) { return Pending.Contains(bc); }
        }

        public static bool TakeFail(string barcode)
        {
            string bc = YunImg.NormBarcode(barcode);
            if (bc.Length == 0) return false;
            lock (Gate)
            {
                long at;
                if (!FailAt.TryGetValue(bc, out at)) return false;
                FailAt.Remove(bc);
                return DateTime.UtcNow.Ticks - at < FailTtlTicks;
            }
        }

        private static Job TakeLocked()
        {
            if (Queue.Count > 0 && _running < MaxRunning)
            {
                Job j = Queue.First.Value;
                Queue.RemoveFirst();
                _running++;
                if (_running > _peak) _peak = _running;
                return j;
            }
            if (BatchQueue.Count > 0 && _runningBatch < MaxRunningBatch)
            {
                Job j = BatchQueue.First.Value;
                BatchQueue.RemoveFirst();
                _runningBatch++;
                if (_runningBatch > _bPeak) _bPeak = _runningBatch;
                return j;
            }
            return null;
        }

        private static void Loop()
        {
            for (;;)
            {
                Job job;
                lock (Gate)
                {
                    while ((job = TakeLocked()) == null) Monitor.Wait(Gate);
                }

                bool batch = job.Kind != KindCart;
                bool reval = job.Kind == KindReval || job.Kind == KindRevalForce;
                string dataDir = job.DataDir;
                string bc = job.Bc;
                int r = 0;
                try
                {
                    // Polls every 200 ms and stops waiting after about 3 seconds even if the host
                    // is still scanning.
                    for (int waited = 0; waited < YieldToScanMs; waited += 200)
                    {
                        int busy;
                        try { busy = HostScanBusy(); } catch { busy = 0; }
                        if (busy <= 0) break;
                        Thread.Sleep(200);
                    }
                    if (batch)
                        r = RunBatch(job);
                    else
                    {
                        bool has;
                        // Unlike the browse queue, a failed local check here counts as absent, so
                        // the cart job still fetches.
                        try { has = HasLocal(dataDir, bc); } catch { has = false; }
                        bool canPull;
                        try { canPull = !has && CanPull(dataDir); } catch { canPull = false; }
                        // r takes -1 for already present, -2 for pulls not allowed, 200 for
                        // stored, and otherwise the fetch status. An exception becomes 0.
                        if (has) r = -1;
                        else if (!canPull) r = -2;
                        else r = FetchOne(dataDir, bc);
                    }
                }
                catch { r = 0; }

                lock (Gate)
                {
                    if (batch) _runningBatch--; else _running--;
                    Pending.Remove(bc);
                    if (r == 200) { if (batch) _bGot++; else _got++; }
                    else if (r == -1) { _haveDrop++; }
                    else if (r == -2) { _offDrop++; }
                    else if (reval) { _bReval++; }
                    else if (r == 404)
                    {
                        if (batch) _bNo++; else _no++;
                        // Pruning happens only when the cap is reached, so the map can reach
                        // NoImgCap before expired entries are dropped.
                        if (NoImg.Count >= NoImgCap) PruneNoImgLocked();
                        NoImg[bc] = DateTime.UtcNow.Ticks + NoImgTtlTicks;
                    }
                    else if (batch)
                    {
                        _bFail++;
                        if (FailAt.Count >= FailCap) FailAt.Clear();
                        FailAt[bc] = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        _fail++;
                    }
                    Monitor.PulseAll(Gate);
                }
            }
        }

        private static int RunBatch(Job job)
        {
            string dataDir = job.DataDir;
            string bc = job.Bc;
            bool reval = job.Kind == KindReval || job.Kind == KindRevalForce;
            bool has;
            try { has = HasLocal(dataDir, bc); } catch { has = false; }
            // A plain batch job needs the image to be absent, and a revalidation needs it present.
            // Any other combination is reported as -1, like an already-present cart job.
            if (reval != has) return -1;
            bool canPull;
            try { canPull = CanPull(dataDir); } catch { canPull = false; }
            if (!canPull) return -2;
            // Polls every 500 ms while the cloud reports paused. After 60 seconds, or 120 polls,
            // it proceeds anyway.
            for (int waited = 0; waited < BatchWaitPauseMs; waited += 500)
            {
                bool paused;
                try { paused = CloudPaused(); } catch { paused = false; }
                if (!paused) break;
                Thread.Sleep(500);
            }
            YunDlGate.Slots.Wait();
            try
            {
                if (reval)
                    return RevalOne(dataDir, bc, job.Kind == KindRevalForce) == 200 ? 200 : 0;
                // The local cache is checked again after the semaphore wait, because another path
                // may have stored the image meanwhile.
                try { has = HasLocal(dataDir, bc); } catch { has = false; }
                if (has) return -1;
                return FetchBatch(dataDir, bc);
            }
            finally { YunDlGate.Slots.Release(); }
        }

        private static void PruneNoImgLocked()
        {
            long now = DateTime.UtcNow.Ticks;
            var dead = new List<string>();
            foreach (var kv in NoImg)
                if (kv.Value <= now) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) NoImg.Remove(dead[i]);
            // If every entry is still unexpired after pruning, the whole map is cleared rather
            // than growing past the cap.
            if (NoImg.Count >= NoImgCap) NoImg.Clear();
        }

        public static void ClearNoImg()
        {
            lock (Gate)
            {
                // Also clears FailAt, so TakeFail reports nothing until new batch failures occur.
                NoImg.Clear();
                FailAt.Clear();
            }
        }

        /// <summary>
        /// Each property takes the lock, so it returns a value that is current at that moment, not
        /// one read during an update.
        /// </summary>
        public static int Running { get { lock (Gate) { return _running; } } }
        public static int RunningBatch { get { lock (Gate) { return _runningBatch; } } }
        public static int QueuedCount { get { lock (Gate) { return Queue.Count; } } }
        public static int QueuedBatchCount { get { lock (Gate) { return BatchQueue.Count; } } }

        public static string StatsJson()
        {
            var sb = new StringBuilder();
            lock (Gate)
            {
                // The top-level queue fields describe the cart lane, and the nested "batch" object
                // describes the other lane.
                sb.Append("{\"ok\":true,\"queued\":").Append(Queue.Count);
                sb.Append(",\"running\":").Append(_running);
                sb.Append(",\"peak\":").Append(_peak);
                sb.Append(",\"enqueued\":").Append(_enqueued);
                sb.Append(",\"dup\":").Append(_dupDrop);
                sb.Append(",\"full\":").Append(_fullDrop);
                sb.Append(",\"missing\":").Append(_missDrop);
                sb.Append(",\"off\":").Append(_offDrop);
                sb.Append(",\"have\":").Append(_haveDrop);
                sb.Append(",\"got\":").Append(_got);
                sb.Append(",\"no\":").Append(_no);
                sb.Append(",\"fail\":").Append(_fail);
                sb.Append(",\"noImg\":").Append(NoImg.Count);
                sb.Append(",\"batch\":{\"queued\":").Append(BatchQueue.Count);
                sb.Append(",\"running\":").Append(_runningBatch);
                sb.Append(",\"peak\":").Append(_bPeak);
                sb.Append(",\"enqueued\":").Append(_bEnqueued);
                sb.Append(",\"full\":").Append(_bFull);
                sb.Append(",\"got\":").Append(_bGot);
                sb.Append(",\"no\":").Append(_bNo);
                sb.Append(",\"fail\":").Append(_bFail);
                sb.Append(",\"reval\":").Append(_bReval);
                sb.Append(",\"failMark\":").Append(FailAt.Count);
                sb.Append("}}");
            }
            return sb.ToString();
        }

        // ---------------- 网络层（测试可替换）----------------
        /// <summary>本机允许拉图？含 kv 兜底授权。</summary>
        internal static Func<string, bool> CanPull = delegate(string dataDir)
        {
            // A directory for which IsSlaveDir is true never pulls. Otherwise it pulls if IsOn is
            // true, with one retry after loading authorization from kv; errors during that load
            // are ignored.
            if (YunImg.IsSlaveDir(dataDir)) return false;
            if (YunImg.IsOn(dataDir)) return true;
            try { YunImg.EnsureAuthFromKv(dataDir); } catch { }
            return YunImg.IsOn(dataDir);
        };

        internal static Func<string, string, bool> HasLocal = delegate(string dataDir, string bc)
        {
            return YunImg.HasCache(dataDir, bc);
        };
        internal static Func<string, string, bool> KnownMissing = delegate(string dataDir, string bc)
        {
            return YunImg.IsMissed(dataDir, bc);
        };

        internal static Func<int> HostScanBusy = delegate() { return YunImg.ScanBusy; };
        internal static Func<bool> CloudPaused = delegate() { return YunImg.CloudPaused(); };

        /// <summary>200=落库，其余为拉取状态码（404=云无图）。</summary>
        internal static Func<string, string, int> FetchOne = delegate(string dataDir, string bc)
        {
            int sc;
            byte[] got = YunImg.FetchShared(dataDir, bc, YunPri.Cart, out sc);
            // A body of 32 bytes or more counts as stored. Otherwise the raw status from
            // FetchShared is returned unchanged.
            if (got != null && got.Length >= 32) return 200;
            return sc;
        };

        internal static Func<string, string, int> FetchBatch = delegate(string dataDir, string bc)
        {
            int sc;
            byte[] got = YunImg.FetchShared(dataDir, bc, YunPri.Batch, out sc);
            if (got != null && got.Length >= 32) return 200;
            return sc;
        };

        internal static Func<string, string, bool, int> RevalOne = delegate(string dataDir, string bc, bool force)
        {
            byte[] old;
            // Only the status code is used; the previous image bytes returned through `old` are
            // discarded.
            return YunImg.Revalidate(dataDir, bc, force, YunPri.Batch, out old);
        };
    }
}

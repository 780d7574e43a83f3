/*
 * Downloads cloud product images for the barcodes this shop stocks, as a background job driven by
 * a loopback-only HTTP endpoint. A POST with a=check starts a thread that fetches the cloud
 * barcode list, keeps only the standard barcodes found in the product index, subtracts images
 * already on disk and queues the rest. A POST with a=start then runs up to two low-priority
 * workers that take barcodes from that queue, download through shared download slots and write
 * JPEGs to the cache. The workers back off while the cashier is busy, watch free disk space and
 * pause when the cloud login stops working. The current job lives in _yunAll and is swapped under
 * _yunAllGate, while its phase and counters change only under job.Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Scans the raw response bytes without a JSON parser: it finds the first "barcodes" key,
        /// then the next '[', and reads the string elements until the closing ']'. Escape sequences
        /// are stepped over but not decoded, so a value keeps its backslashes. Keys compare
        /// case-insensitively, and the first copy of a duplicate wins.
        /// </summary>
        private Dictionary<string, bool> ParseYunBarcodeSet(byte[] json)
        {
            Dictionary<string, bool> map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Null input, or input shorter than two bytes, gives an empty set rather than an
            // error.
            if (json == null || json.Length < 2) return map;
            byte[] needle = System.Text.Encoding.ASCII.GetBytes("\"barcodes\"");
            int i = YunIndexOf(json, needle);
            if (i < 0) return map;
            int p = i + needle.Length;
            while (p < json.Length && json[p] != 91) p++;
            if (p >= json.Length) return map;
            p++;
            while (p < json.Length)
            {
                while (p < json.Length && (json[p] <= 32 || json[p] == 44)) p++;
                if (p >= json.Length) return map;
                if (json[p] == 93) return map;
                // A non-string element such as a number or null is skipped up to the next comma or
                // ']' and is not collected.
                if (json[p] != 34)
                {
                    while (p < json.Length && json[p] != 44 && json[p] != 93) p++;
                    continue;
                }
                p++;
                int start = p;
                bool esc = false;
                // Finds the closing quote. A backslash sets esc, so an escaped quote such as \"
                // does not end the string.
                while (p < json.Length)
                {
                    byte c = json[p];
                    if (esc) { esc = false; p++; continue; }
                    if (c == 92) { esc = true; p++; continue; }
                    if (c == 34) break;
                    p++;
                }
                // An unterminated string ends the scan, and the barcodes collected so far are
                // still returned.
                if (p >= json.Length) return map;
                string raw = System.Text.Encoding.UTF8.GetString(json, start, p - start);
                string bc = YunImg.NormBarcode(raw);
                // Normalized values shorter than two characters are dropped.
                if (bc.Length >= 2 && !map.ContainsKey(bc)) map[bc] = true;
                p++;
            }
            return map;
        }

        /// <summary>
        /// Plain byte-by-byte search that returns the index of the first match. When pat is longer
        /// than data, last is negative and the loop never runs, so the result is -1.
        /// </summary>
        private static int YunIndexOf(byte[] data, byte[] pat)
        {
            if (data == null || pat == null || pat.Length == 0) return -1;
            int last = data.Length - pat.Length;
            for (int i = 0; i <= last; i++)
            {
                int j = 0;
                for (; j < pat.Length; j++) if (data[i + j] != pat[j]) break;
                if (j == pat.Length) return i;
            }
            return -1;
        }

        // ---------- 离线图库 ----------
        private static void YunAllNoteTraffic(string path, string method, string pathWithQuery)
        {
            // Any path shorter than eight characters cannot match the paths below, so it returns
            // early.
            if (path == null || path.Length < 8) return;
            // These are the checkout endpoints. A hit on any of them stamps _yunAllCashierAt,
            // which makes the download job back off for the next few seconds.
            bool hot = path == "/api/product"
                     || path == "/api/next-series"
                     || path == "/api/print-ticket"
                     || path == "/api/sale"
                     || path == "/api/code-check"
                     || path == "/api/next-official"
                     || (path == "/api/ingest" && method == "POST");
            // Image requests count as cashier traffic only when the query asks for the cart view.
            if (!hot && path == "/api/yun-img" && pathWithQuery != null
                && pathWithQuery.IndexOf("want=cart", StringComparison.OrdinalIgnoreCase) >= 0)
                hot = true;
            if (hot)
                Interlocked.Exchange(ref _yunAllCashierAt, DateTime.UtcNow.Ticks);
        }

        private static bool YunAllCashierBusy()
        {
            long t = Interlocked.Read(ref _yunAllCashierAt);
            // Ticks are 100 ns, so 3 * 10000000 is three seconds since the last cashier request.
            // After that window, a running scan still counts as busy.
            if (t > 0 && DateTime.UtcNow.Ticks - t < 3 * 10000000L) return true;
            return YunImg.ScanBusy > 0;
        }

        private long YunAllFreeBytes()
        {
            try
            {
                // Measures the drive that holds the data directory. A result of -1 means unknown,
                // and every disk check below skips the limit when free is negative.
                string root = Path.GetPathRoot(Path.GetFullPath(_dataDir));
                if (String.IsNullOrEmpty(root)) return -1;
                DriveInfo di = new DriveInfo(root);
                return di.AvailableFreeSpace;
            }
            catch { }
            return -1;
        }

        private long YunAllMinFreeBytes()
        {
            // The built-in minimum can only be raised. The file holds gigabytes, so "1.5" gives
            // 1.5 × 1024³ = 1610612736 bytes, and a value below YunAllMinFree is ignored.
            long min = YunAllMinFree;
            try
            {
                string f = Path.Combine(_dataDir, "yun-all-minfree.txt");
                if (File.Exists(f))
                {
                    string s = File.ReadAllText(f, Encoding.UTF8).Trim();
                    double g;
                    if (Double.TryParse(s, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out g) && g > 0)
                    {
                        long v = (long)(g * 1024.0 * 1024.0 * 1024.0);
                        if (v > min) min = v;
                    }
                }
            }
            catch { }
            return min;
        }

        private HttpRes HandleYunAll(HttpReq req, string method)
        {
            IPAddress remote = req != null ? req.RemoteIp : null;
            // Only requests from the local machine may read or drive the job. Others get 403
            // host_only.
            if (!IsLoopbackIp(remote))
                return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            // A slave data directory does not run this job; the request goes to the slave image
            // sync handler instead.
            if (YunImg.IsSlaveDir(_dataDir))
                return HandleSlaveImgSync(req, method);
            if (method == null) method = "GET";
            method = method.ToUpperInvariant();
            if (method == "GET") return YunAllStatus();
            if (method != "POST") return Json(405, "{\"ok\":false}");
            // The action comes from the "a" query value. An unknown or missing action changes
            // nothing and still returns the current status.
            string act = QueryVal(req != null ? req.Path : "", "a");
            if (act == "check") YunAllCheck();
            else if (act == "start") YunAllStart();
            else if (act == "pause") YunAllPause();
            else if (act == "resume") YunAllResume();
            else if (act == "reset") YunAllReset();
            return YunAllStatus();
        }

        private HttpRes YunAllStatus()
        {
            YunAllJob job;
            // Reads the job reference under the outer gate only, then reads its fields under
            // job.Gate, so every counter in one reply comes from the same moment.
            lock (_yunAllGate) job = _yunAll;
            bool on = false;
            try { on = YunImg.IsOn(_dataDir); } catch { }
            StringBuilder sb = new StringBuilder();
            if (job == null)
            {
                // With no job, the reply has phase "idle" and fresh disk figures.
                sb.Append("{\"ok\":true,\"phase\":\"idle\",\"on\":").Append(on ? "true" : "false");
                sb.Append(",\"free\":").Append(YunAllFreeBytes());
                sb.Append(",\"minFree\":").Append(YunAllMinFreeBytes()).Append('}');
                return Json(200, sb.ToString());
            }
            lock (job.Gate)
            {
                sb.Append("{\"ok\":true,\"phase\":").Append(PrinterBridge.JsonQuote(job.Phase));
                sb.Append(",\"on\":").Append(on ? "true" : "false");
                sb.Append(",\"error\":").Append(PrinterBridge.JsonQuote(job.Err ?? ""));
                sb.Append(",\"why\":").Append(PrinterBridge.JsonQuote(job.PauseWhy ?? ""));
                sb.Append(",\"cloud\":").Append(job.CloudN);
                sb.Append(",\"shop\":").Append(job.ShopN);
                sb.Append(",\"have\":").Append(job.HaveN);
                sb.Append(",\"need\":").Append(job.Need);
                sb.Append(",\"done\":").Append(job.Done);
                sb.Append(",\"miss\":").Append(job.Miss);
                sb.Append(",\"fail\":").Append(job.Fail);
                // "left" is the live queue length. It can grow again after a failed download is
                // put back on the queue.
                sb.Append(",\"left\":").Append(job.Todo.Count);
                // "est" is the expected download size for the whole need, not for what is left.
                sb.Append(",\"est\":").Append(job.Need * YunAllEstPer);
                sb.Append(",\"free\":").Append(job.FreeBytes);
                sb.Append(",\"minFree\":").Append(job.MinFreeBytes);
                sb.Append(",\"yield\":").Append(job.Yielding ? "true" : "false");
                sb.Append('}');
            }
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Lock order here is _yunAllGate, then job.Gate, the same as in YunAllCheck.
        /// </summary>
        private void YunAllReset()
        {
            lock (_yunAllGate)
            {
                YunAllJob j = _yunAll;
                if (j == null) return;
                lock (j.Gate)
                {
                    // A job that is checking, running or still has a live worker is kept. Only a
                    // settled job is dropped, which turns the status back to "idle".
                    if (j.Phase == "running" || j.Phase == "checking" || j.Workers > 0) return;
                }
                _yunAll = null;
            }
        }

        private void YunAllPause()
        {
            YunAllJob job;
            lock (_yunAllGate) job = _yunAll;
            if (job == null) return;
            lock (job.Gate)
            {
                // Only a running job can be paused. Workers see PauseReq at the top of their loop,
                // so a download already in flight finishes first.
                if (job.Phase != "running") return;
                job.PauseReq = true;
                job.Phase = "paused";
                job.PauseWhy = "user";
            }
        }

        private void YunAllResume()
        {
            YunAllJob job;
            lock (_yunAllGate) job = _yunAll;
            if (job == null) return;
            // The phase is only checked here. YunAllStart checks it again under the lock before
            // doing anything.
            lock (job.Gate) { if (job.Phase != "paused") return; }
            YunAllStart();
        }

        private void YunAllCheck()
        {
            YunAllJob job;
            lock (_yunAllGate)
            {
                YunAllJob cur = _yunAll;
                if (cur != null)
                {
                    lock (cur.Gate)
                    {
                        // Refuses to start a new check while a check, a run or a worker is still
                        // active. Otherwise the old job is replaced, and its counters are lost.
                        if (cur.Phase == "checking" || cur.Phase == "running" || cur.Workers > 0) return;
                    }
                }
                job = new YunAllJob();
                job.Phase = "checking";
                job.StartedAt = DateTime.UtcNow.Ticks;
                // The new job is published before its thread starts, so a status request sees
                // "checking" at once.
                _yunAll = job;
            }
            Thread th = new Thread(delegate() { YunAllRunCheck(job); });
            th.IsBackground = true;
            th.Name = "yun-all-check";
            try { th.Priority = ThreadPriority.BelowNormal; } catch { }
            try { th.Start(); }
            catch
            {
                // If the thread cannot start, the job is marked failed rather than left showing
                // "checking" forever.
                lock (job.Gate) { job.Phase = "error"; job.Err = "thread"; }
            }
        }

        private void YunAllRunCheck(YunAllJob job)
        {
            try
            {
                // When the service looks off, it tries once to restore the login from the
                // key-value store before giving up with "off".
                if (!YunImg.IsOn(_dataDir))
                {
                    try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
                    if (!YunImg.IsOn(_dataDir))
                    {
                        YunAllFail(job, "off");
                        return;
                    }
                }
                string code, machine, hostIgnored;
                YunImg.ReadAuth(_dataDir, out code, out machine, out hostIgnored);
                if (!YunImg.IsRealCode(code) || string.IsNullOrEmpty(machine))
                {
                    YunAllFail(job, "off");
                    return;
                }
                int st;
                byte[] bj = YunAllCloudList(code, machine, out st);
                if (bj == null)
                {
                    // A 403 from the cloud means "auth". Any other failure, including a status of
                    // 0 from a network error, means "net".
                    YunAllFail(job, st == 403 ? "auth" : "net");
                    return;
                }
                Dictionary<string, bool> cloud = ParseYunBarcodeSet(bj);
                // Drops the reference to the raw list, which can be up to 64 MiB, before the long
                // index walk.
                bj = null;
                if (cloud == null) cloud = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                List<string> shop = new List<string>();
                HashSet<string> h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool ready;
                // The product index must already be built; otherwise the check fails with "index"
                // instead of waiting.
                lock (_prodIdxLock) ready = _prodIdxReady && _prodList != null;
                if (!ready)
                {
                    YunAllFail(job, "index");
                    return;
                }
                // from carries over between rounds, so each round copies at most 4000 barcodes
                // from the offset where the last one stopped.
                int from = 0;
                for (; ; )
                {
                    List<string> snap = new List<string>(4000);
                    bool done;
                    // The index lock is held only while copying a chunk. This keeps lookups from
                    // waiting long on a large catalogue.
                    lock (_prodIdxLock)
                    {
                        List<ProdLite> list = _prodList;
                        if (list == null) { done = true; }
                        else
                        {
                            int to = Math.Min(list.Count, from + 4000);
                            for (int i = from; i < to; i++)
                            {
                                ProdLite p = list[i];
                                if (p != null && !String.IsNullOrEmpty(p.Barcode))
                                    snap.Add(p.Barcode);
                            }
                            from = to;
                            done = from >= list.Count;
                        }
                    }
                    for (int j = 0; j < snap.Count; j++)
                    {
                        string bc = YunImg.NormBarcode(snap[j]);
                        if (bc.Length < 2) continue;
                        if (h.Contains(bc)) continue;
                        // Only the first copy of each standard barcode that the cloud also lists
                        // goes into shop.
                        if (!StdBarcode.Is(bc)) continue;
                        h.Add(bc);
                        if (cloud.ContainsKey(bc)) shop.Add(bc);
                    }
                    if (done) break;
                    // Sleeps 50 ms between chunks while the cashier is busy, and 1 ms otherwise.
                    Thread.Sleep(YunAllCashierBusy() ? 50 : 1);
                }
                Dictionary<string, bool> have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // Images already cached as y<barcode>.jpg in the cloud image folder, or as
                // b<barcode>.jpg among the product images, are counted as present.
                YunAllListDir(YunImg.Dir(_dataDir), 'y', have);
                YunAllListDir(ProductImages.Dir(_dataDir), 'b', have);
                long minF = YunAllMinFreeBytes();
                long free = YunAllFreeBytes();
                lock (job.Gate)
                {
                    job.CloudN = cloud.Count;
                    job.ShopN = shop.Count;
                    int have0 = 0;
                    for (int i = 0; i < shop.Count; i++)
                    {
                        if (have.ContainsKey(shop[i])) have0++;
                        else job.Todo.Enqueue(shop[i]);
                    }
                    job.HaveN = have0;
                    job.Need = job.Todo.Count;
                    job.FreeBytes = free;
                    job.MinFreeBytes = minF;
                    job.Phase = job.Need > 0 ? "ready" : "done";
                    // With known free space, the disk check flags "disk" when free minus Need ×
                    // YunAllEstPer would fall below minF. The phase still becomes "ready", and
                    // YunAllStart checks again.
                    if (job.Need > 0 && free >= 0 && (free - (long)job.Need * YunAllEstPer) < minF)
                        job.Err = "disk";
                    if (job.Phase == "done")
                        job.EndedAt = DateTime.UtcNow.Ticks;
                }
            }
            catch (Exception ex)
            {
                YunAllFail(job, "err:" + (ex.Message ?? ""));
            }
        }

        private static void YunAllListDir(string dir, char prefix, Dictionary<string, bool> have)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // For a file named y6901234567890.jpg, the stem drops its prefix letter and the
                // key becomes "6901234567890".
                foreach (string f in Directory.EnumerateFiles(dir, prefix + "*.jpg"))
                {
                    string stem = Path.GetFileNameWithoutExtension(f);
                    if (stem == null || stem.Length < 3) continue;
                    try
                    {
                        FileInfo fi = new FileInfo(f);
                        // Files under 32 bytes are treated as not downloaded, so they are fetched
                        // again.
                        if (fi.Length < 32) continue;
                    }
                    catch { continue; }
                    have[stem.Substring(1).ToLowerInvariant()] = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts the job in its final error phase. A new check is needed before anything else can
        /// run.
        /// </summary>
        private void YunAllFail(YunAllJob job, string err)
        {
            lock (job.Gate)
            {
                job.Phase = "error";
                job.Err = err ?? "";
                job.EndedAt = DateTime.UtcNow.Ticks;
            }
        }

        private void YunAllStart()
        {
            YunAllJob job;
            lock (_yunAllGate) job = _yunAll;
            if (job == null) return;
            if (!YunImg.IsOn(_dataDir))
            {
                try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
                if (!YunImg.IsOn(_dataDir))
                {
                    // When the service is off, only the error is set; the phase stays as it was,
                    // so start can be retried later.
                    lock (job.Gate) { job.Err = "off"; }
                    return;
                }
            }
            long minF = YunAllMinFreeBytes();
            long free = YunAllFreeBytes();
            int n;
            lock (job.Gate)
            {
                if (job.Phase != "ready" && job.Phase != "paused") return;
                job.FreeBytes = free;
                job.MinFreeBytes = minF;
                // The disk check here uses the current queue length, so a resumed job is judged on
                // what is left.
                long est = (long)job.Todo.Count * YunAllEstPer;
                if (free >= 0 && (free - est) < minF)
                {
                    job.Err = "disk";
                    if (job.Phase == "paused") job.PauseWhy = "disk";
                    return;
                }
                // Workers from a pause may still be running their current download. Clearing
                // PauseReq and setting "running" lets any worker that has not yet left its loop
                // carry on, and no new threads are started.
                if (job.Workers > 0)
                {
                    job.PauseReq = false;
                    job.Phase = "running";
                    job.PauseWhy = "";
                    job.Err = "";
                    return;
                }
                job.PauseReq = false;
                job.StopReq = false;
                job.Phase = "running";
                job.PauseWhy = "";
                job.Err = "";
                // Starts one or two workers: an empty or single-item queue gets one, and five
                // items get two.
                n = Math.Min(2, Math.Max(1, job.Todo.Count));
                job.Workers = n;
            }
            for (int i = 0; i < n; i++)
            {
                ThreadStart ts = new ThreadStart(delegate() { YunAllWorker(job); });
                Thread th = new Thread(ts);
                th.IsBackground = true;
                th.Name = "yun-all-w";
                try { th.Priority = ThreadPriority.Lowest; } catch { }
                try { th.Start(); }
                catch
                {
                    // A worker that fails to start is taken off the count at once. If none start,
                    // the check below marks the job as failed.
                    lock (job.Gate) { job.Workers--; }
                }
            }
            lock (job.Gate)
            {
                if (job.Workers <= 0 && job.Phase == "running")
                {
                    job.Phase = "error";
                    job.Err = "thread";
                }
            }
        }

        private void YunAllWorker(YunAllJob job)
        {
            int consErr = 0;
            long nextDiskProbe = 0;
            try
            {
                for (; ; )
                {
                    // Checked once per barcode, so a pause or stop takes effect between downloads.
                    if (job.PauseReq || job.StopReq) return;
                    if (YunAllCashierBusy())
                    {
                        job.Yielding = true;
                        // While the cashier is busy, the worker waits two seconds at a time and
                        // does nothing else.
                        Thread.Sleep(2000);
                        continue;
                    }
                    job.Yielding = false;
                    long now0 = DateTime.UtcNow.Ticks;
                    if (now0 >= nextDiskProbe)
                    {
                        // 100000000 ticks is ten seconds between disk checks. This check compares
                        // free space with the minimum only, not with the estimate.
                        nextDiskProbe = now0 + 100000000L;
                        long freeNow = YunAllFreeBytes();
                        long minNow = YunAllMinFreeBytes();
                        lock (job.Gate)
                        {
                            job.FreeBytes = freeNow;
                            job.MinFreeBytes = minNow;
                            if (freeNow >= 0 && freeNow < minNow)
                            {
                                job.PauseReq = true;
                                job.Phase = "paused";
                                job.PauseWhy = "disk";
                                job.Err = "disk";
                                return;
                            }
                        }
                    }
                    // If the service turns off mid-run, the job pauses with reason "off" and the
                    // current barcode stays queued.
                    if (!YunImg.IsOn(_dataDir))
                    {
                        lock (job.Gate)
                        {
                            job.PauseReq = true;
                            job.Phase = "paused";
                            job.PauseWhy = "off";
                            job.Err = "off";
                        }
                        return;
                    }
                    string bc;
                    lock (job.Gate)
                    {
                        if (job.Todo.Count == 0) return;
                        bc = job.Todo.Dequeue();
                    }
                    // An image that another path has already cached counts as done without any
                    // network call.
                    if (YunLocalHas(bc))
                    {
                        lock (job.Gate) { job.Done++; }
                        continue;
                    }
                    string code, machine, hostIgnored;
                    YunImg.ReadAuth(_dataDir, out code, out machine, out hostIgnored);
                    int status = 0;
                    byte[] img = null;
                    // Downloads share YunDlGate.Slots with other image fetchers. The second local
                    // check inside the slot catches an image that was written while this worker
                    // waited, and status -1 marks that case.
                    YunDlGate.Slots.Wait();
                    try
                    {
                        if (!YunLocalHas(bc))
                            img = YunAllGetImg(bc, code, machine, out status);
                        else
                            status = -1;
                    }
                    catch
                    {
                        // An exception during the fetch is treated like a network error, so the
                        // barcode is retried.
                        img = null;
                        status = 0;
                    }
                    finally
                    {
                        YunDlGate.Slots.Release();
                    }
                    if (status == -1)
                    {
                        lock (job.Gate) { job.Done++; }
                        continue;
                    }
                    // Only a body of at least 32 bytes that starts with the JPEG marker FF D8 is
                    // cached. A 200 reply with any other content goes down the retry path.
                    if (img != null && img.Length >= 32 && img[0] == 0xFF && img[1] == 0xD8)
                    {
                        if (!YunLocalHas(bc))
                            YunImg.WriteCache(_dataDir, bc, img);
                        consErr = 0;
                        lock (job.Gate) { job.Done++; }
                        Thread.Sleep(100);
                        continue;
                    }
                    // 404 and 410 mean the cloud has no image for this barcode. These are counted
                    // as misses and not retried.
                    bool miss = (status == 404 || status == 410);
                    if (miss)
                    {
                        consErr = 0;
                        lock (job.Gate) { job.Miss++; }
                        Thread.Sleep(100);
                        continue;
                    }
                    // On 403 the barcode goes back on the queue and the whole job pauses for
                    // "auth". The other worker stops at its next loop check.
                    if (status == 403)
                    {
                        lock (job.Gate)
                        {
                            job.Todo.Enqueue(bc);
                            job.PauseReq = true;
                            job.Phase = "paused";
                            job.PauseWhy = "auth";
                            job.Err = "auth";
                        }
                        return;
                    }
                    consErr++;
                    lock (job.Gate)
                    {
                        int tr;
                        // Each barcode gets three attempts in total. A failed attempt puts it at
                        // the back of the queue, and the third failure counts it as failed.
                        job.Tries.TryGetValue(bc, out tr);
                        tr++;
                        job.Tries[bc] = tr;
                        if (tr >= 3) job.Fail++;
                        else job.Todo.Enqueue(bc);
                    }
                    // Eight failures in a row trigger a 30-second back-off (300 × 100 ms), which
                    // ends early on pause or stop. A single failure waits one second.
                    if (consErr >= 8)
                    {
                        consErr = 0;
                        for (int z = 0; z < 300 && !job.PauseReq && !job.StopReq; z++)
                            Thread.Sleep(100);
                    }
                    else
                        Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception ends this worker with the message in Err. If the queue
                // is not empty, the last worker then leaves the job paused with reason "stop".
                lock (job.Gate) { job.Err = "err:" + (ex.Message ?? ""); }
            }
            finally
            {
                lock (job.Gate)
                {
                    job.Workers--;
                    // Only the last worker to exit sets the final phase. A job that is still
                    // running becomes "done" when the queue is empty, and "paused" otherwise; an
                    // earlier pause reason is kept.
                    if (job.Workers <= 0)
                    {
                        job.Workers = 0;
                        job.Yielding = false;
                        if (job.Phase == "running")
                        {
                            if (job.Todo.Count == 0) { job.Phase = "done"; job.EndedAt = DateTime.UtcNow.Ticks; }
                            else { job.Phase = "paused"; if (job.PauseWhy.Length == 0) job.PauseWhy = "stop"; }
                        }
                    }
                }
            }
        }

        private static List<string> YunAllHostOrder()
        {
            List<string> o = new List<string>();
            // The host that last gave any HTTP answer is tried first, followed by the other known
            // hosts in their listed order.
            string pref = _yunAllHost;
            if (!String.IsNullOrEmpty(pref)) o.Add(pref);
            string[] h = YunImg.Hosts;
            for (int i = 0; i < h.Length; i++)
                if (!String.Equals(h[i], pref, StringComparison.OrdinalIgnoreCase)) o.Add(h[i]);
            return o;
        }

        private static byte[] YunAllCloudList(string code, string machine, out int status)
        {
            status = 0;
            List<string> bases = YunAllHostOrder();
            for (int i = 0; i < bases.Count; i++)
            {
                bool canSw;
                int st;
                // Waits up to 20 seconds for the barcode list and accepts at most 64 MiB of it.
                byte[] body = YunAllGet(bases[i] + "/barcodes", code, machine, 20000, 64 * 1048576, out st, out canSw);
                // Any HTTP status, even an error, means the host is reachable. That host is
                // remembered and no others are tried; the body is returned only on 200.
                if (st != 0)
                {
                    _yunAllHost = bases[i];
                    status = st;
                    return st == 200 ? body : null;
                }
                // A status of 0 moves on to the next host only after a DNS or connect failure. A
                // timeout or an oversized body stops the search.
                if (!canSw) break;
            }
            return null;
        }

        private static byte[] YunAllGetImg(string bc, string code, string machine, out int status)
        {
            status = 0;
            // A non-standard barcode is reported as 404 without any request, so the worker counts
            // it as a miss.
            if (!StdBarcode.Is(bc)) { status = 404; return null; }
            List<string> bases = YunAllHostOrder();
            string path = "/img?b=" + Uri.EscapeDataString(bc);
            for (int i = 0; i < bases.Count; i++)
            {
                bool canSw;
                int st;
                // Images have a 10-second timeout and a 2 MiB limit.
                byte[] img = YunAllGet(bases[i] + path, code, machine, 10000, 2 * 1048576, out st, out canSw);
                if (st != 0)
                {
                    _yunAllHost = bases[i];
                    status = st;
                    return st == 200 ? img : null;
                }
                if (!canSw) break;
            }
            return null;
        }

        private static byte[] YunAllGet(string url, string code, string machine, int timeoutMs, int maxBytes, out int status, out bool canSwitch)
        {
            status = 0;
            canSwitch = false;
            HttpWebRequest req = null;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // The request uses no proxy and bypasses the local cache. It sends the login code
                // and machine id in custom headers only when they are not empty.
                req.Proxy = null;
                req.KeepAlive = true;
                req.ConnectionGroupName = "torrelor-yun-all";
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                if (!String.IsNullOrEmpty(code)) req.Headers["X-Torrelor-Yun"] = code;
                if (!String.IsNullOrEmpty(machine)) req.Headers["X-Torrelor-Machine"] = machine;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)res.StatusCode;
                    // A non-2xx status that the request does not throw for is returned with no
                    // body but with its status.
                    if (status < 200 || status >= 300) return null;
                    Stream s = res.GetResponseStream();
                    if (s == null) { status = 0; return null; }
                    using (s)
                    {
                        MemoryStream ms = new MemoryStream();
                        byte[] buf = new byte[8192];
                        int n, total = 0;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            // When the body exceeds maxBytes, reading stops and status becomes 0,
                            // so callers treat it as a network failure, not as a reply.
                            if (total > maxBytes) { status = 0; return null; }
                            ms.Write(buf, 0, n);
                        }
                        return ms.ToArray();
                    }
                }
            }
            catch (WebException wx)
            {
                try { if (req != null) req.Abort(); } catch { }
                HttpWebResponse hr = wx.Response as HttpWebResponse;
                // HttpWebRequest throws for error statuses such as 404, and the status is taken
                // from the attached response.
                if (hr != null)
                {
                    status = (int)hr.StatusCode;
                    try { hr.Close(); } catch { }
                    return null;
                }
                status = 0;
                // Only DNS and connect failures allow another host to be tried. Timeouts and other
                // transport errors do not.
                canSwitch = wx.Status == WebExceptionStatus.NameResolutionFailure
                         || wx.Status == WebExceptionStatus.ConnectFailure;
                return null;
            }
            catch
            {
                try { if (req != null) req.Abort(); } catch { }
                status = 0;
                return null;
            }
        }

        private void StartSlaveImgSync()
        {
            // The exchange lets only the first caller start the sync loop thread. Later calls
            // return while _slvImgRun is still 1.
            if (Interlocked.Exchange(ref _slvImgRun, 1) != 0) return;
            new Thread(SlaveImgSyncLoop) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "TORRELOR-SLAVE-IMGSYNC" }.Start();
        }
    }
}

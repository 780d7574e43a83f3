/*
 * Handles the image proxy endpoint and a batch job that fills the cloud image cache for many
 * barcodes. A GET image request is answered from the kept-image store first, then from the cloud
 * cache, the product-id image or the barcode image. When an image is missing or due for
 * revalidation, the barcode is put on YunPullQueue rather than fetched inline. Requests with
 * sync=barcodes go to the batch endpoint, which keeps jobs in _yunJobs and _yunJobLast under
 * _yunJobGate. Each job runs on a background thread that starts up to four workers, and every job
 * field is read and written under job.Gate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyraLor {

public sealed partial class HttpHost {

    // 图片代理
    HttpRes HandleYunImg(HttpReq req, string method) {
        // Every later read falls back to an empty path when the request is null, so query lookups
        // then find no parameters.
        var ip = req != null ? req.RemoteIp : null;
        string path = req != null ? req.Path : "";
        string syncQ = QueryVal(path, "sync");
        // This check runs before the method switch, so GET and POST for the batch job both reach
        // HandleYunImgBarcodes; any other sync value on a GET gets the 404 "gone" reply below.
        if (string.Equals(syncQ, "barcodes", StringComparison.OrdinalIgnoreCase))
            return HandleYunImgBarcodes(req, method);
        string m = method;
        // POST only stores cloud auth, and only from loopback. The code must pass IsRealCode and
        // machine must be non-empty, while expiresAt is saved even when empty.
        if (m == "POST") {
            if (!IsLoopbackIp(ip)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            string body = BodyText(req != null ? req.Body : null);
            string c = PrinterBridge.JsonStr(body, "code");
            string mc = PrinterBridge.JsonStr(body, "machine");
            string ex = PrinterBridge.JsonStr(body, "expiresAt");
            if (!YunImg.IsRealCode(c) || mc.Length == 0)
                return Json(400, "{\"ok\":false,\"error\":\"auth\"}");
            YunImg.SaveAuth(_dataDir, c, mc, ex);
            return Json(200, "{\"ok\":true}");
        }
        if (m != "GET") return Json(405, "{\"ok\":false}");
        // A caller that is neither loopback nor LAN is let through only on a relayed request with
        // a paired key. A null ip skips this check entirely.
        if (ip != null && !IsLoopbackIp(ip) && !IsLanIp(ip)) {
            if (req == null || !req.Relay || !KeyPaired(req))
                return Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
        }
        path = req != null ? req.Path : "";
        if (QueryVal(path, "sync").Length > 0) return Json(404, "{\"ok\":false,\"error\":\"gone\"}");
        string qc = QueryVal(path, "y");
        string qm = QueryVal(path, "m");
        string qe = QueryVal(path, "e");
        // Query form of the POST above: y, m and e save auth only from loopback with a real code,
        // and the request then goes on as a normal image lookup.
        if (qc.Length > 0 && qm.Length > 0 && IsLoopbackIp(ip) && YunImg.IsRealCode(qc))
            YunImg.SaveAuth(_dataDir, qc, qm, qe);
        // The queue statistics are loopback-only; on any other caller the qstat parameter is
        // ignored and the request falls through.
        if (QueryVal(path, "qstat") == "1" && IsLoopbackIp(ip))
            return Json(200, YunPullQueue.StatsJson());
        if (QueryVal(path, "qstat") == "2" && IsLoopbackIp(ip))
            return Json(200, YunBrowseQueue.StatsJson());
        // Auth is reloaded from the key-value store first, and any failure is ignored. The stored
        // code, machine and expiry are blanked unless the caller is loopback and the code is real,
        // but the on flag is always reported.
        if (QueryVal(path, "auth").Length > 0) {
            try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
            string rc, rm, re;
            YunImg.ReadAuth(_dataDir, out rc, out rm, out re);
            if (!YunImg.IsRealCode(rc) || !IsLoopbackIp(ip)) { rc = ""; rm = ""; re = ""; }
            bool on = YunImg.IsOn(_dataDir);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"code\":").Append(PrinterBridge.JsonQuote(rc ?? ""));
            sb.Append(",\"machine\":").Append(PrinterBridge.JsonQuote(rm ?? ""));
            sb.Append(",\"expiresAt\":").Append(PrinterBridge.JsonQuote(re ?? ""));
            sb.Append(",\"on\":").Append(on ? "true" : "false");
            sb.Append("}");
            return Json(200, sb.ToString());
        }
        // The id is reduced to ASCII letters and digits, so "ab-12/x" becomes "ab12x" before it
        // reaches ImgKeep and ProductImages.FileNameForId.
        string bc = YunImg.NormBarcode(QueryVal(path, "b"));
        string ownerQ = QueryVal(path, "id");
        StringBuilder ownB = new StringBuilder();
        for (int ow = 0; ow < ownerQ.Length; ow++) {
            char oc = ownerQ[ow];
            if ((oc >= '0' && oc <= '9') || (oc >= 'A' && oc <= 'Z') || (oc >= 'a' && oc <= 'z'))
                ownB.Append(oc);
        }
        ownerQ = ownB.ToString();
        bool yOnly = QueryVal(path, "yc") == "1";
        // 本地留存优先（yc=1 跳过）
        if (!yOnly && (bc.Length > 0 || ownerQ.Length > 0)) {
            byte[] keep = null;
            try { keep = ImgKeep.ReadOwnIfOn(_dataDir, bc, ownerQ); }
            catch { keep = null; }
            if (keep != null) {
                if (QueryVal(path, "yo") == "1")
                    return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("kept")) { CacheControl = "no-store" };
                return new HttpRes(200, "image/jpeg", keep) { CacheControl = "no-store" };
            }
        }
        // Loopback callers are treated as cloud-on without checking IsOn. Other callers reload
        // auth from the key-value store first.
        bool isLoop = IsLoopbackIp(ip);
        if (!isLoop) { try { YunImg.EnsureAuthFromKv(_dataDir); } catch { } }
        bool on2 = isLoop || YunImg.IsOn(_dataDir);
        byte[] ydata = null;
        bool cacheHit = false;
        bool yo = QueryVal(path, "yo") == "1";
        bool aq = QueryVal(path, "aq") == "1";
        bool pendPhone = false;
        // pendPhone is set only for pull=1 or rv=1. If the barcode is already pending, pendPhone
        // is true only when a cached copy exists. Otherwise, when revalidation is due, the barcode
        // is enqueued with 3 for rv or 2 for pull, and an Enqueue result of 1 or 2 sets pendPhone.
        if (!isLoop && on2 && bc.Length > 0 && !YunImg.IsSlaveDir(_dataDir)) {
            // pull 单图 / rv 后台校验：入队保底缺失或临期视为 pending（旧缓存仍可出图）
            if (QueryVal(path, "pull") == "1" || QueryVal(path, "rv") == "1") {
                bool rvQ = QueryVal(path, "rv") == "1";
                if (YunPullQueue.IsPending(bc)) {
                    pendPhone = YunImg.HasCache(_dataDir, bc);
                } else if (YunImg.RevalDue(_dataDir, bc, rvQ)) {
                    int pu;
                    try { pu = YunPullQueue.Enqueue(_dataDir, bc, rvQ ? 3 : 2); }
                    catch { pu = 0; }
                    pendPhone = (pu == 1 || pu == 2);
                }
            }
        }
        // cacheHit records whether the bytes came from the cloud cache. It decides the 304 path,
        // the yo filter and whether a background pull is queued.
        if (on2 && bc.Length > 0) {
            ydata = YunImg.ReadCache(_dataDir, bc);
            cacheHit = ydata != null && ydata.Length > 0;
        }
        // 缺图时依次读商品 id 图、云缓存、条码图
        if (ydata == null || ydata.Length == 0) {
            if (ownerQ.Length > 0)
                ydata = ProductImages.ReadFile(_dataDir, ProductImages.FileNameForId(ownerQ));
            if (ydata == null || ydata.Length == 0) {
                if (on2 && bc.Length > 0) {
                    ydata = YunImg.ReadCache(_dataDir, bc);
                    cacheHit = ydata != null && ydata.Length > 0;
                }
            }
            if (ydata == null || ydata.Length == 0) {
                if (bc.Length > 0) {
                    // An exception while reading the barcode image counts as no image.
                    try { ydata = ProductImages.ReadBarcode(_dataDir, bc); }
                    catch { ydata = null; }
                }
            }
        }
        // 非云缓存出图：yo 或购物车请求顺带入队拉取云图，不在此同步拉取
        if (!cacheHit && ydata != null && ydata.Length > 0 && !isLoop
            && on2 && bc.Length > 0 && QueryVal(path, "pull") != "1" && !YunImg.IsSlaveDir(_dataDir)) {
            // The image was served from a non-cloud source, so a cloud pull is only queued in the
            // background. This needs yo=1 or want=cart, a standard barcode and a peer that passes
            // YunCartPeerOk, and the Enqueue result is ignored.
            if (yo || string.Equals(QueryVal(path, "want"), "cart", StringComparison.OrdinalIgnoreCase)) {
                if (StdBarcode.Is(bc) && YunCartPeerOk(req)) {
                    try { YunPullQueue.Enqueue(_dataDir, bc); }
                    catch { }
                }
            }
        }
        // ?pull=1：本地缺图时入队并返回排队状态
        if (ydata == null || ydata.Length == 0) {
            // Status mapping: pending gives "queued"; a failure reported by TakeFail gives "fail"
            // with 503. Otherwise Enqueue with 1 returning 1 or 2 gives "queued", 3 gives "queued
            // busy", and 0 or an exception gives "fail" with 503. Any other result gives "not
            // found" with 404. The queued replies are 202 with aq=1 and 503 without it.
            if (!isLoop && on2 && bc.Length > 0 && QueryVal(path, "pull") == "1" && !YunImg.IsSlaveDir(_dataDir)) {
                string tag; int sc2;
                if (YunPullQueue.IsPending(bc)) { tag = "queued"; sc2 = aq ? 202 : 503; }
                else if (YunPullQueue.TakeFail(bc)) { tag = "fail"; sc2 = 503; }
                else {
                    int en;
                    try { en = YunPullQueue.Enqueue(_dataDir, bc, 1); }
                    catch { en = 0; }
                    if (en == 1 || en == 2) { tag = "queued"; sc2 = aq ? 202 : 503; }
                    else if (en == 3) { tag = "queued busy"; sc2 = aq ? 202 : 503; }
                    else if (en == 0) { tag = "fail"; sc2 = 503; }
                    else { tag = "not found"; sc2 = 404; }
                }
                return new HttpRes(sc2, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(tag)) { CacheControl = "no-store" };
            }
        }
        // ?want=cart 购物车图：本地缺失时入队（无需 pull=1），返回 404
        if (ydata == null || ydata.Length == 0) {
            // A cart request without pull always gets 404 here. The body is "queued" when Enqueue
            // returned 1 or 2, and "not found" otherwise, including when Enqueue threw.
            if (!isLoop && on2 && bc.Length > 0 && QueryVal(path, "pull") != "1"
                && string.Equals(QueryVal(path, "want"), "cart", StringComparison.OrdinalIgnoreCase)
                && !YunImg.IsSlaveDir(_dataDir) && YunCartPeerOk(req)) {
                int en;
                try { en = YunPullQueue.Enqueue(_dataDir, bc); }
                catch { en = 0; }
                return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(en == 1 || en == 2 ? "queued" : "not found")) { CacheControl = "no-store" };
            }
        }
        // With yo=1 only cloud-cache bytes may be served. Any other source is dropped, and since
        // cver stays 0 without a cache hit, the reply becomes 404.
        if (yo && !cacheHit) ydata = null;
        // When a pull or revalidation was queued for a cached image and the client sent a
        // parseable If-Modified-Since, the reply is the queued status instead of the image or a
        // 304.
        if (pendPhone) {
            if (cacheHit) {
                long ifMod = req != null ? YunImg.ParseHttpDate(req.IfModifiedSince) : 0L;
                if (ifMod > 0L)
                    return new HttpRes(aq ? 202 : 503, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("queued")) { CacheControl = "no-store" };
            }
        }
        // Only cloud-cache hits have a version. A 304 is sent when the client's If-Modified-Since
        // parses to at least that value; for example, a version of 1000 and a parsed header of
        // 1000 give 304, and 999 gives the full image.
        long cver = cacheHit ? YunImg.CacheVersion(_dataDir, bc) : 0L;
        if (cver > 0) {
            long cim = YunImg.ParseHttpDate(req != null ? req.IfModifiedSince : "");
            if (cim > 0 && cim >= cver)
                return new HttpRes(304, "image/jpeg", new byte[0]) {
                    CacheControl = "no-store",
                    LastModified = YunImg.HttpDate(cver)
                };
        }
        if (ydata == null || ydata.Length == 0)
            return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found")) { CacheControl = "no-store" };
        // Images are marked no-store, but Last-Modified still lets the client send
        // If-Modified-Since and reach the 304 path.
        var hr = new HttpRes(200, "image/jpeg", ydata);
        hr.CacheControl = "no-store";
        if (cver > 0) hr.LastModified = YunImg.HttpDate(cver);
        return hr;
    }

    /// <summary>
    /// A null request fails. The device id falls back to the d query parameter, and the peer passes
    /// when IsBlocked rejects neither the request nor that id and AllowDb accepts the request.
    /// </summary>
    bool YunCartPeerOk(HttpReq req) {
        if (req == null) return false;
        string did = req.DeviceId ?? "";
        string kind = req.DeviceKind ?? "";
        if (did.Length == 0) did = QueryVal(req.Path, "d");
        if (kind.Length == 0) kind = QueryVal(req.Path, "kind");
        if (IsBlocked(req, did)) return false;
        if (!AllowDb(req)) return false;
        return true;
    }

    /// <summary>
    /// Batch endpoint, loopback only. In a slave data directory it returns a fixed not-running
    /// status with error "slave". GET reports the job named by k, and POST starts a job once cloud
    /// auth is on, reloading it from the key-value store once if needed.
    /// </summary>
    HttpRes HandleYunImgBarcodes(HttpReq req, string method) {
        var ip = req != null ? req.RemoteIp : null;
        if (!IsLoopbackIp(ip))
            return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
        if (YunImg.IsSlaveDir(_dataDir))
            return Json(200, "{\"ok\":false,\"error\":\"slave\",\"running\":false,\"done\":0,\"miss\":0,\"total\":0}");
        string path = req != null ? req.Path : "";
        string key = QueryVal(path, "k");
        // since is 0 when missing or unparsable, and negative values are clamped to 0. It is the
        // offset into the job's Got list.
        int since = 0; int.TryParse(QueryVal(path, "since"), out since);
        if (since < 0) since = 0;
        string m = method == null ? "GET" : method.ToUpperInvariant();
        if (m == "GET")
            return YunBcJobStatus(FindYunBcJob(key), since);
        if (m != "POST")
            return Json(405, "{\"ok\":false}");
        if (!YunImg.IsOn(_dataDir)) {
            try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
            if (!YunImg.IsOn(_dataDir))
                return Json(200, "{\"ok\":false,\"error\":\"off\",\"running\":false,\"done\":0,\"miss\":0,\"total\":0}");
        }
        string body = BodyText(req != null ? req.Body : null);
        var bcs = ParseYunBarcodePost(body);
        string supCode = PrinterBridge.JsonStr(body, "supCode");
        string supName = PrinterBridge.JsonStr(body, "supName");
        string mode = PrinterBridge.JsonStr(body, "mode");
        var job = StartYunBcJob(key, bcs, supCode, supName, mode);
        return YunBcJobStatus(job, 0);
    }

    /// <summary>
    /// A null or empty key returns the most recently started or reused job, whatever its key,
    /// rather than the job stored under "".
    /// </summary>
    YunBcJob FindYunBcJob(string key) {
        lock (_yunJobGate) {
            if (!string.IsNullOrEmpty(key)) {
                YunBcJob j;
                return _yunJobs.TryGetValue(key, out j) ? j : null;
            }
            return _yunJobLast;
        }
    }

    /// <summary>
    /// Built under job.Gate so the counters match each other. ok is false only for the errors "off"
    /// and "slave", and left is Total minus Done minus Miss, clamped at 0. got returns at most 500
    /// entries starting at since: with 1200 entries and since=1000 it returns entries 1000 to 1199.
    /// The client can page using gotN.
    /// </summary>
    HttpRes YunBcJobStatus(YunBcJob job, int since) {
        var sb = new StringBuilder();
        if (job == null) {
            sb.Append("{\"ok\":true,\"none\":true,\"running\":false,\"done\":0,\"miss\":0,\"total\":0,\"have\":0,\"gotN\":0,\"got\":[]}");
            return Json(200, sb.ToString());
        }
        lock (job.Gate) {
            string err = job.Err ?? "";
            bool okFlag = err != "off" && err != "slave";
            int left = job.Total - job.Done - job.Miss;
            if (left < 0) left = 0;
            sb.Append("{\"ok\":").Append(okFlag ? "true" : "false");
            sb.Append(",\"key\":").Append(PrinterBridge.JsonQuote(job.Key ?? ""));
            sb.Append(",\"running\":").Append(job.Running ? "true" : "false");
            sb.Append(",\"checking\":").Append(job.Checking ? "true" : "false");
            sb.Append(",\"paused\":").Append(YunImg.CloudPaused() ? "true" : "false");
            sb.Append(",\"total\":").Append(job.Total);
            sb.Append(",\"done\":").Append(job.Done);
            sb.Append(",\"miss\":").Append(job.Miss);
            sb.Append(",\"have\":").Append(job.Have);
            sb.Append(",\"left\":").Append(left);
            sb.Append(",\"error\":").Append(PrinterBridge.JsonQuote(err));
            sb.Append(",\"codes\":{");
            int ci = 0;
            foreach (var p in job.Codes) {
                if (ci++ > 0) sb.Append(',');
                sb.Append('"').Append(p.Key).Append("\":").Append(p.Value);
            }
            sb.Append('}');
            sb.Append(",\"gotN\":").Append(job.Got.Count);
            sb.Append(",\"got\":[");
            int from = since < job.Got.Count ? since : job.Got.Count;
            int to = Math.Min(job.Got.Count, from + 500);
            for (int i = from; i < to; i++) {
                if (i > from) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(job.Got[i]));
            }
            sb.Append("]}");
        }
        return Json(200, sb.ToString());
    }

    /// <summary>
    /// 36,000,000,000 ticks of 100 ns is 3600 seconds, so finished jobs are kept for one hour and
    /// removed when a later job starts.
    /// </summary>
    const long QxJobKeepTicks = 36000000000L;

    /// <summary>
    /// Barcodes are normalized, deduplicated case-insensitively, and dropped when shorter than 2 or
    /// not standard. A job still running under the same key is returned as is, and the new input is
    /// ignored. A job with no barcodes and no supplier ends at once with EndedAt set and no thread.
    /// If the thread fails to start, Err becomes "thread" and the job is marked ended.
    /// </summary>
    YunBcJob StartYunBcJob(string key, List<string> bcs, string supCode, string supName, string mode) {
        if (bcs == null) bcs = new List<string>();
        if (key == null) key = "";
        var clean = new List<string>();
        var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < bcs.Count; i++) {
            string n = YunImg.NormBarcode(bcs[i]);
            if (n.Length < 2 || !StdBarcode.Is(n) || seen.ContainsKey(n)) continue;
            seen[n] = true; clean.Add(n);
        }
        YunBcJob job;
        lock (_yunJobGate) {
            YunBcJob ex;
            if (_yunJobs.TryGetValue(key, out ex) && ex.Running) {
                _yunJobLast = ex;
                return ex;
            }
            long nowT = DateTime.UtcNow.Ticks;
            var prune = new List<string>();
            foreach (var k in _yunJobs) {
                if (!k.Value.Running && k.Value.EndedAt > 0 && nowT - k.Value.EndedAt > QxJobKeepTicks)
                    prune.Add(k.Key);
            }
            for (int i = 0; i < prune.Count; i++) _yunJobs.Remove(prune[i]);
            job = new YunBcJob();
            job.Key = key;
            job.Input = clean;
            job.SupCode = (supCode ?? "").Trim();
            job.SupName = (supName ?? "").Trim();
            job.Mode = (mode ?? "").Trim().ToLowerInvariant();
            bool willRun = clean.Count > 0 || job.SupCode.Length > 0 || job.SupName.Length > 0;
            job.Running = willRun; job.Checking = job.Running;
            if (!willRun) job.EndedAt = nowT;
            _yunJobs[key] = job;
            _yunJobLast = job;
        }
        if (!job.Running) return job;
        var th = new Thread(() => { RunYunBcJob(job); });
        th.IsBackground = true;
        th.Name = "yun-batch";
        try { th.Start(); }
        catch {
            lock (job.Gate) { job.Running = false; job.Checking = false; job.Err = "thread"; job.EndedAt = DateTime.UtcNow.Ticks; }
        }
        return job;
    }

    /// <summary>
    /// Supplier code "00" or an empty code and name add nothing. Mode "ok" picks products that are
    /// not out of stock, and any other mode picks out-of-stock ones. A product's supplier must
    /// match the code or the name case-insensitively. New standard barcodes are appended to input
    /// under _prodIdxLock, and nothing is added while the index is not ready.
    /// </summary>
    void AddYunSupplierBarcodes(YunBcJob job, List<string> input) {
        string sc = job.SupCode ?? "", sn = job.SupName ?? "";
        if (sc.Length == 0 && sn.Length == 0) return;
        if (sc == "00") return;
        bool wantOut = job.Mode != "ok";
        var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < input.Count; i++) seen[input[i]] = true;
        try { EnsureProductIndex(); } catch { }
        lock (_prodIdxLock) {
            if (!_prodIdxReady || _prodList == null) return;
            var rows = _prodList;
            for (int i = 0; i < rows.Count; i++) {
                var px = rows[i];
                if (px == null) continue;
                string supx = (px.Supplier ?? "").Trim();
                if (supx.Length == 0) continue;
                bool m = (sc.Length > 0 && string.Equals(supx, sc, StringComparison.OrdinalIgnoreCase))
                    || (sn.Length > 0 && string.Equals(supx, sn, StringComparison.OrdinalIgnoreCase));
                if (!m) continue;
                if (ProdLiteIsStockout(px) != wantOut) continue;
                string bc = YunImg.NormBarcode(px.Barcode);
                if (bc.Length < 2 || seen.ContainsKey(bc)) continue;
                if (!StdBarcode.Is(bc)) continue;
                seen[bc] = true;
                input.Add(bc);
            }
        }
    }

    /// <summary>
    /// Present means a cloud cache entry, or a product barcode file of at least 32 bytes. Any
    /// exception counts as absent.
    /// </summary>
    bool YunLocalHas(string bc) {
        if (YunImg.HasCache(_dataDir, bc)) return true;
        try {
            string fn = ProductImages.FileNameForBarcode(bc);
            if (fn.Length > 0) {
                var fi = new FileInfo(Path.Combine(ProductImages.Dir(_dataDir), fn));
                if (fi.Exists && fi.Length >= 32) return true;
            }
        } catch { }
        return false;
    }

    void RunYunBcJob(YunBcJob job) {
        try {
            if (!YunImg.IsOn(_dataDir)) {
                try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
                if (!YunImg.IsOn(_dataDir)) { lock (job.Gate) job.Err = "off"; return; }
            }
            var input = job.Input ?? new List<string>();
            AddYunSupplierBarcodes(job, input);
            int have = 0;
            var todo = new List<string>();
            var reval = new List<string>();
            for (int i = 0; i < input.Count; i++) {
                if (YunLocalHas(input[i])) {
                    have++;
                    if (YunImg.RevalDue(_dataDir, input[i], false)) reval.Add(input[i]);
                }
                else todo.Add(input[i]);
            }
            lock (job.Gate) {
                job.Have = have;
                job.Total = todo.Count;
                for (int i = 0; i < todo.Count; i++) job.Todo.Enqueue(todo[i]);
                for (int i = 0; i < reval.Count; i++) job.Reval.Enqueue(reval[i]);
                job.Checking = false;
            }
            if (todo.Count == 0 && reval.Count == 0) return;
            int nw = Math.Min(4, todo.Count + reval.Count);
            using (var cd = new CountdownEvent(nw)) {
                // Each worker signals the countdown in finally, so cd.Wait returns even when a
                // worker throws.
                ThreadStart workerStart = () => {
                    try { YunBcWorker(job); }
                    catch { }
                    finally { try { cd.Signal(); } catch { } }
                };
                for (int w = 0; w < nw; w++)
                    new Thread(workerStart) { IsBackground = true, Name = "yun-batch-w" }.Start();
                cd.Wait();
            }
        }
        catch (Exception ex) { lock (job.Gate) job.Err = ex.Message ?? "err"; }
        finally {
            lock (job.Gate) {
                job.Checking = false;
                job.Running = false;
                job.EndedAt = DateTime.UtcNow.Ticks;
                job.Input = null;
            }
        }
    }

    void YunBcWorker(YunBcJob job) {
        const int QxWaitMs = 1000;
        while (true) {
            string bc;
            bool reval = false;
            lock (job.Gate) {
                if (job.Todo.Count > 0) bc = job.Todo.Dequeue();
                else if (job.Reval.Count > 0) { bc = job.Reval.Dequeue(); reval = true; }
                else break;
            }
            if (reval) {
                if (YunImg.CloudPaused()) continue;
                for (int wPull = 0; wPull < 40 && YunImg.ScanBusy > 0; wPull++) Thread.Sleep(50);
                byte[] rd = null; int rxs = -1;
                YunBatchSlots.Wait();
                try {
                    try { rxs = YunImg.Revalidate(_dataDir, bc, false, 2, out rd); }
                    catch { rxs = 0; }
                } finally { YunBatchSlots.Release(); }
                if (rxs != 200) continue;
                lock (job.Gate) { job.Total++; job.Done++; job.Got.Add(bc); }
                continue;
            }
            while (YunImg.CloudPaused()) Thread.Sleep(QxWaitMs);
            if (YunLocalHas(bc)) { lock (job.Gate) { job.Done++; job.Got.Add(bc); } continue; }
            byte[] data = null; int sc = 0;
            for (int w = 0; w < 40 && YunImg.ScanBusy > 0; w++) Thread.Sleep(50);
            YunBatchSlots.Wait();
            try {
                try { data = YunImg.FetchShared(_dataDir, bc, 2, out sc); }
                catch { data = null; sc = 0; }
            } finally { YunBatchSlots.Release(); }
            lock (job.Gate) {
                // Codes tallies 200 only for a body of at least AiqTokMax bytes; any shorter body
                // is tallied under its returned status.
                int key = data != null && data.Length >= AiqTokMax ? 200 : sc;
                int cur; job.Codes.TryGetValue(key, out cur); job.Codes[key] = cur + 1;
            }
            if (data != null && data.Length >= AiqTokMax) {
                lock (job.Gate) { job.Done++; job.Got.Add(bc); }
                continue;
            }
            // Any 4xx except 408 and 429 counts as a permanent miss: 403 is a miss, while 429 and
            // 5xx are retried.
            bool gone = sc == 404 || (sc >= 400 && sc < 500 && sc != 408 && sc != 429);
            if (gone) {
                lock (job.Gate) job.Miss++;
                continue;
            }
            // The retry count grows only while the cloud is not paused. At 12 counted failures the
            // barcode becomes a miss; before that it goes back to the end of the queue and the
            // worker sleeps QxWaitMs when paused or QxWaitFirstMs otherwise.
            bool pausedX = YunImg.CloudPaused();
            bool addedDone = false;
            lock (job.Gate) {
                int ti; job.Tries.TryGetValue(bc, out ti);
                if (!pausedX) ti++;
                job.Tries[bc] = ti;
                if (ti >= 12) { job.Miss++; addedDone = true; }
                else job.Todo.Enqueue(bc);
            }
            if (!addedDone) Thread.Sleep(pausedX ? QxWaitMs : QxWaitFirstMs);
        }
    }

    /// <summary>
    /// Keys from ParseYunBarcodeSet are kept when at least 2 characters long and deduplicated, but
    /// not normalized here. StartYunBcJob normalizes them later.
    /// </summary>
    List<string> ParseYunBarcodePost(string raw) {
        var list = new List<string>();
        var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(raw)) return list;
        var q = ParseYunBarcodeSet(Encoding.UTF8.GetBytes(raw));
        if (q != null) {
            foreach (var kv in q) {
                if (kv.Key == null || kv.Key.Length < 2 || seen.ContainsKey(kv.Key)) continue;
                seen[kv.Key] = true;
                list.Add(kv.Key);
            }
        }
        // The comma-separated "b" field is read only when the set form gave nothing. Each of its
        // parts is normalized before the length and duplicate checks.
        if (list.Count > 0) return list;
        string csv = PrinterBridge.JsonStr(raw, "b");
        if (csv.Length == 0) return list;
        foreach (var one in csv.Split(',')) {
            string n = YunImg.NormBarcode(one);
            if (n.Length < 2 || seen.ContainsKey(n)) continue;
            seen[n] = true;
            list.Add(n);
        }
        return list;
    }
}
}

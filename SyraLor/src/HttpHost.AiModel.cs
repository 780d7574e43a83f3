/*
 * Runs a background product-categorisation job and serves update packages through the HTTP host.
 * An ai-start request filters a product snapshot into a new job, which replaces any current job
 * under _aiLock, and queues AiRun on a worker. AiRun appends serialized rows and target entries to
 * the job under a lock on the job object, and AiPoll reads them back in pages by offset. When a
 * job ends, a one-shot timer drops the loaded model after a quiet spell. The update side answers
 * info and ranged file requests for loopback or paired LAN clients, and a background agent loop
 * runs every half hour or when woken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        public string BaseUrl { get; }

        // The loaded model is dropped after a quiet spell, unless a job is still running.
        private void AiArmDrop() {
            // Any earlier timer is disposed before a new one-shot timer (period InfiniteTimeSpan)
            // is armed, so each call restarts the quiet spell instead of adding a second timer.
            // Every caller shown here holds _aiLock, including the timer callback when it re-arms.
            try {
                if (_aiDropTimer != null) {
                    _aiDropTimer.Dispose();
                }
                _aiDropTimer = new System.Threading.Timer(st => {
                    lock (_aiLock) {
                        AiJob running = _aiJob;
                        // If the current job has not finished when the timer fires, the timer
                        // re-arms for another full spell and the model stays loaded.
                        if (running != null && !running.Done) {
                            AiArmDrop();
                            return;
                        }
                        // Clearing _aiJob as well means a later ai-poll for the old job id gets
                        // ai_job_gone.
                        _aiModel = null;
                        _aiJob = null;
                    }
                }, null, AiDropAfter(), Timeout.InfiniteTimeSpan);
            } catch {
            }
        }

        private static TimeSpan AiDropAfter() {
            int ms;
            // In test mode the environment value, in milliseconds, replaces the ten-minute default
            // only if it parses and is at least 1000; for example 500 falls back to ten minutes.
            if (TestMode.On && int.TryParse(Environment.GetEnvironmentVariable("TORRELOR_TEST_AI_DROP_MS"), out ms) && ms >= 1000) {
                return TimeSpan.FromMilliseconds(ms);
            }
            return TimeSpan.FromMinutes(10);
        }

        private HttpRes AiHandle(HttpReq req, string action, string method) {
            string path = req.Path ?? "";
            // Model state is copied under _aiLock so that loaded, version, memory, error and load
            // time describe the same moment; available only checks that the model file exists.
            if (action == "ai-info") {
                string modelPath = AiModelPath();
                bool available = modelPath.Length > 0 && File.Exists(modelPath);
                bool loaded;
                string version = "";
                long mem = 0L;
                string err;
                long loadMs;
                lock (_aiLock) {
                    loaded = _aiModel != null;
                    if (loaded) {
                        version = _aiModel.Version;
                        mem = _aiModel.ApproxMemory();
                    }
                    err = _aiModelErr;
                    loadMs = _aiLoadMs;
                }
                // The fixed 95 and 80 are sent as the sure and mid levels in percent; AiRow counts
                // the mid band from 0.8.
                return Json(200, "{\"ok\":true,\"available\":" + (available ? "true" : "false")
                    + ",\"loaded\":" + (loaded ? "true" : "false")
                    + ",\"version\":" + JsonQuote(version)
                    + ",\"mem\":" + mem
                    + ",\"loadMs\":" + loadMs
                    + ",\"err\":" + JsonQuote(err)
                    + ",\"sure\":" + 95
                    + ",\"mid\":" + 80 + "}");
            }
            if (action == "ai-start") {
                if (method != "POST") {
                    return Json(405, "{\"ok\":false}");
                }
                return AiStart(req);
            }
            if (action == "ai-poll") {
                return AiPoll(path);
            }
            if (action == "ai-cancel") {
                // An empty or missing job id cancels whatever job is current, while a non-matching
                // id is ignored but still answers ok. Cancel is only a flag that the worker checks
                // before each product, so rows already published stay visible.
                string jobId = QueryVal(path, "job");
                lock (_aiLock) {
                    if (_aiJob != null && (jobId.Length == 0 || _aiJob.Id == jobId)) {
                        _aiJob.Cancel = true;
                    }
                }
                return Json(200, "{\"ok\":true}");
            }
            return Json(400, "{\"ok\":false,\"error\":\"action\"}");
        }

        private HttpRes AiStart(HttpReq req) {
            string path = req.Path ?? "";
            // The category is trimmed but the subcategory is not; an empty category becomes the
            // same literal that AiRow treats as unassigned, and an empty subcategory sets anySub.
            string cat = QueryVal(path, "cat").Trim();
            string sub = QueryVal(path, "sub");
            if (cat.Length == 0) {
                cat = "未分配";
            }
            bool anySub = sub.Length == 0;
            bool lite = QueryVal(path, "lite") == "1";
            string modelPath = AiModelPath();
            // A missing model file is reported with status 200 and ok:false, so the client reads
            // it from the error field.
            if (modelPath.Length == 0 || !File.Exists(modelPath)) {
                return Json(200, "{\"ok\":false,\"error\":\"ai_model_missing\"}");
            }
            List<string> knownCats;
            // known holds the categories and subcategories the client sent in the body; AiTarget
            // uses it to flag suggested targets as new.
            Dictionary<string, HashSet<string>> known = AcParseKnown(req.Body, out knownCats);
            List<ProdLite> all = AcSnapshot();
            List<ProdLite> src = new List<ProdLite>();
            // Null products are skipped and only those AcInSource accepts enter src, so Total
            // counts the filtered products, not the whole snapshot.
            for (int i = 0; i < all.Count; i++) {
                ProdLite p = all[i];
                if (p != null && AcInSource(p, cat, sub, anySub, known)) {
                    src.Add(p);
                }
            }
            all = null;
            AiJob job = new AiJob();
            // The id is the current UTC ticks in hex, a dash, then a random value below 1048576 in
            // hex.
            job.Id = DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture) + "-"
                + new Random().Next(1048576).ToString("x", CultureInfo.InvariantCulture);
            job.Cat = cat;
            job.Sub = sub;
            job.Lite = lite;
            job.Total = src.Count;
            job.StartTicks = DateTime.UtcNow.Ticks;
            job.TouchTicks = job.StartTicks;
            // Only one job is current: starting a job flags the previous one cancelled and
            // replaces it, so polls for the old id then get ai_job_gone.
            lock (_aiLock) {
                if (_aiJob != null) {
                    _aiJob.Cancel = true;
                }
                _aiJob = job;
            }
            // Queued is set before the job is enqueued so that a poll arriving before the worker
            // starts reports queued along with _haiNow.
            job.Queued = true;
            HaiEnqueue("cls", () => {
                job.Queued = false;
                // A job cancelled while still waiting ends without loading the model, yet it is
                // still marked done and re-arms the drop timer.
                if (job.Cancel) {
                    job.Err = "cancelled";
                    job.EndTicks = DateTime.UtcNow.Ticks;
                    job.Done = true;
                    lock (_aiLock) {
                        AiArmDrop();
                    }
                    return;
                }
                AiRun(job, src, known);
            });
            return Json(200, "{\"ok\":true,\"job\":" + JsonQuote(job.Id) + ",\"total\":" + job.Total + "}");
        }

        private void AiRun(AiJob job, List<ProdLite> src, Dictionary<string, HashSet<string>> known) {
            try {
                try {
                    // A knowledge-base load failure is ignored; AiRow also catches KbCatFor
                    // errors, and in that case falls back to the model.
                    KbEnsureLoaded();
                } catch {
                }
                long t0 = DateTime.UtcNow.Ticks;
                string err;
                AiCatModel model = AiGetModel(out err);
                // Ticks are 100 ns units, so dividing by 10000 gives milliseconds spent in
                // AiGetModel.
                job.LoadMs = (DateTime.UtcNow.Ticks - t0) / 10000L;
                if (model == null) {
                    // An empty error from AiGetModel is reported as ai_model_bad.
                    job.Err = err.Length > 0 ? err : "ai_model_bad";
                    return;
                }
                job.ModelVersion = model.Version;
                // One Scratch and one StringBuilder are reused for every product; each row is
                // copied to a string before the builder is cleared.
                AiCatModel.Scratch scratch = new AiCatModel.Scratch();
                StringBuilder row = new StringBuilder(512);
                List<string> batch = new List<string>(400);
                for (int i = 0; i < src.Count; i++) {
                    // Cancellation returns through the finally block, so rows published so far
                    // remain readable and Processed keeps its last batch value.
                    if (job.Cancel) {
                        job.Err = "cancelled";
                        return;
                    }
                    // Rows are published in batches of 400 under lock(job). With 1030 products,
                    // 400 rows appear when i reaches 400, 800 when i reaches 800, and the last 230
                    // after the loop. AiPoll never sees a partial batch.
                    if (i % 400 == 0 && i > 0) {
                        lock (job) {
                            job.Rows.AddRange(batch);
                            job.Processed = i;
                        }
                        batch.Clear();
                    }
                    // give way to the cashier while it is busy
                    if (i % 100 == 0 && i > 0 && CashierQuietTicks() < 30000000L) {
                        Thread.Sleep(40);
                        job.BusyWaitMs += 40L;
                    }
                    row.Length = 0;
                    AiRow(job, model, scratch, src[i], known, row);
                    batch.Add(row.ToString());
                }
                lock (job) {
                    job.Rows.AddRange(batch);
                    job.Processed = src.Count;
                }
            } catch (Exception ex) {
                // Any exception ends the job with ai_error: plus the message. The finally block
                // also runs on the early returns for a bad model or cancellation, so every path
                // sets EndTicks and Done and re-arms the drop timer.
                job.Err = "ai_error:" + ex.Message;
            } finally {
                job.EndTicks = DateTime.UtcNow.Ticks;
                job.Done = true;
                lock (_aiLock) {
                    AiArmDrop();
                }
            }
        }

        /// <summary>
        /// Returns the index of a category/subcategory pair in job.Targets and adds the pair on
        /// first sight; the key joins the two with a tab. With known = {A:{x}}, (A,x) is not
        /// missing, (A,y) is newSub, and (B,"") is newCat only, because an empty sub is never new.
        /// </summary>
        private int AiTarget(AiJob job, string cat, string sub, Dictionary<string, HashSet<string>> known, out bool missing) {
            bool newCat = !known.ContainsKey(cat);
            HashSet<string> subs;
            bool newSub = sub.Length > 0 && (newCat || !known.TryGetValue(cat, out subs) || subs == null || !subs.Contains(sub));
            // missing is computed on every call, so MissN counts products that point at an unknown
            // target, not distinct targets.
            missing = newCat || newSub;
            string key = cat + "\t" + sub;
            lock (job) {
                int idx;
                if (job.TargetIdx.TryGetValue(key, out idx)) {
                    return idx;
                }
                idx = job.Targets.Count;
                job.TargetIdx[key] = idx;
                // Targets are kept as ready-made JSON in first-seen order, and rows refer to them
                // by index; AiPoll pages them with tfrom.
                job.Targets.Add("{\"cat\":" + JsonQuote(cat) + ",\"sub\":" + JsonQuote(sub) + ",\"newCat\":" + (newCat ? "true" : "false") + ",\"newSub\":" + (newSub ? "true" : "false") + "}");
                return idx;
            }
        }

        private void AiRow(AiJob job, AiCatModel model, AiCatModel.Scratch scratch, ProdLite p, Dictionary<string, HashSet<string>> known, StringBuilder rows) {
            string cat = "";
            string sub = "";
            string reason = "";
            string source = "";
            double conf = 0d;
            double pathConf = 0d;
            bool missing = false;
            int target = -1;
            KbCat kb;
            try {
                kb = KbCatFor(p);
            } catch {
                kb = null;
            }
            // A knowledge-base category wins over the model when it is non-empty and not the
            // unassigned literal. It gets a fixed 0.99 for both confidences and is counted in KbN
            // only, never in the sure, mid or low bands.
            if (kb != null && kb.C1.Length > 0 && kb.C1 != "未分配") {
                cat = kb.C1;
                sub = kb.C2 ?? "";
                conf = 0.99;
                pathConf = 0.99;
                source = "kb";
                reason = ShellText.Tr("知识库：店员确认过", "Base: confirmado por el personal", "Base: confirmat pel personal");
                job.KbN++;
            } else {
                AiCatModel.Result res = model.Predict(p.Name ?? "", p.NameZh ?? "", p.Barcode ?? "", p.Supplier ?? "", scratch);
                cat = res.Top;
                sub = res.SubName;
                conf = res.Conf;
                // Path confidence is kept only when the model names a subcategory; otherwise it is
                // 0.
                pathConf = res.SubName.Length > 0 ? res.PathConf : 0d;
                source = "ai";
                reason = ShellText.Tr("华速 AI：", "IA TORRELOR: ", "IA TORRELOR: ") + res.Top + (res.SubName.Length > 0 ? " / " + res.SubName : "");
                // The model's top-level confidence chooses the band: from AiSureConf upward is
                // sure, from 0.8 is mid, and anything lower is low.
                if (conf >= AiSureConf) {
                    job.SureN++;
                } else if (conf >= 0.8) {
                    job.MidN++;
                } else {
                    job.LowN++;
                }
            }
            // With no category, no target is created and the row carries -1 as its target index.
            if (cat.Length > 0) {
                target = AiTarget(job, cat, sub, known, out missing);
                if (missing) {
                    job.MissN++;
                }
            }
            // Each row is a JSON array read by position: id, uid, barcode, AcName, NameZh, image,
            // current category, current sub, target index, confidence percent, a constant -1,
            // reason, price, shop stock, supplier, source, path percent. Lite mode blanks NameZh,
            // image and supplier.
            rows.Append('[').Append(p.Id);
            rows.Append(',').Append(JsonQuote(p.Uid ?? ""));
            rows.Append(',').Append(JsonQuote(p.Barcode ?? ""));
            rows.Append(',').Append(JsonQuote(AcName(p)));
            rows.Append(',').Append(JsonQuote(job.Lite ? "" : (p.NameZh ?? "")));
            string image = job.Lite ? "" : (p.Image ?? "");
            // Image values longer than 300 characters are sent as empty.
            if (image.Length > 300) {
                image = "";
            }
            rows.Append(',').Append(JsonQuote(image));
            rows.Append(',').Append(JsonQuote(p.Category ?? ""));
            rows.Append(',').Append(JsonQuote(p.Sub ?? ""));
            rows.Append(',').Append(target);
            // Percentages are floored, so 0.999 becomes 99 and the knowledge-base 0.99 becomes 99.
            rows.Append(',').Append(((int)Math.Floor(conf * 100d)).ToString(CultureInfo.InvariantCulture));
            rows.Append(",-1");
            rows.Append(',').Append(JsonQuote(reason));
            rows.Append(',').Append(NumInv(p.Price));
            rows.Append(',').Append(NumInv(p.StockShop));
            rows.Append(',').Append(JsonQuote(job.Lite ? "" : (p.Supplier ?? "")));
            rows.Append(',').Append(JsonQuote(source));
            rows.Append(',').Append(((int)Math.Floor(pathConf * 100d)).ToString(CultureInfo.InvariantCulture));
            rows.Append(']');
        }

        private HttpRes AiPoll(string path) {
            string jobId = QueryVal(path, "job");
            int from = 0;
            int tfrom = 0;
            // A failed TryParse leaves 0, so a missing or bad offset starts from the beginning;
            // negative offsets are clamped to 0.
            int.TryParse(QueryVal(path, "from"), out from);
            int.TryParse(QueryVal(path, "tfrom"), out tfrom);
            if (from < 0) {
                from = 0;
            }
            if (tfrom < 0) {
                tfrom = 0;
            }
            AiJob job;
            lock (_aiLock) {
                job = _aiJob;
            }
            // No current job, or a different id, answers ai_job_gone, as happens after a new
            // ai-start or after the drop timer clears the job.
            if (job == null || job.Id != jobId) {
                return Json(200, "{\"ok\":false,\"error\":\"ai_job_gone\"}");
            }
            job.TouchTicks = DateTime.UtcNow.Ticks;
            // Done is read before taking the job lock. AiRun adds its final batch before it sets
            // Done, so a true value here means Rows is already complete.
            bool done = job.Done;
            StringBuilder sb = new StringBuilder();
            lock (job) {
                // Each poll returns at most 3000 rows starting at from. With 7000 finished rows,
                // from=0 gives next=3000 and done false, and from=6000 gives next=7000 and done
                // true. The client keeps polling until done, even after the job itself has
                // finished.
                int next = Math.Min(job.Rows.Count, from + 3000);
                // Elapsed time runs to EndTicks once the job has ended, or to now while it is
                // running.
                long end = job.EndTicks > 0L ? job.EndTicks : DateTime.UtcNow.Ticks;
                sb.Append("{\"ok\":true,\"job\":").Append(JsonQuote(job.Id));
                sb.Append(",\"done\":").Append(done && next >= job.Rows.Count ? "true" : "false");
                sb.Append(",\"err\":").Append(JsonQuote(job.Err));
                sb.Append(",\"total\":").Append(job.Total);
                sb.Append(",\"processed\":").Append(job.Processed);
                if (job.Queued) {
                    sb.Append(",\"queued\":true,\"aiNow\":").Append(JsonQuote(_haiNow ?? ""));
                }
                sb.Append(",\"have\":").Append(job.Rows.Count);
                sb.Append(",\"next\":").Append(next);
                sb.Append(",\"ms\":").Append((end - job.StartTicks) / 10000L);
                sb.Append(",\"loadMs\":").Append(job.LoadMs);
                sb.Append(",\"busyMs\":").Append(job.BusyWaitMs);
                sb.Append(",\"version\":").Append(JsonQuote(job.ModelVersion));
                sb.Append(",\"stats\":{\"kb\":").Append(job.KbN).Append(",\"sure\":").Append(job.SureN).Append(",\"mid\":").Append(job.MidN).Append(",\"low\":").Append(job.LowN).Append(",\"missing\":").Append(job.MissN).Append('}');
                sb.Append(",\"sureConf\":").Append(95).Append(",\"midConf\":").Append(80);
                sb.Append(",\"targets\":[");
                // Targets are not capped; every entry from tfrom onward is sent, and tnext tells
                // the client where to resume.
                for (int i = tfrom; i < job.Targets.Count; i++) {
                    if (i > tfrom) {
                        sb.Append(',');
                    }
                    sb.Append(job.Targets[i]);
                }
                sb.Append("],\"tnext\":").Append(job.Targets.Count);
                sb.Append(",\"rows\":[");
                for (int i = from; i < next; i++) {
                    if (i > from) {
                        sb.Append(',');
                    }
                    sb.Append(job.Rows[i]);
                }
                sb.Append("]}");
            }
            return Json(200, sb.ToString());
        }

        private HttpRes HandleUpdate(HttpReq req, string path, string method) {
            // Loopback callers skip the LAN and pairing checks. Other callers need a LAN address,
            // a device id from the header or the d query value that IsBlocked accepts, and a
            // paired key. All callers then need AllowDb, and only GET is served.
            bool local = IsLoopbackIp(req.RemoteIp);
            if (!local) {
                IPAddress ip = req.RemoteIp;
                if (ip == null || !IsLanIp(ip)) {
                    return Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
                }
                string dev = req.DeviceId ?? "";
                if (dev.Length == 0) {
                    dev = QueryVal(req.Path, "d");
                }
                if (IsBlocked(req, dev) || !KeyPaired(req)) {
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                }
            }
            if (!AllowDb(req)) {
                return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            }
            if (method != "GET") {
                return Json(405, "{\"ok\":false}");
            }
            if (path == "/api/update/info") {
                string json = UpdateInfoJson();
                if (local) {
                    // Local callers get an agent object spliced in by removing the final closing
                    // brace, which assumes the cached JSON ends with '}'.
                    json = json.Substring(0, json.Length - 1) + ",\"agent\":{\"state\":" + JsonQuote(_updAgentState) + ",\"note\":" + JsonQuote(_updAgentNote) + ",\"role\":" + JsonQuote(HubKind()) + "}}";
                }
                return Json(200, json);
            }
            if (path == "/api/update/file") {
                return UpdateFileRes(req);
            }
            return Json(404, "{\"ok\":false}");
        }

        private string UpdateInfoJson() {
            lock (_updInfoLock) {
                long now = DateTime.UtcNow.Ticks;
                // The info JSON is cached for 50000000 ticks, which is 5 s, so frequent polls do
                // not rebuild the package list each time.
                if (_updInfoCache.Length > 0 && now - _updInfoAt < 50000000L) { // 5 s
                    return _updInfoCache;
                }
                string json;
                try {
                    json = UpdatePkg.ListJson();
                } catch {
                    // If listing fails, an empty items object is used so that the host block can
                    // still be appended.
                    json = "{\"ok\":true,\"items\":{}}";
                }
                // The host block carries the built-in version literal, this device id and the feed
                // base URL, spliced in before the final brace.
                json = json.Substring(0, json.Length - 1) + ",\"host\":{\"version\":" + JsonQuote("3.9.558.73") + ",\"deviceId\":" + JsonQuote(_deviceId) + ",\"feedUrl\":" + JsonQuote(ReleaseFeed.BaseUrl()) + "}}";
                _updInfoCache = json;
                _updInfoAt = now;
                return json;
            }
        }

        private HttpRes UpdateFileRes(HttpReq req) {
            string kind = QueryVal(req.Path, "kind");
            if (!UpdatePkg.IsKind(kind)) {
                return Json(400, "{\"ok\":false,\"error\":\"kind\"}");
            }
            UpdatePkg.Item item = UpdatePkg.Current(kind);
            if (item == null) {
                return Json(404, "{\"ok\":false,\"error\":\"no_package\"}");
            }
            // Without a Range header the whole file is sent with status 200, from byte 0 to
            // total-1.
            long total = item.Size;
            long start = 0L;
            long last = total - 1L;
            bool partial = false;
            string range = (req.Range ?? "").Trim();
            if (range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) {
                // Only the first range of a list is honoured.
                string spec = range.Substring(6);
                int comma = spec.IndexOf(',');
                if (comma >= 0) {
                    spec = spec.Substring(0, comma);
                }
                int dash = spec.IndexOf('-');
                long from = -1L;
                long to = -1L;
                if (dash >= 0) {
                    string left = spec.Substring(0, dash).Trim();
                    string right = spec.Substring(dash + 1).Trim();
                    if (left.Length > 0) {
                        long.TryParse(left, out from);
                    }
                    if (right.Length > 0) {
                        long.TryParse(right, out to);
                    }
                    // suffix range: last N bytes
                    if (left.Length == 0 && to > 0L) {
                        from = Math.Max(0L, total - to);
                        to = total - 1L;
                    }
                }
                // A missing start, a start at or past the end, or an end before the start answers
                // 416.
                if (from < 0L || from >= total || (to >= 0L && to < from)) {
                    return Json(416, "{\"ok\":false,\"error\":\"range\"}");
                }
                start = from;
                if (to >= 0L && to < total) {
                    last = to;
                }
                partial = true;
            }
            // The body is empty; WriteFileResponse streams the file from the path, offset and
            // count set here. A desktop kind gets a generic binary type, and any other kind gets
            // the Android package type.
            return new HttpRes(partial ? 206 : 200, kind == "desktop" ? "application/octet-stream" : "application/vnd.android.package-archive", new byte[0]) {
                NoStore = true,
                FilePath = item.Path,
                FileOffset = start,
                FileCount = last - start + 1L,
                FileTotal = total,
                FileName = item.Name
            };
        }

        // One update file transfer at a time, at lowered thread priority.
        private static void WriteFileResponse(NetworkStream ns, HttpRes res) {
            // The wait on the gate is capped at 30 s, and after a timeout the transfer still goes
            // ahead. Release is called only if the wait succeeded.
            bool gate = UpdServeGate.WaitOne(30000);
            ThreadPriority oldPriority = Thread.CurrentThread.Priority;
            try {
                try {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                } catch {
                }
                using (FileStream fs = new FileStream(res.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536)) {
                    // If the file's length differs from the size used to build the range, the
                    // transfer fails before any header is written, so no wrong Content-Length is
                    // sent.
                    if (fs.Length != res.FileTotal) {
                        throw new IOException("size changed");
                    }
                    StringBuilder head = new StringBuilder();
                    head.Append("HTTP/1.1 ").Append(res.Code).Append(res.Code == 206 ? " Partial Content\r\n" : " OK\r\n");
                    head.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
                    head.Append("Content-Length: ").Append(res.FileCount).Append("\r\n");
                    head.Append("Accept-Ranges: bytes\r\n");
                    if (res.Code == 206) {
                        // Content-Range ends at offset + count - 1; for offset 500 and count 500
                        // on a 1000-byte file it reads bytes 500-999/1000.
                        head.Append("Content-Range: bytes ").Append(res.FileOffset).Append('-').Append(res.FileOffset + res.FileCount - 1L).Append('/').Append(res.FileTotal).Append("\r\n");
                    }
                    head.Append("X-Torrelor-File: ").Append(Uri.EscapeDataString(res.FileName ?? "")).Append("\r\n");
                    head.Append("Cache-Control: no-store\r\n");
                    head.Append("Connection: close\r\n\r\n");
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    ns.Write(headBytes, 0, headBytes.Length);
                    fs.Seek(res.FileOffset, SeekOrigin.Begin);
                    byte[] buf = new byte[65536];
                    long left = res.FileCount;
                    // The file is read in chunks of at most 64 KiB. If the file ends early the
                    // loop stops, and the client gets fewer bytes than the Content-Length it was
                    // sent.
                    while (left > 0L) {
                        int want = (int)Math.Min(buf.Length, left);
                        int got = fs.Read(buf, 0, want);
                        if (got <= 0) {
                            break;
                        }
                        ns.Write(buf, 0, got);
                        left -= got;
                    }
                    ns.Flush();
                }
            } finally {
                try {
                    // Thread priority is restored even when the transfer throws, because the same
                    // pool thread may serve other requests.
                    Thread.CurrentThread.Priority = oldPriority;
                } catch {
                }
                if (gate) {
                    UpdServeGate.Release();
                }
            }
        }

        private void StartUpdateAgent() {
            // The agent runs on a background thread, so it does not keep the process alive on
            // exit.
            new Thread(UpdateAgentLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-UPD" }.Start();
        }

        private void UpdateAgentLoop() {
            int firstWaitMs = 60000;
            int loopWaitMs = 1800000;
            // The first pass waits 60 s, or less if _updWake is signalled; after that it runs
            // every 1800000 ms (30 minutes) or whenever woken.
            _updWake.WaitOne(firstWaitMs);
            while (_running) {
                // The manual request flag is read and reset to 0 in one atomic step, so a request
                // made during a pass carries over to the next pass.
                bool manual = Interlocked.Exchange(ref _updManualReq, 0) == 1;
                try {
                    UpdateAgentOnce(manual);
                } catch (Exception ex) {
                    // An error is recorded in the agent state and the log, and the loop keeps
                    // running.
                    _updAgentState = "error";
                    _updAgentNote = ex.Message;
                    UpdatePkg.Log("agent error " + ex.Message);
                }
                _updWake.WaitOne(loopWaitMs);
            }
        }

        private static string SlaveFeedSeqFile {
            get {
                return Path.Combine(UpdatePkg.Root, "feed-slave-seq.txt");
            }
        }

        private ReleaseFeed.Pkg SlaveFeedCheck(string feedBase, string hostDev, out string err) {
            ReleaseFeed.Manifest manifest = ReleaseFeed.Fetch(feedBase, out err);
            if (manifest == null) {
                UpdatePkg.Log("agent feed fail " + err);
                return null;
            }
            long lastSeq = 0L;
            try {
                if (File.Exists(SlaveFeedSeqFile)) {
                    long.TryParse(File.ReadAllText(SlaveFeedSeqFile, Encoding.UTF8).Trim(), out lastSeq);
                }
            } catch {
            }
            // A manifest whose sequence is lower than the stored one is refused; an equal sequence
            // is accepted. An unreadable sequence file counts as 0.
            if (manifest.Seq < lastSeq) {
                err = "old_manifest " + manifest.Seq + "<" + lastSeq;
                UpdatePkg.Log("agent feed " + err);
                return null;
            }
            try {
                Directory.CreateDirectory(UpdatePkg.Root);
                // The sequence is stored before a package is picked, so it advances even when no
                // newer desktop package is found.
                File.WriteAllText(SlaveFeedSeqFile, manifest.Seq.ToString(), Encoding.UTF8);
            } catch {
            }
            // The pick compares the manifest's desktop packages for hostDev against the built-in
            // version literal.
            ReleaseFeed.Pkg pick = ReleaseFeed.PickNewerDesktop(manifest, hostDev, "3.9.558.73");
            UpdatePkg.Log("agent feed seq=" + manifest.Seq + " host=" + hostDev + " pick=" + (pick == null ? "-" : pick.Version));
            return pick;
        }

        private static bool ReadPendingLine(string pend, out string ver, out string file, out long size) {
            ver = "";
            file = "";
            size = 0L;
            try {
                if (!File.Exists(pend)) {
                    return false;
                }
                string text = File.ReadAllText(pend, Encoding.UTF8);
                // Lines are key=value pairs, and trimming removes a trailing carriage return. A
                // repeated key keeps its last value.
                foreach (string raw in text.Split('\n')) {
                    string line = raw.Trim();
                    if (line.StartsWith("version=", StringComparison.Ordinal)) {
                        ver = line.Substring(8);
                    } else if (line.StartsWith("file=", StringComparison.Ordinal)) {
                        file = line.Substring(5);
                    } else if (line.StartsWith("size=", StringComparison.Ordinal)) {
                        long.TryParse(line.Substring(5), out size);
                    }
                }
            } catch {
                return false;
            }
            // The result is true only when version, file and a positive size are all present. On
            // false the out values may still hold whatever was read.
            return ver.Length > 0 && file.Length > 0 && size > 0L;
        }
    }
}

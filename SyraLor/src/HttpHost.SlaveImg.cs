/*
 * Keeps a slave host's local image cache in step with its master and serves the master side of
 * that exchange. A background loop wakes periodically or on demand. Each sweep pages through the
 * master's /api/img-list, counts which barcodes are already cached, then fetches the missing ones
 * one by one through /api/yun-img, pausing while the machine is marked busy. Progress fields are
 * shared under _slvImgGate, persisted to a small tab-separated file and reported as JSON. On the
 * master, HandleImgList pages a cached snapshot that a single background thread rebuilds under
 * _imgListGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ServiceProcess = System.ServiceProcess;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Runs until _running is cleared. It waits a first delay, which defaults to 60 s, before
        /// the first tick. Between ticks it waits up to 20 s, and a Set on _slvImgWake ends either
        /// wait early. A tick that throws is shown as wait/net and backs off for two minutes.
        /// </summary>
        private void SlaveImgSyncLoop()
        {
            int first = 60000;
            try
            {
                // The override is honoured only in test mode, and only when it parses to a value
                // from 1000 to 600000 ms; anything else keeps 60000.
                string ftv = Environment.GetEnvironmentVariable("TORRELOR_TEST_IMGSYNC_FIRST_MS");
                if (TestMode.On)
                {
                    int fv;
                    if (int.TryParse((ftv ?? "").Trim(), out fv) && fv >= 1000 && fv <= 600000) first = fv;
                }
            }
            catch { }
            try { _slvImgWake.WaitOne(first); } catch { return; }
            while (_running)
            {
                try { SlaveImgSyncTick(); }
                catch (Exception ex)
                {
                    lock (_slvImgGate) { _slvImgPhase = "wait"; _slvImgWhy = "net"; }
                    _slvImgNextTry = DateTime.UtcNow.Ticks + 60L * TimeSpan.TicksPerSecond * 2;
                    try { BootLog.Mark("[slave] imgsync error " + ex.Message); } catch { }
                }
                try { _slvImgWake.WaitOne(20000); } catch { break; }
            }
        }

        /// <summary>
        /// Stamps the moment of the latest "busy" notice, so downloads pause while the local user
        /// is active.
        /// </summary>
        private static void SlaveImgNoteBusy()
        {
            Interlocked.Exchange(ref _slvImgBusyAt, DateTime.UtcNow.Ticks);
        }
        /// <summary>
        /// Reports busy for 15 s after the last notice, or whenever an image scan is running. For
        /// example, a notice stamped 10 s ago still counts as busy.
        /// </summary>
        private static bool SlaveImgBusy()
        {
            long t = Interlocked.Read(ref _slvImgBusyAt);
            if (t > 0 && DateTime.UtcNow.Ticks - t < 15L * TimeSpan.TicksPerSecond) return true;
            if (YunImg.ScanBusy > 0) return true;
            return false;
        }

        /// <summary>
        /// Gates every sweep and is rechecked on each page and each download. Each refusal also
        /// sets the phase/why shown to the UI. A null dev skips the check that the bound device is
        /// unchanged, while a non-null dev aborts a sweep whose binding changed mid-run.
        /// </summary>
        private bool SlaveImgCanRun(string dev, out string baseUrl)
        {
            baseUrl = "";
            if (HubKind() != "slave" || !YunImg.IsSlaveDir(_dataDir))
            {
                SlaveImgSet("idle", "");
                return false;
            }
            string bound = BoundDev();
            if (bound.Length == 0 || !_bindOk) { SlaveImgSet("wait", "nohost"); return false; }
            if (dev != null && !string.Equals(bound, dev, StringComparison.Ordinal)) { SlaveImgSet("wait", "nohost"); return false; }
            if (_viaRelay) { SlaveImgSet("wait", "relay"); return false; }
            baseUrl = MasterBaseUrl();
            if (baseUrl.Length == 0) { SlaveImgSet("wait", "nohost"); return false; }
            return true;
        }

        /// <summary>
        /// Any phase other than "run" also clears the yield flag, so a stale "yielding" state never
        /// survives an abort.
        /// </summary>
        private void SlaveImgSet(string phase, string why)
        {
            lock (_slvImgGate)
            {
                _slvImgPhase = phase;
                _slvImgWhy = why ?? "";
                if (phase != "run") _slvImgYield = false;
            }
        }

        /// <summary>
        /// Decides whether a full sweep is due and records the outcome.
        /// </summary>
        private void SlaveImgSyncTick()
        {
            // The persisted state is loaded lazily, on the first tick only.
            if (!_slvImgLoaded) { _slvImgLoaded = true; SlaveImgLoadState(); }
            string baseUrl;
            if (!SlaveImgCanRun(null, out baseUrl)) return;
            string dev = BoundDev();
            // Binding to a different master invalidates the old counts and done time. They are
            // reset and saved at once.
            if (!string.Equals(dev, _slvImgDev, StringComparison.Ordinal))
            {
                lock (_slvImgGate) { _slvImgDev = dev; _slvImgDoneAt = 0; _slvImgM = 0; _slvImgN = 0; }
                _slvImgBootDone = false;
                _slvImgNextTry = 0;
                SlaveImgSaveState();
            }
            DateTime now = DateTime.UtcNow;
            long ticks = now.Ticks;
            bool manual = _slvImgManual;
            // _slvImgBootDone starts false in each process, so the first tick after start always
            // sweeps, even when the loaded done time is recent.
            bool sweepDue = manual || _slvImgDoneAt == 0 || !_slvImgBootDone || ticks - _slvImgDoneAt >= SlvImgEvery;
            if (!sweepDue)
            {
                lock (_slvImgGate) { if (_slvImgPhase != "done") { _slvImgPhase = "done"; _slvImgWhy = ""; } }
                return;
            }
            // The failure backoff is skipped for a manual start. The manual flag is cleared before
            // the pass, so a start request arriving during the pass triggers another one.
            if (!manual && ticks < _slvImgNextTry) return;
            _slvImgManual = false;

            bool counted = SlaveImgPass(dev, baseUrl);
            if (counted)
            {
                lock (_slvImgGate) { _slvImgDoneAt = DateTime.UtcNow.Ticks; }
                _slvImgBootDone = true;
                _slvImgNextTry = 0;
                SlaveImgSet("done", "");
            }
            else _slvImgNextTry = DateTime.UtcNow.Ticks + 60L * TimeSpan.TicksPerSecond * 2;
            SlaveImgSaveState();
        }

        /// <summary>
        /// Returns true only when the listing was fully read and every wanted barcode was
        /// attempted. It returns false on any abort, so the sweep is not recorded as done. The
        /// counters got, miss and fail are reset per pass.
        /// </summary>
        private bool SlaveImgPass(string dev, string baseUrl)
        {
            lock (_slvImgGate) { _slvImgPhase = "count"; _slvImgWhy = ""; _slvImgGot = 0; _slvImgMiss = 0; _slvImgFail = 0; }
            List<string[]> want = new List<string[]>();
            int cnt = 0, got = 0;
            string cur = "";
            int pages = 0, bad = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                string u0;
                // Returns false immediately, without setting a phase itself, if the binding
                // changed or the relay is in use; SlaveImgCanRun has already set the reason.
                if (!SlaveImgCanRun(dev, out u0)) return false;
                string url = baseUrl + "/api/img-list?n=1000&after=" + Uri.EscapeDataString(cur);
                string raw = FetchRemoteJson("GET", url, "", "", _deviceId, "pc", "", 20000);
                // Spaces are stripped so the substring tests match both "ok":true and "ok": true.
                string norm = raw == null ? "" : raw.Replace(" ", "");
                if (norm.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string why = "net";
                    // The reasons line up with the host's own replies. HandleImgList answers relay
                    // or lan_only with 403.
                    if (norm.IndexOf("relay", StringComparison.Ordinal) >= 0 || norm.IndexOf("lan_only", StringComparison.Ordinal) >= 0) why = "relay";
                    else if (norm.IndexOf("need_pair", StringComparison.Ordinal) >= 0 || norm.IndexOf("kicked", StringComparison.Ordinal) >= 0) why = "pair";
                    else if (norm.Length > 0 && norm.IndexOf("_error", StringComparison.Ordinal) < 0) why = "old"; // 对端应答但无此路由：旧版总机=二进制没换
                    SlaveImgSet("wait", why);
                    return false;
                }
                // "ready":false means the host is still building its snapshot. The same cursor is
                // retried, and after the 13th such reply the pass gives up as wait/net.
                if (norm.IndexOf("\"ready\":false", StringComparison.Ordinal) >= 0)
                {
                    if (++pages > 12)
                    {
                        SlaveImgSet("wait", "net");
                        return false;
                    }
                    Thread.Sleep(QxWaitFirstMs);
                    continue;
                }
                int endAt;
                List<List<string>> items = SlaveImgParseItems(raw, out endAt);
                for (int i = 0; i < items.Count; i++)
                {
                    List<string> it = items[i];
                    if (it.Count < 3) continue;
                    // The sixth field carries the host's file name (see HandleImgList); rows that
                    // have one are skipped.
                    if (it.Count >= 6 && (it[5] ?? "").Length > 0) continue; // 删BC标记
                    string bc = YunImg.NormBarcode(it[0]);
                    // Barcodes are deduplicated after normalisation across all pages, so each one
                    // is counted and queued at most once.
                    if (YunImg.FileName(bc).Length == 0 || !seen.Add(bc)) continue;
                    string id = SlaveImgSafeId(it[1]);
                    cnt++;
                    if (YunImg.HasCache(_dataDir, bc)) got++;
                    else want.Add(new string[] { bc, id });
                    // Sleeps 1 ms after every 512 counted items (cnt 511, 1023, …), yielding the
                    // CPU during long listings.
                    if ((cnt & 511) == 511) Thread.Sleep(1);
                }
                lock (_slvImgGate) { _slvImgM = cnt; _slvImgN = got; }
                string next = "";
                // The cursor is read from the text after the items array, so a "next" inside an
                // item string cannot be picked up.
                try { next = ShopTicketSync.JsonStr(endAt > 0 && endAt < raw.Length ? raw.Substring(endAt) : raw, "next") ?? ""; }
                catch { next = ""; }
                // An empty cursor ends the listing. So does a cursor equal to the one just
                // requested, which stops a loop on a host that never advances. After 501 pages the
                // listing stops regardless.
                if (next.Length == 0 || string.Equals(next, cur, StringComparison.Ordinal)) break;
                if (++bad > 500) break;
                cur = next;
                Thread.Sleep(50);
            }

            // The phase becomes "run" only when there is something to download.
            lock (_slvImgGate) { _slvImgM = cnt; _slvImgN = got; _slvImgPhase = want.Count > 0 ? "run" : "count"; }
            int nFail = 0;
            for (int i = 0; i < want.Count; i++)
            {
                string t0;
                if (!SlaveImgCanRun(dev, out t0)) return false;
                // While busy, the pass marks itself yielding and polls every second. Every 10
                // seconds it rechecks the binding and abandons the pass if it changed.
                if (SlaveImgBusy())
                {
                    _slvImgYield = true;
                    int ix = 0;
                    while (SlaveImgBusy() && _running)
                    {
                        Thread.Sleep(1000);
                        if (++ix % 10 == 0 && !SlaveImgCanRun(dev, out t0)) { _slvImgYield = false; return false; }
                    }
                    _slvImgYield = false;
                    if (!_running) return false;
                }
                string bc = want[i][0];
                string id = want[i][1];
                // The cache is rechecked because the image may have arrived since counting, for
                // example through another fetch path.
                if (YunImg.HasCache(_dataDir, bc)) { lock (_slvImgGate) { _slvImgN++; } continue; }
                string url = baseUrl + "/api/yun-img?b=" + Uri.EscapeDataString(bc) + (id.Length > 0 ? "&id=" + Uri.EscapeDataString(id) : "");
                int status = 0;
                byte[] jpg = null;
                try { jpg = YunImg.GetLanJpeg(url, out status); }
                catch { jpg = null; status = 0; }
                // Success requires a body of at least 32 bytes and a cache file present
                // afterwards; a body alone is not counted.
                bool ok = jpg != null && jpg.Length >= 32 && YunImg.HasCache(_dataDir, bc);
                if (ok) { nFail = 0; lock (_slvImgGate) { _slvImgGot++; _slvImgN++; } }
                else if (status == 404)
                {
                    // A 404 means the host has no such image. It counts as a miss, not a failure,
                    // and resets the consecutive-failure streak.
                    nFail = 0;
                    lock (_slvImgGate) { _slvImgMiss++; }
                }
                else
                {
                    lock (_slvImgGate) { _slvImgFail++; }
                    if (++nFail >= 5) // 总机查却查不动：不署名完成就下轮重来
                    {
                        SlaveImgSet("wait", "net");
                        return false;
                    }
                    // After a failure the next item waits twelve normal gaps.
                    Thread.Sleep(SlvImgGapMs * 12);
                    continue;
                }
                Thread.Sleep(SlvImgGapMs);
                // Progress is saved whenever the low bits of i selected by OfficeBackDays are all
                // set, not after every item.
                if ((i & OfficeBackDays) == OfficeBackDays) SlaveImgSaveState();
            }
            return true;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, up to 24 of them. For example, "12-34" gives
        /// "1234". The result "0" becomes empty, so no id parameter is sent for it.
        /// </summary>
        private static string SlaveImgSafeId(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < raw.Length && sb.Length < 24; i++)
            {
                char c = raw[i];
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) sb.Append(c);
            }
            string s = sb.ToString();
            return s == "0" ? "" : s;
        }

        /// <summary>
        /// Minimal scanner for the compact "items":[[…],…] layout written by HandleImgList. Every
        /// value comes back as a string: [["A1",5,"o",2048,7]] gives one row
        /// "A1","5","o","2048","7". endAt is the index just past the items array's closing bracket,
        /// or where scanning stopped on an unexpected character. It is -1 when there is no items
        /// key.
        /// </summary>
        private static List<List<string>> SlaveImgParseItems(string raw, out int endAt)
        {
            List<List<string>> outList = new List<List<string>>();
            endAt = -1;
            if (string.IsNullOrEmpty(raw)) return outList;
            // The key must appear with no space before the bracket, as HandleImgList writes it.
            int it = raw.IndexOf("\"items\":[", StringComparison.Ordinal);
            if (it < 0) return outList;
            it += 9;
            int n = raw.Length;
            while (it < n)
            {
                char ch = raw[it];
                if (ch == ' ' || ch == ',' || ch == '\r' || ch == '\n' || ch == '\t') { it++; continue; }
                if (ch == ']') { it++; break; }
                if (ch != '[') break;
                it++;
                List<string> one = new List<string>();
                while (it < n)
                {
                    ch = raw[it];
                    if (ch == ' ' || ch == ',' || ch == '\r' || ch == '\n' || ch == '\t') { it++; continue; }
                    if (ch == ']') { it++; break; }
                    if (ch == '"')
                    {
                        it++;
                        StringBuilder sb = new StringBuilder();
                        while (it < n)
                        {
                            char d = raw[it++];
                            if (d == '"') break;
                            if (d == '\\' && it < n)
                            {
                                char e = raw[it++];
                                if (e == 'u' && it + 4 <= n)
                                {
                                    int cp;
                                    if (int.TryParse(raw.Substring(it, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) sb.Append((char)cp);
                                    it += 4;
                                }
                                else if (e == 'n') sb.Append('\n');
                                else if (e == 't') sb.Append('\t');
                                else if (e == 'r') sb.Append('\r');
                                else sb.Append(e);
                            }
                            else sb.Append(d);
                        }
                        one.Add(sb.ToString());
                        continue;
                    }
                    // Unquoted values such as numbers run to the next comma or bracket and are
                    // trimmed.
                    int st = it;
                    while (it < n && raw[it] != ',' && raw[it] != ']') it++;
                    one.Add(raw.Substring(st, it - st).Trim());
                }
                outList.Add(one);
            }
            endAt = it;
            return outList;
        }

        /// <summary>
        /// One line, tab-separated: bound device, done time in ticks, total count, cached count.
        /// </summary>
        private string SlaveImgStateFile() { return Path.Combine(StoreDir(), "slave-imgsync.txt"); }
        private void SlaveImgLoadState()
        {
            string file;
            try
            {
                file = SlaveImgStateFile();
                if (!File.Exists(file)) return;
                // A file with fewer than four fields is ignored. Unparsable numbers load as 0, and
                // a done time of 0 leaves the phase unchanged.
                string[] a = File.ReadAllText(file, Encoding.UTF8).Trim().Split('\t');
                if (a.Length < 4) return;
                long t; int m, g;
                long.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t);
                int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out m);
                int.TryParse(a[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out g);
                lock (_slvImgGate) { _slvImgDev = a[0]; _slvImgDoneAt = t; _slvImgM = m; _slvImgN = g; if (t > 0) _slvImgPhase = "done"; }
            }
            catch { }
        }

        /// <summary>
        /// Values are copied under the lock and then written outside it. The file is written
        /// without a BOM, and any I/O error is swallowed.
        /// </summary>
        private void SlaveImgSaveState()
        {
            try
            {
                string dev; long t; int m, g;
                lock (_slvImgGate) { dev = _slvImgDev; t = _slvImgDoneAt; m = _slvImgM; g = _slvImgN; }
                string line = (dev ?? "") + "\t" + t.ToString(CultureInfo.InvariantCulture) + "\t" + m.ToString(CultureInfo.InvariantCulture) + "\t" + g.ToString(CultureInfo.InvariantCulture);
                string file = SlaveImgStateFile();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, line, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Built entirely under the lock so all fields describe one moment. doneAt is Unix
        /// milliseconds, or 0 if no sweep has completed.
        /// </summary>
        private string SlaveImgStatusJson()
        {
            StringBuilder sb = new StringBuilder();
            lock (_slvImgGate)
            {
                sb.Append("{\"ok\":true,\"slave\":true");
                sb.Append(",\"phase\":").Append(JsonQuote(_slvImgPhase));
                sb.Append(",\"why\":").Append(JsonQuote(_slvImgWhy));
                sb.Append(",\"yield\":").Append(_slvImgYield ? "true" : "false");
                sb.Append(",\"manual\":").Append(_slvImgManual ? "true" : "false");
                sb.Append(",\"m\":").Append(_slvImgM.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"n\":").Append(_slvImgN.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"got\":").Append(_slvImgGot.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"miss\":").Append(_slvImgMiss.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"fail\":").Append(_slvImgFail.ToString(CultureInfo.InvariantCulture));
                long doneMs = 0;
                if (_slvImgDoneAt > 0)
                {
                    try { doneMs = (long)(new DateTime(_slvImgDoneAt, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
                    catch { doneMs = 0; }
                }
                sb.Append(",\"doneAt\":").Append(doneMs.ToString(CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            return sb.ToString();
        }

        /// <summary>
        /// POST a=busy only records activity. POST a=start requests a manual sweep and then returns
        /// status. GET, or POST with any other a, just returns status.
        /// </summary>
        private HttpRes HandleSlaveImgSync(HttpReq req, string method)
        {
            method = method == null ? "GET" : method.ToUpperInvariant();
            string act = QueryVal(req != null ? req.Path : "", "a");
            if (method == "POST" && act == "busy")
            {
                SlaveImgNoteBusy();
                return Json(200, "{\"ok\":true}");
            }
            if (method == "POST" && act == "start")
            {
                _slvImgManual = true;
                // Moving done or idle to count lets a client polling status see that the request
                // was taken even before the loop wakes.
                lock (_slvImgGate) { if (_slvImgPhase == "done" || _slvImgPhase == "idle") { _slvImgPhase = "count"; _slvImgWhy = ""; } }
                try { _slvImgWake.Set(); } catch { }
            }
            else if (method != "GET" && method != "POST") return Json(405, "{\"ok\":false}");
            HttpRes r = Json(200, SlaveImgStatusJson());
            r.CacheControl = "no-store";
            return r;
        }

        /// <summary>
        /// Host side of the listing. With loop false, it rejects relayed and non-LAN callers using
        /// the error words the slave classifies.
        /// </summary>
        private HttpRes HandleImgList(HttpReq req, string method, bool loop)
        {
            if (method != "GET") return Json(405, "{\"ok\":false}");
            if (req == null) return Json(400, "{\"ok\":false}");
            if (req.Relay) return Json(403, "{\"ok\":false,\"error\":\"relay\"}");
            IPAddress rip = req.RemoteIp;
            if (!loop && rip != null && !IsLanIp(rip)) return Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
            bool yunOn = false;
            try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
            try { yunOn = YunImg.IsOn(_dataDir); } catch { yunOn = false; }
            ImgListSnap snap = ImgListGet(yunOn);
            // With no usable snapshot yet, it answers ready:false, and the slave retries the same
            // page.
            if (snap == null) return Json(200, "{\"ok\":true,\"ready\":false,\"yun\":" + (yunOn ? "true" : "false") + "}");
            string after = QueryVal(req.Path, "after") ?? "";
            int n = 1000;
            int pn;
            // The page size is clamped to 1–2000; an absent or unparsable n keeps 1000.
            if (int.TryParse(QueryVal(req.Path, "n"), out pn)) n = pn;
            if (n < 1) n = 1;
            if (n > 2000) n = 2000;
            List<ImgListItem> all = snap.Items;
            int start = 0;
            // The cursor search relies on snap.Items being in ordinal Key order. With keys a, b, c
            // and after "b", start is 2.
            if (after.Length > 0)
            {
                // 二分：first index with Key > after
                int lo = 0, hi = all.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (string.CompareOrdinal(all[mid].Key, after) <= 0) lo = mid + 1; else hi = mid;
                }
                start = lo;
            }
            int end = start + n;
            if (end > all.Count) end = all.Count;
            StringBuilder sb = new StringBuilder(64 + (end - start) * 48);
            sb.Append("{\"ok\":true,\"ready\":true");
            sb.Append(",\"dev\":").Append(JsonQuote(_deviceId ?? ""));
            sb.Append(",\"yun\":").Append(snap.YunOn ? "true" : "false");
            sb.Append(",\"gen\":").Append(snap.BuiltAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"total\":").Append(all.Count.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"own\":").Append(snap.OwnN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"yunN\":").Append(snap.YunN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"bytes\":").Append(snap.Bytes.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"items\":[");
            for (int i = start; i < end; i++)
            {
                ImgListItem it = all[i];
                if (i > start) sb.Append(',');
                sb.Append('[').Append(JsonQuote(it.Bc)).Append(',');
                sb.Append(it.Id.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(it.Yun ? "\"y\"" : "\"o\"").Append(',');
                sb.Append(it.Size.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(it.Mt.ToString(CultureInfo.InvariantCulture));
                if (it.File.Length > 0) sb.Append(',').Append(JsonQuote(it.File));
                sb.Append(']');
            }
            // next is the last Key sent, but only when more items remain. With 2500 items and
            // n=1000, the third request returns items 2000–2499 and an empty next.
            sb.Append("],\"next\":");
            sb.Append(JsonQuote(end < all.Count ? all[end - 1].Key : ""));
            sb.Append('}');
            HttpRes res = Json(200, sb.ToString());
            res.CacheControl = "no-store";
            return res;
        }

        /// <summary>
        /// A snapshot younger than ImgListTtl is returned as is. Otherwise a rebuild is started,
        /// and a snapshot younger than ImgListDrop is still served meanwhile. Only a snapshot built
        /// with the same yun flag is ever returned.
        /// </summary>
        private ImgListSnap ImgListGet(bool yunOn)
        {
            long nowTk = DateTime.UtcNow.Ticks;
            ImgListSnap snap;
            lock (_imgListGate)
            {
                snap = _imgList;
            }
            bool matchYun = snap != null && snap.YunOn == yunOn;
            if (matchYun && nowTk - snap.BuiltAt < ImgListTtl) return snap;
            ImgListStartBuild(yunOn);
            if (matchYun && nowTk - snap.BuiltAt < ImgListDrop) return snap; // 再建期间先给旧货
            // Polls up to 6 s for a snapshot built after this call began. It stops early once no
            // build is running, for example after a failed build.
            long waitUntil = nowTk + TimeSpan.TicksPerSecond * 6;
            while (DateTime.UtcNow.Ticks < waitUntil)
            {
                Thread.Sleep(150);
                lock (_imgListGate)
                {
                    snap = _imgList;
                    if (snap != null && snap.YunOn == yunOn && snap.BuiltAt >= nowTk) return snap;
                    if (!_imgListBuilding) break;
                }
            }
            lock (_imgListGate)
            {
                snap = _imgList;
            }
            // After the wait, an older snapshot with the matching flag is still returned whatever
            // its age; otherwise null.
            if (snap == null || snap.YunOn != yunOn) return null;
            return snap;
        }

        /// <summary>
        /// At most one build runs at a time. A request while one is in progress is a no-op.
        /// </summary>
        private void ImgListStartBuild(bool yunOn)
        {
            lock (_imgListGate)
            {
                if (_imgListBuilding) return;
                _imgListBuilding = true;
            }
            new Thread(delegate()
            {
                ImgListSnap built = null;
                try { built = ImgListBuild(yunOn); }
                catch (Exception ex)
                {
                    try { BootLog.Mark("[host] img-list build failed " + ex.Message); } catch { }
                }
                lock (_imgListGate)
                {
                    // A failed build keeps the previous snapshot. The building flag is cleared
                    // either way so a later request can retry.
                    if (built != null) _imgList = built;
                    _imgListBuilding = false;
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "torrelor-img-list" }.Start();
        }

        /// <summary>
        /// Maps file names, ignoring case, to size and Unix modification time for top-level
        /// .jpg/.jpeg files of at least 32 bytes. A prefix of '\0' disables the first-letter
        /// filter. Otherwise the prefix is compared to the lowercased first letter, so it must be
        /// given in lowercase to match.
        /// </summary>
        private static Dictionary<string, ImgFileRec> ImgListDir(string dir, char prefix)
        {
            Dictionary<string, ImgFileRec> outMap = new Dictionary<string, ImgFileRec>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return outMap;
            int seen = 0;
            DirectoryInfo di = new DirectoryInfo(dir);
            foreach (FileInfo fi in di.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                string n = fi.Name;
                if (n.Length < 5) continue;
                if (prefix != '\0' && char.ToLowerInvariant(n[0]) != prefix) continue;
                string ext = Path.GetExtension(n).ToLowerInvariant();
                if (ext != ".jpg" && ext != ".jpeg") continue;
                long size;
                try { size = fi.Length; }
                catch { continue; }
                if (size < 32) continue;
                ImgFileRec rec;
                rec.Size = size;
                // A modification time that cannot be converted is recorded as 0 rather than
                // dropping the file.
                try { rec.Mt = YunImg.ToUnix(fi.LastWriteTimeUtc); }
                catch { rec.Mt = 0; }
                outMap[n] = rec;
                // Sleeps 1 ms after every 2000 accepted files, keeping large directory scans from
                // hogging the CPU.
                if ((++seen % 2000) == 0) Thread.Sleep(1);
            }
            return outMap;
        }
    }
}

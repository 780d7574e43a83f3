using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace SyraLor
{
    // Product images for the web UI: the JS reads cached or local photos directly, or queues
    // background pulls / revalidations whose results arrive as a message per barcode.
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class YunImgScript
    {
        private readonly MainForm _form;

        public YunImgScript(MainForm form)
        {
            _form = form;
            // The queue holds one static callback, so the most recently constructed instance
            // receives every browse result.
            YunBrowseQueue.OnGot = delegate(string bc, byte[] got) { PostImg(form, bc, got); };
        }

        // Browse page: queue barcodes for background image work (YunBrowseQueue). Returns the
        // queue's answer as text, or "0" on a slave device or on error.
        public string browsePull(string csv)
        {
            try
            {
                if (YunImg.IsSlaveDir(AppPaths.Data)) return "0";
                return YunBrowseQueue.Add(AppPaths.Data, csv == null ? "" : csv).ToString();
            }
            catch { return "0"; }
        }

        // Page hidden / closed: stop the browse queue.
        public string browseStop()
        {
            try { YunBrowseQueue.Stop(); return "1"; }
            catch { return ""; }
        }

        /// <summary>
        /// Null, "1", "true"/"True" or any nonzero invariant-culture number means force; "0",
        /// "false", blank or unparsable text means not forced.
        /// </summary>
        private static bool WantFresh(object fresh)
        {
            if (fresh == null) return false;
            try
            {
                string s = Convert.ToString(fresh);
                if (s == "1" || s == "true" || s == "True") return true;
                double n;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out n) && n != 0) return true;
            }
            catch {}
            return false;
        }

        private static readonly object PhoneCoverGate = new object();
        /// <summary>
        /// Last queue time per barcode in UTC ticks, compared case-insensitively; entries are never
        /// removed, so this grows with every distinct barcode seen.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, long> PhoneCoverAt =
            new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        private static void QueuePhoneCover(MainForm form, string bc)
        {
            if (form == null || bc == null || bc.Length == 0) return;
            if (YunImg.IsSlaveDir(AppPaths.Data)) return;
            long now = DateTime.UtcNow.Ticks;
            // 300,000,000 ticks of 100 ns each is 30 s.
            const long cooldown = 300000000; // 30 s per barcode
            lock (PhoneCoverGate)
            {
                long prev;
                if (PhoneCoverAt.TryGetValue(bc, out prev) && now - prev < cooldown) return;
                // The stamp is taken before posting, so a post that later drops off the full queue
                // still blocks retries for 30 s.
                PhoneCoverAt[bc] = now;
            }
            // Mode 0 with no refresh takes the direct Fetch path in DoFetch, and its "n:" key
            // never merges with the "s:" keys used by pull().
            YunFetchWorkers.Post("n:" + bc, delegate { DoFetch(form, bc, false, 0); });
        }

        // barcode → base64 JPEG, or "" (synchronous disk read). A barcode copy that is not in
        // the cache also queues a background fetch, at most once per 30 s per barcode.
        public string get(string barcode, object fresh)
        {
            try
            {
                string bc = YunImg.NormBarcode(barcode);
                if (bc.Length == 0) return "";
                // This barcode's own photo, when one is kept, takes precedence over the cache.
                byte[] jpg = ImgKeep.ReadOwnIfOn(AppPaths.Data, bc, "");
                if (jpg != null) return Convert.ToBase64String(jpg);
                jpg = YunImg.ReadCache(AppPaths.Data, bc);
                // Anything under 32 bytes is treated as no image here and in every reader below.
                if (jpg != null && jpg.Length >= 32) return Convert.ToBase64String(jpg);
                jpg = ProductImages.ReadBarcode(AppPaths.Data, bc);
                if (jpg == null || jpg.Length < 32) return "";
                // Only reached when the cache misses but a local barcode copy exists, so the page
                // still gets the local copy at once.
                QueuePhoneCover(_form, bc);
                return Convert.ToBase64String(jpg);
            }
            catch { return ""; }
        }

        // '0' none, '1' cache hit or this barcode's own file on disk, '4' no-image tombstone.
        private static char HasState(string raw)
        {
            string bc = YunImg.NormBarcode(raw);
            if (bc.Length == 0) return '0';
            // A cache hit wins over a tombstone, so '4' only shows when no image is available.
            if (YunImg.HasCache(AppPaths.Data, bc)) return '1';
            try
            {
                string own = ProductImages.FileNameForBarcode(bc);
                if (own.Length > 0)
                {
                    var fi = new FileInfo(Path.Combine(ProductImages.Dir(AppPaths.Data), own));
                    if (fi.Exists && fi.Length >= 32) return '1';
                }
            }
            catch {}
            if (YunImg.IsMissed(AppPaths.Data, bc)) return '4';
            return '0';
        }

        // per-barcode presence as a single state character
        public string has(string barcode)
        {
            try { return HasState(barcode).ToString(); } catch { return "0"; }
        }

        // CSV of barcodes → one state character per barcode
        public string hasMany(string csv)
        {
            try
            {
                if (string.IsNullOrEmpty(csv)) return "";
                string[] parts = csv.Split(',');
                char[] outc = new char[parts.Length];
                // Blank or unparsable entries still take one position ('0'), so the output length
                // always equals the number of comma-separated parts.
                for (int i = 0; i < parts.Length; i++) outc[i] = HasState(parts[i]);
                return new string(outc);
            }
            catch { return ""; }
        }

        // product id → local JPEG (base64 or "")
        public string getId(string id)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                if (id == null) id = "";
                for (int i = 0; i < id.Length; i++)
                {
                    char c = id[i];
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                        sb.Append(c);
                }
                if (sb.Length == 0) return "";
                byte[] jpg = ProductImages.ReadFile(AppPaths.Data, ProductImages.FileNameForId(sb.ToString()));
                if (jpg == null || jpg.Length < 32) return "";
                // FF D8 is the JPEG start-of-image marker, so other files stored under the name
                // are not returned.
                if (jpg[0] != 0xFF || jpg[1] != 0xD8) return "";
                return Convert.ToBase64String(jpg);
            }
            catch { return ""; }
        }

        // Barcode copy first, falling back to the product id's file.
        public string getOwn(string barcode, string id)
        {
            try
            {
                string bc = YunImg.NormBarcode(barcode);
                // A barcode copy that is too short counts as missing and falls through to the id
                // file.
                byte[] jpg = bc.Length > 0 ? ProductImages.ReadBarcode(AppPaths.Data, bc)
                    : (byte[])null;
                if (jpg == null || jpg.Length < 32)
                {
                    var sb = new System.Text.StringBuilder();
                    if (id == null) id = "";
                    for (int i = 0; i < id.Length; i++)
                    {
                        char c = id[i];
                        if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                            sb.Append(c);
                    }
                    jpg = sb.Length > 0 ? ProductImages.ReadFile(AppPaths.Data,
                        ProductImages.FileNameForId(sb.ToString())) : (byte[])null;
                }
                // The JPEG marker check covers both sources, including the barcode copy.
                if (jpg == null || jpg.Length < 32 || jpg[0] != 0xFF || jpg[1] != 0xD8) return "";
                return Convert.ToBase64String(jpg);
            }
            catch { return ""; }
        }

        // file name → base64 JPEG or ""
        public string getFile(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return "";
                byte[] jpg = ProductImages.ReadFile(AppPaths.Data, name);
                if (jpg == null || jpg.Length < 32) return "";
                if (jpg[0] != 0xFF || jpg[1] != 0xD8) return "";
                return Convert.ToBase64String(jpg);
            }
            catch { return ""; }
        }

        // JS: logged in → persist the device session
        public string setAuth(string code, string machine, string expires)
        {
            try
            {
                if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(machine)) return "";
                YunImg.SaveAuth(AppPaths.Data, code, machine, expires == null ? "" : expires);
                return "1";
            }
            catch { return ""; }
        }

        // ONE barcode: queue a background fetch (deduped by key). fresh=1 = force download.
        // → "1" queued / "" unavailable; the result arrives as a message.
        public string pull(string barcode, object fresh)
        {
            try
            {
                if (YunImg.IsSlaveDir(AppPaths.Data)) return "";
                string bc = YunImg.NormBarcode(barcode);
                if (bc.Length == 0) return "";
                MainForm form = _form;
                bool refresh = WantFresh(fresh);
                // Forced and normal pulls use different keys, so a forced pull is never absorbed
                // by a pending normal one for the same barcode.
                YunFetchWorkers.Post((refresh ? "sf:" : "s:") + bc, delegate { DoFetch(form, bc, refresh, 1); });
                return "1";
            }
            catch { return ""; }
        }

        // ONE barcode: queue a background revalidation when one is due.
        // → "1" queued / "0" not due / "" unavailable.
        public string reval(string barcode, object fresh)
        {
            try
            {
                if (YunImg.IsSlaveDir(AppPaths.Data)) return "";
                string bc = YunImg.NormBarcode(barcode);
                if (bc.Length == 0) return "";
                bool force = WantFresh(fresh);
                // Checked on the calling thread, so a revalidation that is not due costs no queue
                // slot.
                if (!YunImg.RevalDue(AppPaths.Data, bc, force)) return "0";
                MainForm form = _form;
                YunFetchWorkers.Post((force ? "rf:" : "r:") + bc, delegate { DoReval(form, bc, force); });
                return "1";
            }
            catch { return ""; }
        }

        // Background work for reval(): only a 200 with image bytes is posted to the page.
        private static void DoReval(MainForm form, string bc, bool force)
        {
            byte[] got = null;
            int http;
            try { http = YunImg.Revalidate(AppPaths.Data, bc, force, 1, out got); }
            catch { http = 0; }
            // A 304 or a failure posts nothing; the page keeps the image it has.
            if (http != 200 || got == null || got.Length < 32) return;
            PostImg(form, bc, got);
        }

        // Main-thread delivery; nothing happens when the form is gone.
        private static void PostImg(MainForm form, string bc, byte[] got)
        {
            string b64;
            // Encoding happens on the worker, so the UI thread only forwards the finished string.
            try { b64 = Convert.ToBase64String(got); } catch { return; }
            string msg = "torrelor-yun-img\n" + bc + "\n200\n" + b64;
            try
            {
                // BeginInvoke needs a window handle; without this check it would throw during
                // startup or after the form closes.
                if (form == null || !form.IsHandleCreated) return;
                form.BeginInvoke((Action)(delegate { form.PostYunImgMsg(msg); }));
            }
            catch { }
        }

        // Slave device: revalidate the image through the master's LAN URL in the background.
        // "" = not configured (not a slave / blank URL).
        public string lanReval(string url, object fresh)
        {
            try
            {
                if (!YunImg.IsSlaveDir(AppPaths.Data)) return "";
                if (string.IsNullOrEmpty(url)) return "";
                bool force = WantFresh(fresh);
                MainForm form = _form;
                string u = url;
                // Deduped by the whole URL, so two URLs for the same barcode run separately.
                YunFetchWorkers.Post((force ? "lrf:" : "lr:") + u, delegate
                {
                    byte[] got = null;
                    int http;
                    try { http = YunImg.LanReval(u, force, out got); }
                    catch { http = 0; }
                    // only a 200 with image bytes repaints
                    if (http != 200 || got == null || got.Length < 32) return;
                    // If the URL has no b= parameter, the message goes out with an empty barcode
                    // line.
                    PostImg(form, QueryBarcode(u), got);
                });
                return "1";
            }
            catch { return ""; }
        }

        // Slave device: GET the master's LAN image URL off the UI thread and deliver it as a
        // torrelor-yun-img message (bytes as base64 only when present). "" = not a slave / unavailable.
        public string lanGet(string url)
        {
            try
            {
                if (!YunImg.IsSlaveDir(AppPaths.Data)) return "";
                if (string.IsNullOrEmpty(url)) return "";
                MainForm form = _form;
                string u = url;
                YunFetchWorkers.Post("l:" + u, delegate { DoLanGet(form, u); });
                return "1";
            }
            catch { return ""; }
        }

        // Synchronous LAN JPEG: base64, or "" (not a slave / unavailable / no image).
        public string lanGetSync(string url)
        {
            try
            {
                if (!YunImg.IsSlaveDir(AppPaths.Data)) return "";
                int http;
                // This blocks the calling UI thread for the whole LAN request.
                byte[] jpg = YunImg.GetLanJpeg(url, out http);
                if (jpg == null || jpg.Length == 0) return "";
                return Convert.ToBase64String(jpg);
            }
            catch { return ""; }
        }

        private static string QueryBarcode(string url)
        {
            try
            {
                Uri u = new Uri(url);
                string q = u.Query == null ? "" : u.Query;
                // This is a plain substring search, so a parameter such as "ab=" also matches; the
                // value runs up to the next '&'.
                int i = q.IndexOf("b=", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return "";
                i += 2;
                int j = q.IndexOf('&', i);
                string raw = j < 0 ? q.Substring(i) : q.Substring(i, j - i);
                return YunImg.NormBarcode(Uri.UnescapeDataString(raw));
            }
            catch { return ""; }
        }

        private static void DoLanGet(MainForm form, string url)
        {
            int http = 0;
            string b64 = "";
            string bc = QueryBarcode(url);
            try
            {
                byte[] got = YunImg.GetLanJpeg(url, out http);
                if (got != null && got.Length > 0)
                {
                    // Any non-empty body counts as 200, whatever status GetLanJpeg reported.
                    http = 200;
                    try { b64 = Convert.ToBase64String(got); } catch { b64 = ""; }
                }
                else if (http != 404)
                    http = http == 0 ? 503 : http;
            }
            catch { http = 503; }
            // The message is a header line, the barcode, the status and, only with bytes, the
            // base64 line, joined by "\n".
            string msg = "torrelor-yun-img\n" + bc + "\n" + http.ToString();
            if (b64.Length > 0) msg += "\n" + b64;
            // status-only messages are delivered too, so the page learns the outcome
            try
            {
                if (form == null || !form.IsHandleCreated) return;
                form.BeginInvoke((Action)(delegate { form.PostYunImgMsg(msg); }));
            }
            catch { }
        }

        private static void DoFetch(MainForm form, string bc, bool refresh, int mode)
        {
            int http = 0;
            string b64 = "";
            try
            {
                // mode 1 without refresh reads through the shared fetch; otherwise a direct fetch.
                byte[] got = (mode == 1 && !refresh)
                    ? YunImg.FetchShared(AppPaths.Data, bc, mode, out http)
                    : YunImg.Fetch(AppPaths.Data, bc, refresh, out http, mode);
                // 404 stays as the no-image status; any other failure is reported as 503
                if (got != null && got.Length > 0)
                {
                    http = 200;
                    try { b64 = Convert.ToBase64String(got); } catch { b64 = ""; }
                }
                else if (http != 404)
                    http = 503;
            }
            catch { http = 503; }
            string msg = "torrelor-yun-img\n" + bc + "\n" + http.ToString();
            if (b64.Length > 0) msg += "\n" + b64;
            try
            {
                if (form == null || !form.IsHandleCreated) return;
                form.BeginInvoke((Action)(delegate { form.PostYunImgMsg(msg); }));
            }
            catch { }
        }
    }
}

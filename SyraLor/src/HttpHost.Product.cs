/*
 * Serves product-image and product-lookup requests for the HTTP host, and keeps slave hubs in step
 * with their master. On a slave, SlaveMirrorImgRemoved and SlaveMirrorImgKeep each poll the master
 * about once a minute for changes after a saved "since" watermark, apply them locally and store
 * the new watermark in a small text file. Keep toggles are checked by ImgKeepPerm. A slave
 * forwards them to the master through ImgKeepToMaster; a master records them locally and may queue
 * a "yunfix" sample that pairs the cached cloud image with the shop's own image. YunFixUpTick
 * later uploads those queued samples a few at a time, pausing after failures. Product lookups go
 * by barcode, id or a comma-separated code list, with a fallback to the master on slaves, and
 * AllocNextProductId picks ids that are free in both the index and the live product list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {

        /// <summary>
        /// Runs at most once per 60 seconds (600,000,000 ticks of 100 ns). It fetches the master's
        /// removed-image list since the watermark and moves each matching local image through
        /// ImgRmMoveLocal, except entries marked back=1. It then advances the watermark to the
        /// largest entry time seen.
        /// </summary>
        private void SlaveMirrorImgRemoved(string baseUrl)
        {
            long nowT = DateTime.UtcNow.Ticks;
            // The time is stamped before the fetch, so a failed or empty fetch still waits out the
            // full interval.
            if (nowT - _slvImgRmAt < 600000000L) return;
            _slvImgRmAt = nowT;
            string markPath = Path.Combine(StoreDir(), "img-removed-since.txt");
            // A negative value means the watermark has not been loaded yet. It is read from disk
            // once; a missing file, unreadable file or bad number gives 0, which asks for the
            // whole list.
            if (_slvImgRmSince < 0)
            {
                long ls = 0;
                try { if (File.Exists(markPath)) long.TryParse(File.ReadAllText(markPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ls); } catch { ls = 0; }
                _slvImgRmSince = ls;
            }
            string qUrl = baseUrl.TrimEnd('/') + "/api/product-image?removed=1&since=" + _slvImgRmSince.ToString(CultureInfo.InvariantCulture);
            string rj = FetchRemoteJson("GET", qUrl, "", "", _deviceId, "pc", "", 10000);
            // Spaces are stripped so both "ok": true and "ok":true match. On an empty or failed
            // reply the watermark is left alone, and the same window is asked for again on the
            // next run.
            if (string.IsNullOrEmpty(rj) || rj.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            long newSince = _slvImgRmSince;
            int li = rj.IndexOf("\"list\":[", StringComparison.Ordinal);
            if (li < 0) return;
            // Adding 8 skips the eight characters of "list":[ so the scan starts at the first
            // element.
            string body = rj.Substring(li + 8);
            int k = 0;
            // Each entry is taken from a '{' to the next '}', so entries are read as flat objects;
            // k moves past each closing brace so the next search starts after it.
            for (;;)
            {
                int a = body.IndexOf('{', k); if (a < 0) break;
                int b = body.IndexOf('}', a); if (b < 0) break;
                string obj = body.Substring(a, b - a + 1);
                k = b + 1;
                long atT = ImgRmAtOf(obj);
                // The watermark moves even for entries skipped just below, so restored (back=1)
                // entries are not asked for again.
                if (atT > newSince) newSince = atT;
                if ((ShopTicketSync.JsonBare(obj, "back") ?? "").Trim() == "1") continue;
                // A failure on one entry is swallowed so the rest of the list is still applied.
                try { ImgRmMoveLocal(ShopTicketSync.JsonStr(obj, "id"), ShopTicketSync.JsonStr(obj, "b")); } catch { }
            }
            // Written only when the watermark moved. If the write fails, memory keeps the new
            // value, but after a restart the older file value makes that window be fetched again.
            if (newSince > _slvImgRmSince) { _slvImgRmSince = newSince; try { File.WriteAllText(markPath, newSince.ToString(CultureInfo.InvariantCulture)); } catch { } }
        }

        /// <summary>
        /// Returns null when the request is not a keep-related call, so the caller can go on with
        /// other handling. GET keep=1 lists keep changes since a millisecond time, and GET state=1
        /// reports the yun/own/keep flags. Any other method must carry keep true or false and no
        /// jpeg.
        /// </summary>
        private HttpRes TryImgKeep(HttpReq req, string method)
        {
            string path = req != null ? req.Path : "";
            if (method == "GET")
            {
                if (QueryVal(path, "keep") == "1")
                {
                    long kSince;
                    // A missing or unparsable since value becomes 0, which returns the full keep
                    // list.
                    if (!long.TryParse(QueryVal(path, "since") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out kSince)) kSince = 0;
                    return Json(200, ImgKeep.ListJson(_dataDir, kSince));
                }
                if (QueryVal(path, "state") == "1")
                {
                    string bc = YunImg.NormBarcode(QueryVal(path, "b"));
                    string kid = ImgKeep.SafeId(QueryVal(path, "id"));
                    // Loopback callers always get the cloud-cache check. Remote callers get it
                    // only when YunImg.IsOn holds after auth is loaded from the key-value store.
                    bool onLoop = IsLoopbackIp(req != null ? req.RemoteIp : null);
                    if (!onLoop) { try { YunImg.EnsureAuthFromKv(_dataDir); } catch { } onLoop = YunImg.IsOn(_dataDir); }
                    bool yun = onLoop && bc.Length > 0 && YunImg.HasCache(_dataDir, bc);
                    bool own = false;
                    try
                    {
                        // The barcode image is tried first and the id image second. Anything under
                        // 32 bytes counts as no image, and any exception counts as no image too.
                        byte[] pj = bc.Length > 0 ? ProductImages.ReadBarcode(_dataDir, bc) : null;
                        if ((pj == null || pj.Length < 32) && kid.Length > 0) pj = ProductImages.ReadFile(_dataDir, ProductImages.FileNameForId(kid));
                        own = pj != null && pj.Length >= 32;
                    }
                    catch { own = false; }
                    bool sw = ImgKeep.IsOn(_dataDir, bc, kid);
                    return Json(200, "{\"ok\":true,\"yun\":" + (yun ? "true" : "false") + ",\"own\":" + (own ? "true" : "false") + ",\"keep\":" + (sw ? "true" : "false") + "}");
                }
                return null;
            }
            string raw = BodyText(req != null ? req.Body : null);
            string jk = (ShopTicketSync.JsonBare(raw, "keep") ?? "").Trim();
            if (jk != "true" && jk != "false") return null;
            // A body that also carries a jpeg is not handled here; returning null leaves it to the
            // caller.
            if (PrinterBridge.JsonStr(raw, "jpeg").Length > 0) return null;
            string user = req != null && req.UserName != null ? req.UserName : "";
            // Permission is checked only after the body is known to be a keep toggle, so unrelated
            // requests never get a perm error from here.
            HttpRes pe = ImgKeepPerm(req);
            if (pe != null) return pe;
            string id = ImgKeep.SafeId(PrinterBridge.JsonStr(raw, "id"));
            string bc2 = YunImg.NormBarcode(PrinterBridge.JsonStr(raw, "barcode"));
            // At least one of id or barcode must survive sanitising, or the request is rejected as
            // empty.
            if (id.Length == 0 && bc2.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // A slave forwards the raw body to the master and appends to its local log only on
            // master success, using local time and user. The master's reply is returned as it is,
            // failures included.
            if (HubKind() == "slave")
            {
                string remote = ImgKeepToMaster(raw, user);
                if (remote.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                    ImgKeep.Append(_dataDir, id, bc2, jk == "true", ImgKeep.NowMs(), user);
                return Json(200, remote);
            }
            // A master records the toggle first. When keep is switched on, it queues a yunfix
            // sample from its own image, trying the id file before the barcode file, which is the
            // reverse of the state check's order.
            long at = ImgKeep.NowMs();
            ImgKeep.Append(_dataDir, id, bc2, jk == "true", at, user);
            if (jk == "true")
            {
                try
                {
                    byte[] j2 = id.Length > 0 ? ProductImages.ReadFile(_dataDir, ProductImages.FileNameForId(id)) : null;
                    if (j2 == null || j2.Length < 32) { if (bc2.Length > 0) j2 = ProductImages.ReadBarcode(_dataDir, bc2); }
                    if (j2 != null && j2.Length >= 32) YunFixSample(id, bc2, Convert.ToBase64String(j2));
                }
                catch { }
            }
            return Json(200, "{\"ok\":true,\"at\":" + at.ToString(CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Loopback callers skip the check; others need ProdMergePermOk. A denial is HTTP 200 with
        /// ok false, and null means the caller may proceed.
        /// </summary>
        private HttpRes ImgKeepPerm(HttpReq req)
        {
            bool lp = req != null && IsLoopbackIp(req.RemoteIp);
            string user = req != null && req.UserName != null ? req.UserName : "";
            string kind = req != null && req.DeviceKind != null ? req.DeviceKind : "";
            if (!lp && !ProdMergePermOk(user, kind)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            return null;
        }

        /// <summary>
        /// Always returns a JSON string. It gives no_master when no master URL is set, and master
        /// when the reply is empty or does not start with '{'. The timeout is 20 seconds, longer
        /// than the polling calls.
        /// </summary>
        private string ImgKeepToMaster(string raw, string user)
        {
            string baseUrl = MasterBaseUrl();
            if (baseUrl.Length == 0) return "{\"ok\":false,\"error\":\"no_master\"}";
            string remote = FetchRemoteJson("POST", baseUrl.TrimEnd('/') + "/api/product-image", raw, "", _deviceId, "pc", user, 20000);
            if (string.IsNullOrEmpty(remote) || !remote.TrimStart().StartsWith("{")) return "{\"ok\":false,\"error\":\"master\"}";
            return remote;
        }

        /// <summary>
        /// Runs before an uploaded image is saved and acts only when keep is exactly true. Null
        /// means go on saving. A response (perm denial, or master rejection on a slave) means stop.
        /// A slave does not queue a yunfix sample locally.
        /// </summary>
        private HttpRes ImgKeepBeforeSave(HttpReq req, string raw, string id, string barcode, string jpegB64)
        {
            if ((ShopTicketSync.JsonBare(raw, "keep") ?? "").Trim() != "true") return null;
            HttpRes imgPe = ImgKeepPerm(req);
            if (imgPe != null) return imgPe;
            string user = req != null && req.UserName != null ? req.UserName : "";
            string bc = YunImg.NormBarcode(barcode);
            if (HubKind() == "slave")
            {
                string remote = ImgKeepToMaster(raw, user);
                if (remote.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return Json(200, remote);
                ImgKeep.Append(_dataDir, id, bc, true, ImgKeep.NowMs(), user);
                return null;
            }
            ImgKeep.Append(_dataDir, id, bc, true, ImgKeep.NowMs(), user);
            try { YunFixSample(id, bc, jpegB64); } catch { }
            return null;
        }

        private string YunFixDir() { return Path.Combine(KbDir(), "yunfix"); }
        /// <summary>
        /// Writes one pending record pairing the cloud-cache image for the barcode with the new
        /// image, both as base64, with their SHA-256 hashes and the cache version. It returns
        /// quietly when there is no barcode, no cache, bad base64 or under 32 bytes of data.
        /// </summary>
        private void YunFixSample(string id, string bc, string jpegB64)
        {
            if (bc.Length == 0 || string.IsNullOrEmpty(jpegB64)) return;
            byte[] ybin = YunImg.ReadCache(_dataDir, bc);
            if (ybin == null || ybin.Length < 32) return;
            byte[] nbin; try { nbin = Convert.FromBase64String(jpegB64); } catch { return; }
            if (nbin == null || nbin.Length < 32) return;
            long at = ImgKeep.NowMs();
            long yver = YunImg.CacheVersion(_dataDir, bc);
            string ysha = ImgKeep.Sha256Hex(ybin), nsha = ImgKeep.Sha256Hex(nbin);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"t\":\"yunfix\",\"bc\":").Append(PrinterBridge.JsonQuote(bc));
            sb.Append(",\"at\":").Append(at.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"yunVer\":").Append(yver.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"yunSha\":").Append(PrinterBridge.JsonQuote(ysha));
            sb.Append(",\"newSha\":").Append(PrinterBridge.JsonQuote(nsha));
            sb.Append(",\"yun\":").Append(PrinterBridge.JsonQuote(Convert.ToBase64String(ybin)));
            sb.Append(",\"img\":").Append(PrinterBridge.JsonQuote(Convert.ToBase64String(nbin)));
            sb.Append('}');
            string dir = Path.Combine(YunFixDir(), "pending");
            Directory.CreateDirectory(dir);
            // The name starts with the millisecond time, so ordinal sorting puts older files first
            // while the timestamps have the same digit count.
            string fn = at.ToString(CultureInfo.InvariantCulture) + "-" + ImgKeep.SafeId(bc) + ".json";
            // Written as UTF-8 without a BOM so the text begins with '{', which YunFixUpTick
            // relies on when it splices the record.
            File.WriteAllText(Path.Combine(dir, fn), sb.ToString(), new UTF8Encoding(false));
            // 积压保险：超过 300 条就丢最旧（防断网久了无限涨）
            try
            {
                // For example, 305 pending files are sorted by name and the first 5, the oldest,
                // are deleted.
                string[] fs = Directory.GetFiles(dir, "*.json");
                if (fs.Length > 300)
                {
                    Array.Sort(fs, StringComparer.Ordinal);
                    for (int i = 0; i < fs.Length - 300; i++) { try { File.Delete(fs[i]); } catch { } }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing before _yunFixNextTry, then sends up to 5 of the oldest pending records. On
        /// status 200 a short summary goes to sent.jsonl and the pending file is deleted. On any
        /// other status a cooldown is set and the batch stops.
        /// </summary>
        private void YunFixUpTick(KbUpCfg c, string machine, string key)
        {
            long nowT = DateTime.UtcNow.Ticks;
            if (nowT < _yunFixNextTry) return;
            string dir = Path.Combine(YunFixDir(), "pending");
            if (!Directory.Exists(dir)) return;
            string[] fs;
            try { fs = Directory.GetFiles(dir, "*.json"); }
            catch { return; }
            if (fs.Length == 0) return;
            Array.Sort(fs, StringComparer.Ordinal);   // 旧的先来
            string sentDir = Path.Combine(YunFixDir(), "sent");
            for (int i = 0; i < fs.Length && i < 5; i++)
            {
                // Each send needs at least 15 seconds of cashier quiet (150,000,000 ticks). The
                // method returns rather than continues, so the rest of the batch waits for a later
                // tick.
                if (CashierQuietTicks() < 150000000L) return;   // 收银期间一律不发，整批门控
                string txt;
                // An unreadable file is skipped and stays pending.
                try { txt = File.ReadAllText(fs[i], Encoding.UTF8); }
                catch { continue; }
                // TrimStart plus Substring(1) drops the record's opening brace, so the consent
                // fields and the stored fields form one object:
                // {"consent":true,...,"t":"yunfix",...}.
                string body = "{\"consent\":true,\"consentAt\":" + JsonQuote(c.AgreedAt) + ",\"ver\":" + JsonQuote("3.9.558.73") + "," + txt.TrimStart().Substring(1);
                int st;
                KbUpPost("/up/yunfix", body, machine, key, out st);
                if (st == 200)
                {
                    try
                    {
                        Directory.CreateDirectory(sentDir);
                        // The sent log keeps only barcode, time and both hashes, not the image
                        // data.
                        string line = "{\"bc\":" + PrinterBridge.JsonQuote(ShopTicketSync.JsonStr(txt, "bc") ?? "") + ",\"at\":" + (ShopTicketSync.JsonBare(txt, "at") ?? "0") + ",\"yunSha\":" + PrinterBridge.JsonQuote(ShopTicketSync.JsonStr(txt, "yunSha") ?? "") + ",\"newSha\":" + PrinterBridge.JsonQuote(ShopTicketSync.JsonStr(txt, "newSha") ?? "") + "}\n";
                        File.AppendAllText(Path.Combine(sentDir, "sent.jsonl"), line, new UTF8Encoding(false));
                        // If the log append throws, the delete is never reached and the file stays
                        // pending, to be sent again later.
                        File.Delete(fs[i]);
                    }
                    catch { }
                }
                else
                {
                    long coolSec = st == 404 ? 21600L : 1800L;   // 404 冷却 6h；其它失败 30min
                    // For example, a 404 gives 21,600 s × 10,000,000 ticks per second, which is
                    // six hours before the next try.
                    _yunFixNextTry = DateTime.UtcNow.Ticks + coolSec * 10000000L;
                    return;   // 失败就暂停本轮，不雪崩
                }
            }
        }

        /// <summary>
        /// Uses the same once-a-minute throttle and stored watermark as SlaveMirrorImgRemoved, but
        /// for keep flags. Every entry is merged into the local keep log. For entries switched on,
        /// up to 20 images per run are downloaded from the master when no own image exists locally.
        /// </summary>
        private void SlaveMirrorImgKeep(string baseUrl)
        {
            long nowT = DateTime.UtcNow.Ticks;
            if (nowT - _slvImgKeepAt < 600000000L) return;
            _slvImgKeepAt = nowT;
            string markPath = Path.Combine(StoreDir(), "img-keep-since.txt");
            if (_slvImgKeepSince < 0)
            {
                long ls = 0;
                try { if (File.Exists(markPath)) long.TryParse(File.ReadAllText(markPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ls); } catch { ls = 0; }
                _slvImgKeepSince = ls;
            }
            string u = baseUrl.TrimEnd('/');
            string qUrl = u + "/api/product-image?keep=1&since=" + _slvImgKeepSince.ToString(CultureInfo.InvariantCulture);
            string rj = FetchRemoteJson("GET", qUrl, "", "", _deviceId, "pc", "", 10000);
            if (string.IsNullOrEmpty(rj) || rj.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            int li = rj.IndexOf("\"list\":[", StringComparison.Ordinal);
            if (li < 0) return;
            string body = rj.Substring(li + 8);
            long newSince = _slvImgKeepSince;
            int k = 0;
            int pulled = 0;
            for (;;)
            {
                int a = body.IndexOf('{', k); if (a < 0) break;
                int b = body.IndexOf('}', a); if (b < 0) break;
                string obj = body.Substring(a, b - a + 1);
                k = b + 1;
                long atT;
                // A missing or bad time becomes 0, so it never moves the watermark.
                if (!long.TryParse((ShopTicketSync.JsonBare(obj, "at") ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out atT)) atT = 0;
                if (atT > newSince) newSince = atT;
                string jid = ShopTicketSync.JsonStr(obj, "id") ?? "";
                string jbc = YunImg.NormBarcode(ShopTicketSync.JsonStr(obj, "b") ?? "");
                // The merge happens for every entry, on or off, before any filtering.
                ImgKeep.MergeRemote(_dataDir, obj);
                if ((ShopTicketSync.JsonBare(obj, "on") ?? "").Trim() != "1") continue;
                // The cap counts only images actually saved. Entries past it are still merged, but
                // no image is fetched for them on this pass.
                if (pulled >= 20) continue;
                string kid = ImgKeep.SafeId(jid);
                if (kid.Length == 0) continue;
                // The download is skipped when ReadOwnIfOn already returns a local image for this
                // barcode and id.
                if (ImgKeep.ReadOwnIfOn(_dataDir, jbc, kid) != null) continue;
                try
                {
                    int st;
                    byte[] jb = YunImg.GetLanJpeg(u + "/api/yun-img?id=" + Uri.EscapeDataString(kid), out st);
                    // Only data of at least 32 bytes that starts with FF D8, the JPEG
                    // start-of-image marker, is saved.
                    if (jb != null && jb.Length >= 32 && jb[0] == 0xff && jb[1] == 0xd8)
                    {
                        ProductImages.SaveJpeg(_dataDir, kid, jb);
                        pulled++;
                    }
                }
                catch { }
            }
            if (newSince > _slvImgKeepSince)
            {
                _slvImgKeepSince = newSince;
                try { File.WriteAllText(markPath, newSince.ToString(CultureInfo.InvariantCulture)); } catch { }
            }
        }

        // GET /api/product?barcode= 或 ?id=
        private HttpRes HandleProduct(HttpReq req)
        {
            // A codes query wins over barcode and id and goes to the batch lookup.
            string codes = QueryVal(req != null ? req.Path : "", "codes");
            if (!string.IsNullOrEmpty(codes)) return HandleProductCodes(codes);

            string path0 = req != null ? req.Path : "";
            string bc0 = QueryVal(path0, "barcode");
            // b is accepted as a short alias for barcode.
            if (bc0.Length == 0) bc0 = QueryVal(path0, "b");
            bc0 = (bc0 ?? "").Trim();
            string idq0 = QueryVal(path0, "id");
            if (bc0.Length == 0
                && (idq0 == null || idq0.Trim().Length == 0))
                return Json(400, "{\"ok\":false,\"error\":\"barcode\"}");
            // With no index in memory and no shop file, the reply is HTTP 404 no_shop.
            if (_prodByBc == null
                && !File.Exists(ShopFile()))
                return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            ProdLite cur = FindProdLite(bc0, idq0);
            bool noMaster = QueryVal(path0, "nomaster") == "1";
            // The master fallback is used only for barcode lookups that missed locally, and not
            // when nomaster=1. If the master gives nothing, the flow falls through to not_found.
            if (cur == null && bc0.Length > 0
                && HubKind() == "slave" && !noMaster)
            {
                string mastersKv = SlaveMasterProductJson(bc0, QueryVal(path0, "masterHost"));
                if (!string.IsNullOrEmpty(mastersKv)) return Json(200, mastersKv);
            }
            // Not found is HTTP 200 with ok false, unlike the 404 for no_shop.
            if (cur == null) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
            // For a duplicate barcode before the index is ready, the startup duplicate list is
            // tried first. Failing that, the index is built and the lookup is repeated.
            if (cur.DupBarcode && !_prodIdxReady)
            {
                string dups = StartupDupMatchesJson(cur);
                if (dups.Length > 0)
                {
                    string pj = ProdLiteApiJson(cur, true);
                    // LastIndexOf('}') finds the product object's closing brace, so the extra
                    // member text is placed just before it and the object stays closed.
                    int pe = pj.LastIndexOf('}');
                    if (pe > 0) return Json(200, pj.Substring(0, pe) + dups + "}");
                }
                try { EnsureProductIndex(); } catch { }
                ProdLite rt = FindProdLite(bc0, idq0);
                if (rt != null) cur = rt;
            }
            // Short-code matches are added only for barcode lookups, not when an id was given.
            string selfMatch = (idq0 == null || idq0.Trim().Length == 0) ? ShortMatchesJson(cur, bc0) : "";
            if (selfMatch.Length > 0)
            {
                string pj = ProdLiteApiJson(cur, true);
                int pe = pj.LastIndexOf('}');
                if (pe > 0) return Json(200, PeDecorateProductJson(pj.Substring(0, pe) + selfMatch + "}", cur.Id.ToString(CultureInfo.InvariantCulture)));
            }
            return Json(200, PeDecorateProductJson(ProdLiteApiJson(cur, true), cur.Id.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Asks the master for the barcode with a 2.5-second timeout. The masterHost argument is
        /// used only when it equals the configured master ignoring case, so the target stays the
        /// configured master.
        /// </summary>
        private string SlaveMasterProductJson(string bc, string masterHost)
        {
            string mh = NormMasterHost(_masterHost);
            string asked = NormMasterHost(masterHost);
            if (asked.Length > 0 && string.Equals(asked, mh, StringComparison.OrdinalIgnoreCase)) mh = asked;
            if (mh.Length == 0) return "";
            string u = "http://" + mh + "/api/product?barcode="
                + Uri.EscapeDataString(bc ?? "");
            string rj = FetchRemoteJson("GET", u, "", PeerAccessCode(),
                _deviceId, "pc", "", 2500);
            // Unlike the other ok checks here, spaces are not stripped, so only an exact "ok":true
            // counts.
            if (string.IsNullOrEmpty(rj)
                || rj.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                return "";
            string pbc = ShopTicketSync.JsonStr(rj, "barcode").Trim();
            if (pbc.Length == 0) pbc = (bc ?? "").Trim();
            string psc = ShopTicketSync.JsonStr(rj, "shortCode").Trim();
            // When the master marks the short code as shared, its reply is returned unchanged.
            if (rj.IndexOf("\"shortShared\":true", StringComparison.Ordinal) >= 0)
                return rj;
            // If a local product has the same barcode, the master's short code is attached to it
            // and the local product's JSON is returned instead of the master reply.
            ProdLite local = FindProdLite(pbc, "");
            if (local != null && string.Equals(
                (local.Barcode ?? "").Trim(), pbc,
                StringComparison.OrdinalIgnoreCase))
            {
                if (psc.Length > 0) NoteShortCodeOnly(local, psc);
                return ProdLiteApiJson(local, true);
            }
            return rj;
        }

        private static string NormMasterHost(string host)
        {
            string mh = (host ?? "").Trim();
            mh = mh.Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = mh.IndexOf('/');
            if (slash >= 0) mh = mh.Substring(0, slash);
            if (mh.Length > 0 && mh.IndexOf(':') < 0) mh += ":18765";
            return mh;
        }

        /// <summary>
        /// Under _prodIdxLock, sets the product's short code and maps that code as a key in
        /// _prodByBc. If the key already belongs to another product with a different barcode, it
        /// stops when SameCode matches that barcode; otherwise it sets ShortCode but leaves the key
        /// mapped to the other product.
        /// </summary>
        private void NoteShortCodeOnly(ProdLite cur, string sc)
        {
            if (cur == null) return;
            sc = (sc ?? "").Trim();
            if (sc.Length == 0) return;
            lock (_prodIdxLock)
            {
                // With no index, nothing changes, not even ShortCode.
                if (_prodByBc == null) return;
                ProdLite other; bool dupSc = false;
                if (_prodByBc.TryGetValue(sc, out other) && other != null
                    && !ReferenceEquals(other, cur)
                    && !string.Equals(other.Barcode ?? "", cur.Barcode ?? "",
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (SameCode(other.Barcode, sc)) return;
                    dupSc = true;
                }
                string oldSc = cur.ShortCode != null ? cur.ShortCode.Trim() : "";
                if (!string.Equals(cur.ShortCode ?? "", sc,
                    StringComparison.OrdinalIgnoreCase)) cur.ShortCode = sc;
                if (oldSc.Length > 0 && !string.Equals(oldSc, sc,
                    StringComparison.OrdinalIgnoreCase))
                    UnmapShortKeyLocked(oldSc, cur);
                if (!dupSc) _prodByBc[sc] = cur;
            }
        }

        /// <summary>
        /// Builds the index first and answers with error index if it is still not ready. At most
        /// 200 non-empty codes are examined; blank entries are not counted. Hits are listed in
        /// order, and duplicate barcodes add a groups object:
        /// {"ok":true,"products":[...],"groups":{"code":[...]}}.
        /// </summary>
        private HttpRes HandleProductCodes(string codes)
        {
            EnsureProductIndex();
            if (!_prodIdxReady)
                return Json(200,
                    "{\"ok\":false,\"error\":\"index\"}");
            string[] list = (codes ?? "").Split(',');
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"products\":[");
            int used = 0;
            int hit = 0;
            StringBuilder grp = null;
            for (int i = 0; i < list.Length && used < 200; i++)
            {
                string bc = (list[i] ?? "").Trim();
                if (bc.Length == 0) continue;
                used++;
                ProdLite p = FindProdLite(bc, "");
                if (p == null || p.Barcode == null || p.Barcode.Length == 0)
                    continue;
                if (hit > 0) sb.Append(',');
                sb.Append(ProdLiteObjectJson(p));
                hit++;
                List<ProdLite> gl = null;
                // The group list is copied under the lock and serialised outside it, so building
                // JSON does not hold the index lock.
                if (IsDupBarcode(bc))
                {
                    lock (_prodIdxLock)
                    {
                        List<ProdLite> grpSrc = BcGroupLocked(bc);
                        if (grpSrc != null) gl = new List<ProdLite>(grpSrc);
                    }
                }
                if (gl != null)
                {
                    if (grp == null) grp = new StringBuilder();
                    else grp.Append(',');
                    grp.Append(JsonQuoteStr(bc)).Append(":[");
                    for (int g = 0; g < gl.Count; g++)
                    {
                        if (g > 0) grp.Append(',');
                        grp.Append(ProdLiteObjectJson(gl[g]));
                    }
                    grp.Append(']');
                }
            }
            sb.Append(']');
            // The groups member is left out entirely when no duplicate barcode was hit.
            if (grp != null) sb.Append(",\"groups\":{").Append(grp.ToString()).Append('}');
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        // 新商品ID——数字自增，避开已有ID
        private int AllocNextProductId()
        {
            // The start is the largest of _shopNextId, 1 and count+1; for example _shopNextId 5
            // with 9 products starts at 10. It moves up until the id is neither in _prodById nor
            // in any live product, whose id may be a bare number or a string.
            int cand = _shopNextId;
            if (cand < 1) cand = 1;
            if (_shopProdCount + 1 > cand) cand = _shopProdCount + 1;
            for (;;)
            {
                bool clash = false;
                string s = cand.ToString();
                lock (_prodIdxLock)
                {
                    if (_prodById != null
                        && _prodById.ContainsKey(s)) clash = true;
                }
                // The two locks are taken one after the other, never nested.
                if (!clash)
                    lock (_liveLock)
                    {
                        for (int i = 0; i < _liveProducts.Count; i++)
                        {
                            string lp = _liveProducts[i];
                            if (string.IsNullOrEmpty(lp)) continue;
                            string lid = ShopTicketSync.JsonBare(lp, "id");
                            if (lid.Length == 0) lid = ShopTicketSync.JsonStr(lp, "id");
                            if (lid == s)
                            {
                                clash = true;
                                break;
                            }
                        }
                    }
                if (!clash) break;
                cand++;
            }
            // For example, returning 12 raises _shopNextId to 13 unless it is already higher.
            if (cand + 1 > _shopNextId) _shopNextId = cand + 1;
            return cand;
        }

        internal static string NewProductCreatedAt()
        {
            // Local time with no offset, formatted with the invariant culture so digits and
            // separators do not change with the machine's locale.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}

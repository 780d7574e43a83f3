/*
 * Stores, serves and removes product JPEGs keyed by product id and by normalised barcode. Saves go
 * through size and keep checks, write both files, then log a "back" entry that cancels earlier
 * removals. Removals move files into a dated "removed" folder and append to a JSON-lines log. A
 * slave forwards removals to its master and mirrors the move locally. The removal log is shared
 * under one lock: uploads consult it to reject shots taken before the last removal, and clients
 * poll it incrementally with a since timestamp against a cached latest time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SyraLor
{
    /// <summary>HTTP + 顶层门.</summary>
    public sealed partial class HttpHost
    {
        public string SaveProductImageJson(string id, string jpegB64)
        {
            return SaveProductImageJson(id, jpegB64, "");
        }

        /// <summary>
        /// The shorter overloads pass empty strings for barcode and device.
        /// </summary>
        public string SaveProductImageJson(string id, string jpegB64, string barcode)
        {
            return SaveProductImageJson(id, jpegB64, barcode, "");
        }

        public string SaveProductImageJson(string id, string jpegB64, string barcode, string dev)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(jpegB64))
                return "{\"ok\":false,\"error\":\"empty\"}";
            byte[] raw;
            try { raw = Convert.FromBase64String(jpegB64); }
            catch { return "{\"ok\":false,\"error\":\"b64\"}"; }
            string bc = YunImg.NormBarcode(barcode);
            if (bc.Length > 0)
            {
                byte[] prev = YunImg.ReadCache(_dataDir, bc);
                // Once a barcode already has a cached cloud image of at least AiqTokMax bytes, a
                // new upload is refused unless ImgKeep is on for that barcode and id.
                if (prev != null && prev.Length >= AiqTokMax && !ImgKeep.IsOn(_dataDir, bc, id))
                    return "{\"ok\":false,\"error\":\"yun\"}";
            }
            var file = ProductImages.SaveJpeg(_dataDir, id, raw);
            if (String.IsNullOrEmpty(file))
                return "{\"ok\":false,\"error\":\"jpeg\"}";
            // Both the id file and the barcode file must be written. If the barcode copy fails,
            // the id copy written just before stays on disk.
            if (bc.Length > 0 && !ProductImages.SaveBarcodeJpeg(_dataDir, bc, raw))
                return "{\"ok\":false,\"error\":\"jpeg\"}";
            // The entry carries back=1, which resets the removal state that ImgRmRemovedAt and
            // ImgRmLastRemove read for this id. Slaves skip it, and a logging error does not fail
            // the save.
            try { if (HubKind() != "slave") ImgRmAppend(ImgRmSafeId(id), bc, ImgRmNowMs(), "", true, true, dev ?? ""); } catch { }
            PfIdxKickSoon();
            return "{\"ok\":true,\"image\":" + PrinterBridge.JsonQuote(file) + "}";
        }

        public string ImportProductImagesJson(string folder)
        {
            return ProductImages.ImportFolder(_dataDir, ShopFile(), folder);
        }

        HttpRes HandleMedia(HttpReq req, string path, string method)
        {
            if (method != "GET")
                return Json(405, "{\"ok\":false}");
            var ip = req != null ? req.RemoteIp : null;
            // Loopback and LAN callers pass directly. Any other caller must come through the relay
            // with a paired key. A null request skips the check.
            if (ip != null && !IsLoopbackIp(ip) && !IsLanIp(ip))
            {
                if (!req.Relay || !KeyPaired(req))
                    return Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
            }
            // The first seven characters of the path are dropped, and so is any query string. The
            // rest is URL-unescaped; if unescaping fails, the raw text is kept.
            var rel = path.Length > 7 ? path.Substring(7) : "";
            var q = rel.IndexOf('?');
            if (q >= 0) rel = rel.Substring(0, q);
            try { rel = Uri.UnescapeDataString(rel); } catch { }
            var bytes = ProductImages.ReadFile(_dataDir, rel);
            if (bytes == null || bytes.Length == 0)
                return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found"));
            return new HttpRes(200, "image/jpeg", bytes) { CacheControl = "no-store" };
        }

        /// <summary>按条码取图（给 yun 再提交用）用 GET /api/product-image?b=条码.</summary>
        HttpRes HandleProductImage(HttpReq req)
        {
            var method = req != null && req.Method != null ? req.Method.ToUpperInvariant() : "";
            var path = req != null ? req.Path : "";
            // Removal and keep requests are tried first. Each returns null when the request is not
            // its kind.
            var rm = TryImgRemove(req, method);
            if (rm != null) return rm;
            var keep = TryImgKeep(req, method);
            if (keep != null) return keep;

            if (method == "GET")
            {
                var bcq = YunImg.NormBarcode(QueryVal(path, "b"));
                var dataq = bcq.Length > 0 ? ProductImages.ReadBarcode(_dataDir, bcq) : null;
                if (dataq == null || dataq.Length == 0)
                    return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found")) { CacheControl = "no-store" };
                return new HttpRes(200, "image/jpeg", dataq) { CacheControl = "no-store" };
            }

            string body = BodyText(req != null ? req.Body : null);
            string id = PrinterBridge.JsonStr(body, "id");
            if (id.Length == 0) id = QueryVal(path, "id");
            // The id is taken from the body string, then from the query, then as a numeric body
            // field.
            if (id.Length == 0) id = JsonNumber(body, "id");
            string jpeg = PrinterBridge.JsonStr(body, "jpeg");
            string barcode = PrinterBridge.JsonStr(body, "barcode");
            long shotAt;
            if (!long.TryParse((ShopTicketSync.JsonBare(body, "shotAt") ?? "").Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out shotAt)) shotAt = 0;
            string imgDev = PrinterBridge.JsonStr(body, "dev");
            if (imgDev.Length == 0 && req != null && req.DeviceId != null) imgDev = req.DeviceId;
            if (shotAt > 0)
            {
                long sentAt;
                // The device's shot time is moved onto server time by the transit gap. For
                // example, shotAt 1000 with sentAt 5000 arriving at server time 5200 becomes 1200.
                if (long.TryParse((ShopTicketSync.JsonBare(body, "sentAt") ?? "").Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out sentAt) && sentAt > 0)
                    shotAt += ImgRmNowMs() - sentAt;
            }
            if (shotAt > 0)
            {
                string rmDev;
                long rmAt = ImgRmLastRemove(id, barcode, out rmDev);
                bool backOk = rmAt > 0 && imgDev.Length > 0 && string.Equals(rmDev, imgDev, StringComparison.Ordinal);
                // A shot taken before the last removal is rejected, unless that removal came from
                // this same device.
                if (rmAt > 0 && !backOk && shotAt < rmAt)
                    return Json(200, "{\"ok\":false,\"error\":\"removed\"}");
            }
            HttpRes keepBlock = ImgKeepBeforeSave(req, body, id, barcode, jpeg);
            if (keepBlock != null) return keepBlock;
            return Json(200, SaveProductImageJson(id, jpeg, barcode, imgDev));
        }

        string ImgRmFile() { return Path.Combine(StoreDir(), "img-removed.jsonl"); }

        static long ImgRmNowMs()
        {
            // Milliseconds since the Unix epoch, in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        static string ImgRmSafeId(string id)
        {
            // Only ASCII letters and digits are kept, up to 40 characters, so "ab-12_c" becomes
            // "ab12c".
            var b = new StringBuilder();
            string s = id ?? "";
            for (int i = 0; i < s.Length && b.Length < 40; i++)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    b.Append(c);
            }
            return b.ToString();
        }

        void ImgRmAppend(string id, string bc, long at, string user, bool back)
        {
            ImgRmAppend(id, bc, at, user, back, false, "");
        }

        void ImgRmAppend(string id, string bc, long at, string user, bool back, bool chg, string dev)
        {
            // One JSON object per line. back and chg appear only when set, and dev is written
            // whenever chg is set or a device is given.
            string line = "{\"id\":" + PrinterBridge.JsonQuote(id)
                + ",\"b\":" + PrinterBridge.JsonQuote(bc ?? "")
                + ",\"at\":" + at.ToString(CultureInfo.InvariantCulture)
                + (back ? ",\"back\":1" : "")
                + (chg ? ",\"chg\":1" : "")
                + ((chg || (dev != null && dev.Length > 0)) ? ",\"dev\":" + PrinterBridge.JsonQuote(dev ?? "") : "")
                + ",\"user\":" + PrinterBridge.JsonQuote(user ?? "") + "}\n";
            lock (_imgRmLock)
            {
                Directory.CreateDirectory(StoreDir());
                File.AppendAllText(ImgRmFile(), line, new UTF8Encoding(false));
                // The cached latest time only moves forward.
                if (at > _imgRmLastAt) _imgRmLastAt = at;
            }
        }

        /// <summary>
        /// A negative cache means the file has not been scanned yet. The scan runs outside the lock
        /// and its result is merged by max, so an append made meanwhile is not lost.
        /// </summary>
        long ImgRmLastAt()
        {
            lock (_imgRmLock)
            {
                if (_imgRmLastAt >= 0) return _imgRmLastAt;
            }
            long max = 0;
            foreach (var line in ImgRmLines())
            {
                long at = ImgRmAtOf(line);
                if (at > max) max = at;
            }
            lock (_imgRmLock)
            {
                if (max > _imgRmLastAt) _imgRmLastAt = max;
                return _imgRmLastAt;
            }
        }

        List<string> ImgRmLines()
        {
            var raw = new List<string>();
            lock (_imgRmLock)
            {
                var p = ImgRmFile();
                if (!File.Exists(p)) return raw;
                foreach (var line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string t = (line ?? "").Trim();
                    // Blank and non-object lines are skipped.
                    if (t.StartsWith("{")) raw.Add(t);
                }
            }
            return raw;
        }

        static long ImgRmAtOf(string line)
        {
            long at;
            string s = ShopTicketSync.JsonBare(line, "at");
            // A missing or unparsable "at" counts as 0.
            if (!long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out at)) at = 0;
            return at;
        }

        long ImgRmRemovedAt(string id, string bc)
        {
            string rid = ImgRmSafeId(id);
            string nb = YunImg.NormBarcode(bc);
            long at = 0;
            foreach (var line in ImgRmLines())
            {
                string rlid = ShopTicketSync.JsonStr(line, "id") ?? "";
                string rlb = ShopTicketSync.JsonStr(line, "b") ?? "";
                // Entries match by safe id when one is given; the barcode is used only when there
                // is no id. The last matching entry decides the result, and a back entry resets it
                // to 0.
                bool hit = (rid.Length > 0 && rlid == rid)
                    || (rid.Length == 0 && nb.Length > 0 && rlb == nb);
                if (!hit) continue;
                bool back = (ShopTicketSync.JsonBare(line, "back") ?? "").Trim() == "1";
                at = back ? 0 : ImgRmAtOf(line);
            }
            return at;
        }

        long ImgRmLastRemove(string id, string bc, out string dev)
        {
            string rid = ImgRmSafeId(id);
            string nb = YunImg.NormBarcode(bc);
            long at = 0;
            dev = "";
            foreach (var line in ImgRmLines())
            {
                string rlid = ShopTicketSync.JsonStr(line, "id") ?? "";
                string rlb = ShopTicketSync.JsonStr(line, "b") ?? "";
                bool hit = (rid.Length > 0 && rlid == rid)
                    || (rid.Length == 0 && nb.Length > 0 && rlb == nb);
                if (!hit) continue;
                bool back = (ShopTicketSync.JsonBare(line, "back") ?? "").Trim() == "1";
                at = back ? 0 : ImgRmAtOf(line);
                // The device is reported only for a real removal; after a back entry it is empty.
                dev = back ? "" : (ShopTicketSync.JsonStr(line, "dev") ?? "");
            }
            return at;
        }

        bool ImgRmMoveOne(string name)
        {
            if (!ProductImages.SafeFileName(name)) return false;
            string dir = ProductImages.Dir(_dataDir);
            string src = Path.Combine(dir, name);
            if (!File.Exists(src)) return false;
            string day = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string sub = Path.Combine(Path.Combine(dir, "removed"), day);
            Directory.CreateDirectory(sub);
            string to = Path.Combine(sub, name);
            // A name collision in today's folder gets a -HHmmssfff suffix and a .jpg extension.
            if (File.Exists(to))
                to = Path.Combine(sub, Path.GetFileNameWithoutExtension(name) + "-"
                    + DateTime.Now.ToString("HHmmssfff", CultureInfo.InvariantCulture) + ".jpg");
            File.Move(src, to);
            return true;
        }

        /// <summary>本机直接移走商品图（无店员鉴权）.</summary>
        public int ImgRmMoveLocal(string id, string bc)
        {
            // Returns how many files were moved, 0 to 2; an error on one file does not stop the
            // other.
            int n = 0;
            string rid = ImgRmSafeId(id);
            try { if (rid.Length > 0 && ImgRmMoveOne(ProductImages.FileNameForId(rid))) n++; } catch { }
            string b = ProductImages.FileNameForBarcode(bc);
            try { if (b.Length > 0 && ImgRmMoveOne(b)) n++; } catch { }
            return n;
        }

        HttpRes TryImgRemove(HttpReq req, string method)
        {
            string path = req != null ? req.Path : "";
            if (method == "GET")
            {
                // GET answers only removed=1. The reply's "now" is meant to be sent back as the
                // next since.
                if (QueryVal(path, "removed") != "1") return null;
                long since;
                if (!long.TryParse(QueryVal(path, "since") ?? "", NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out since)) since = 0;
                var sb = new StringBuilder("{\"ok\":true,\"now\":");
                long now = ImgRmNowMs();
                sb.Append(now.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"chg\":1,\"list\":[");
                bool first = true;
                // When since has already reached the latest logged time, an empty list is returned
                // without reading the file.
                if (since > 0 && since >= ImgRmLastAt())
                {
                    sb.Append("]}");
                    return Json(200, sb.ToString());
                }
                foreach (var line in ImgRmLines())
                {
                    if (ImgRmAtOf(line) > since)
                    {
                        if (!first) sb.Append(',');
                        sb.Append(line);
                        first = false;
                    }
                }
                sb.Append("]}");
                return Json(200, sb.ToString());
            }
            string body = BodyText(req != null ? req.Body : null);
            string rm = ShopTicketSync.JsonBare(body, "remove") ?? "";
            if (rm.Trim() != "true") return null;
            // Loopback callers skip the permission check.
            bool local = req != null && IsLoopbackIp(req.RemoteIp);
            string uid = req != null && req.UserName != null ? req.UserName : "";
            string udev = req != null && req.DeviceKind != null ? req.DeviceKind : "";
            if (!local && !ProdMergePermOk(uid, udev))
                return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            string rid = ImgRmSafeId(PrinterBridge.JsonStr(body, "id"));
            string rbc = YunImg.NormBarcode(PrinterBridge.JsonStr(body, "barcode"));
            if (rid.Length == 0 && rbc.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // A slave does not log. It forwards the request to the master and moves its own files
            // only when the master's reply contains "ok":true; that reply is returned unchanged.
            if (HubKind() == "slave")
            {
                string mb = MasterBaseUrl();
                if (mb.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_master\"}");
                string rep = FetchRemoteJson("POST", mb.TrimEnd('/') + "/api/product-image", body, "",
                    _deviceId, "pc", uid, 10000);
                if (string.IsNullOrEmpty(rep) || !rep.TrimStart().StartsWith("{"))
                    return Json(200, "{\"ok\":false,\"error\":\"master\"}");
                if (rep.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                    ImgRmMoveLocal(rid, rbc);
                return Json(200, rep);
            }
            // One timestamp is used for both the log entry and the reply.
            long removedAt = ImgRmNowMs();
            int moved = ImgRmMoveLocal(rid, rbc);
            string ev = PrinterBridge.JsonStr(body, "dev");
            if (ev.Length == 0 && req != null && req.DeviceId != null) ev = req.DeviceId;
            ImgRmAppend(rid, rbc, removedAt, uid, false, false, ev);
            // If a keep is on, an off record with the same time is appended so the keep no longer
            // holds.
            try { if (ImgKeep.IsOn(_dataDir, rbc, rid)) ImgKeep.Append(_dataDir, rid, rbc, false, removedAt, uid); } catch { }
            return Json(200, "{\"ok\":true,\"at\":" + removedAt.ToString(CultureInfo.InvariantCulture)
                + ",\"moved\":" + moved.ToString(CultureInfo.InvariantCulture) + "}");
        }
    }
}

/*
 * Serves the relay side of paired web clients: a timed pairing window, an encrypted pairing
 * exchange that issues device keys, and a gate in front of Handle for requests arriving through
 * the relay. RelayWebJoinJson opens, closes or reports the window, and RelayWebJoin checks the
 * join code inside it. RelayWebPosServe requires a device key first, then lets listed endpoints
 * through and otherwise demands a device-bound session of a user with remote rights, adding
 * per-endpoint body checks. User rights are read from the users file, cached by size and write
 * time, and mapped into a WebPosUser. Where both locks are taken, _webJoinLock is held before
 * _joinLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// With open set, reads "min" from the body, clamps it to 0..240 and restarts the window;
        /// either way it reports the seconds left, the current join code (only while open) and the
        /// shop name.
        /// </summary>
        string RelayWebJoinJson(bool open, string body)
        {
            long now = JoinNowMs();
            lock (_webJoinLock)
            {
                if (open)
                {
                    int min;
                    // A missing or unparsable "min" gives a 30-minute window.
                    if (!int.TryParse(ShopTicketSync.JsonBare(body ?? "", "min"), out min))
                        min = 30;
                    if (min < 0) min = 0;
                    if (min > 240) min = 240;
                    // Minutes become an absolute deadline in milliseconds, computed in long: 240
                    // minutes adds 14,400,000 ms. A value of 0 closes the window at once.
                    _webJoinUntilMs = min == 0 ? 0 : now + min * 60000L;
                    // Opening resets the wrong-code counter, so a fresh window always allows five
                    // attempts.
                    _webJoinFails = 0;
                }
                // Rounds up so a window with time left never reports 0: 1,500 ms left gives (1500
                // + 999) / 1000 = 2 seconds.
                long left = _webJoinUntilMs > now
                    ? (_webJoinUntilMs - now + 999L) / 1000L
                    : 0L;
                string shop;
                // The shop name is read under its own lock while _webJoinLock is still held.
                lock (_relayGate) shop = _relayShop;
                return "{\"ok\":true,\"leftSec\":" + left.ToString(CultureInfo.InvariantCulture)
                    + ",\"code\":" + JsonQuote(left > 0 ? EnsureJoinCode() : "")
                    + ",\"shop\":" + JsonQuote(shop) + "}";
            }
        }

        // 中继网页配对：校验 mac、解密请求、核对配对码后签发设备钥匙；回包同样 AES-CBC 加密并附 mac。
        // 5 次错码→关小窗；协议层错误回 null。
        byte[] RelayWebJoin(byte[] env, out string err)
        {
            err = "";
            // The envelope must hold a 4-byte header, a 65-byte field read by RelayEcdhSecret, a
            // 16-byte IV, at least one 16-byte cipher block and the AiqTokMax-byte mac; a hub of
            // kind "slave" refuses pairing.
            if (env.Length < 4 + 65 + 16 + 16 + AiqTokMax || HubKind() == "slave") { err = "bad"; return null; }
            byte[] secret;
            // Any exception while deriving the shared secret is reported as "bad" rather than
            // thrown.
            try { secret = RelayEcdhSecret(env, 4); } catch { secret = null; }
            if (secret == null) { err = "bad"; return null; }
            byte[] encLabel = Encoding.UTF8.GetBytes("torrelor-relay-enc");
            byte[] macLabel = Encoding.UTF8.GetBytes("torrelor-relay-mac");
            // Encryption and mac keys are both HMACs of the shared secret over fixed labels, so
            // the two sides derive the same pair without sending them.
            byte[] encKey = RelayHmac(secret, encLabel, 0, encLabel.Length);
            byte[] macKey = RelayHmac(secret, macLabel, 0, macLabel.Length);
            // The mac covers every byte except the trailing AiqTokMax bytes and is checked before
            // anything is decrypted.
            byte[] mac = RelayHmac(macKey, env, 0, env.Length - AiqTokMax);
            if (!BytesEq(mac, 0, env, env.Length - AiqTokMax, AiqTokMax)) { err = "bad"; return null; }
            byte[] pt;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = encKey;
                byte[] ivb = new byte[16];
                // The IV sits right after the 4-byte header and 65-byte field, at offset 69.
                Buffer.BlockCopy(env, 4 + 65, ivb, 0, 16);
                aes.IV = ivb;
                // The ciphertext is everything between the IV and the trailing mac.
                using (ICryptoTransform d = aes.CreateDecryptor()) pt = d.TransformFinalBlock(env, 4 + 65 + 16, env.Length - (4 + 65 + 16) - AiqTokMax);
            }
            Dictionary<string, string> req = RelayFlatJson(Encoding.UTF8.GetString(pt));
            string jid = RelayGet(req, "id");
            string rjCode = RelayGet(req, "code").Trim();
            string rjDev = RelayGet(req, "dev").Trim();
            // Rejects ids shorter than 16 characters and device names outside 6..ProdCodeMaxLen or
            // not starting with "web-"; these errors get no encrypted reply.
            if (jid.Length < 16 || rjDev.Length < 6 || rjDev.Length > ProdCodeMaxLen || !rjDev.StartsWith("web-", StringComparison.Ordinal)) { err = "bad"; return null; }
            string json;
            long now = JoinNowMs();
            bool matched = false;
            lock (_webJoinLock)
            {
                // A closed or expired window answers "closed" without counting a failure.
                if (_webJoinUntilMs <= now)
                {
                    json = "{\"id\":" + JsonQuote(jid) + ",\"ok\":false,\"error\":\"closed\"}";
                }
                else
                {
                    string jc;
                    lock (_joinLock) jc = _joinCode ?? "";
                    // Both codes must be exactly 4 characters, so an unset join code (treated as
                    // "") can never match.
                    if (rjCode.Length == 4 && jc.Length == 4 && FixedTimeEq(rjCode, jc))
                    {
                        matched = true;
                        json = "";
                    }
                    else
                    {
                        _webJoinFails++;
                        // Reports the tries left: after the third wrong code left = 2. On the
                        // fifth, left is 0, the window shuts and the code rotates, so further
                        // guesses get "closed".
                        int left = Math.Max(0, 5 - _webJoinFails);
                        if (_webJoinFails >= 5)
                        {
                            _webJoinUntilMs = 0; _webJoinFails = 0;
                            lock (_joinLock) RotateJoinCodeLocked();
                        }
                        json = "{\"id\":" + JsonQuote(jid) + ",\"ok\":false,\"error\":\"bad_code\",\"left\":" + left.ToString(CultureInfo.InvariantCulture) + "}";
                    }
                }
            }
            // The key is issued after _webJoinLock is released; the role is "webpos" when the
            // request says app "pos", otherwise "web".
            if (matched)
            {
                string k = IssueDeviceKey(rjDev, (RelayGet(req, "app") == "pos" ? "webpos" : "web"), "web", "", "");
                // A successful pairing rotates the code and closes the window, so each code and
                // window pairs one device.
                lock (_joinLock) RotateJoinCodeLocked();
                lock (_webJoinLock) { _webJoinUntilMs = 0; _webJoinFails = 0; }
                try { BootLog.Mark("web join ok " + rjDev); } catch { }
                json = "{\"id\":" + JsonQuote(jid) + ",\"ok\":true,\"key\":" + JsonQuote(k) + ",\"hostId\":" + JsonQuote(_deviceId ?? "") + "}";
            }
            byte[] ob = Encoding.UTF8.GetBytes(json);
            // Each reply gets a fresh random IV, even though the encryption key is reused from the
            // request.
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(iv);
            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = encKey; aes.IV = iv;
                using (ICryptoTransform e = aes.CreateEncryptor()) cipher = e.TransformFinalBlock(ob, 0, ob.Length);
            }
            // Reply layout: the "HR1S" marker, an AiqTokMax-byte token field of ASCII '0', the IV,
            // the ciphertext, then the mac.
            byte[] outb = new byte[4 + AiqTokMax + 16 + cipher.Length + AiqTokMax];
            outb[0] = (byte)'H'; outb[1] = (byte)'R'; outb[2] = (byte)'1'; outb[3] = (byte)'S';
            byte[] tokBytes = Encoding.ASCII.GetBytes(new string('0', AiqTokMax));
            Buffer.BlockCopy(tokBytes, 0, outb, 4, AiqTokMax);
            Buffer.BlockCopy(iv, 0, outb, 4 + AiqTokMax, 16);
            Buffer.BlockCopy(cipher, 0, outb, 4 + AiqTokMax + 16, cipher.Length);
            // The reply mac uses the same mac key and, as for the request, covers everything
            // before the trailing AiqTokMax bytes.
            byte[] outmac = RelayHmac(macKey, outb, 0, outb.Length - AiqTokMax);
            Buffer.BlockCopy(outmac, 0, outb, outb.Length - AiqTokMax, AiqTokMax);
            return outb;
        }

        /// <summary>
        /// Allowlist of relay endpoints open to paired web clients without a session, matched on
        /// the case-sensitive method and the lowercased path without its query.
        /// </summary>
        static bool RelayWebAllowed(string method, string pathAndQuery, byte[] body)
        {
            string path = pathAndQuery ?? "";
            int qIdx = path.IndexOf('?');
            string bare = (qIdx >= 0 ? path.Substring(0, qIdx) : path).ToLowerInvariant();
            bool get = method == "GET", post = method == "POST";
            if (get && (bare == "/api/info" || bare == "/api/health" || bare == "/api/suppliers"
                || bare == "/api/product" || bare == "/api/stockouts" || bare == "/api/purchase-log" || bare == "/api/purchase-log/fix"
                || bare == "/api/yun-img" || bare.StartsWith("/media/", StringComparison.Ordinal))) return true;
            // The phone seed is only served for part=purchases; any other part, or none, is
            // refused.
            if (get && bare == "/api/phone-seed") return (QueryVal(path, "part") ?? "") == "purchases";
            if (get && bare == "/api/price-alerts") return true;
            if (get && (bare == "/api/codestock-est" || bare == "/api/codestock-migrate" || bare == "/api/codestock-opts")) return true;
            if (post && (bare == "/api/codestock-migrate" || bare == "/api/codestock-ok")) return true;
            if (post && (bare == "/api/stocktake" || bare == "/api/stocktake-history" || bare == "/api/product-add")) return true;
            if ((get || post) && bare == "/api/held-stocktakes") return true;
            if ((get || post) && bare == "/api/stk-miss") return true;
            if ((get || post) && bare == "/api/stk-extra") return true;
            if ((get || post) && (bare == "/api/vendor-return" || bare == "/api/held-vendor-returns")) return true;
            if ((get || post) && bare == "/api/merma") return true;
            // && binds tighter than ||, so this allows GET code-check or POST product-codes.
            if (get && bare == "/api/code-check" || post && bare == "/api/product-codes") return true;
            if (post && bare == "/api/ingest")
            {
                // Ingest through this path is limited to small supplier updates: the body must be
                // at most 4096 characters and mention "suppliers".
                string s = body == null ? "" : Encoding.UTF8.GetString(body);
                if (s.Length > 4096 || s.IndexOf("\"suppliers\"", StringComparison.Ordinal) < 0) return false;
                // These are case-insensitive substring checks on the raw text; the "\"held" entry
                // has no closing quote, so any key starting with held, such as "heldTickets", is
                // refused.
                string[] bad = { "\"sales\"", "\"products\"", "\"stocks\"", "\"customers\"", "\"catalog\"", "\"invoices\"", "\"vouchers\"", "\"deleted\"", "\"delete\"", "\"del\"", "\"users\"", "\"held", "\"settings\"", "\"gone\"" };
                for (int i = 0; i < bad.Length; i++) if (s.IndexOf(bad[i], StringComparison.OrdinalIgnoreCase) >= 0) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gates web POS traffic in a fixed order: device key, login and logout, public reads, the
        /// session-free allowlist, then cashier paths that need a remote-capable session and pass
        /// the per-endpoint checks.
        /// </summary>
        HttpRes RelayWebPosServe(HttpReq req, string sessTok)
        {
            string method = (req.Method ?? "GET").ToUpperInvariant();
            string path = req.Path ?? "";
            int qi = path.IndexOf('?');
            string bare = (qi >= 0 ? path.Substring(0, qi) : path).ToLowerInvariant();
            // Without a paired device key nothing is served, not even login.
            DevKey kr = KeyRecOf(req);
            if (kr == null) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            if (bare == "/api/login")
            {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return WebPosLogin(req, kr.Dev);
            }
            // Logout drops whatever session token came with the request and always answers ok.
            if (bare == "/api/webpos-logout")
            {
                WebPosDropSess(sessTok);
                return Json(200, "{\"ok\":true}");
            }
            // The shop settings file is readable before login.
            if (method == "GET" && bare == "/api/store"
                && string.Equals(QueryVal(path, "f") ?? "", "shop-settings.json", StringComparison.OrdinalIgnoreCase))
                return Handle(req);
            if (RelayWebAllowed(method, path, req.Body)) return Handle(req);
            if (!WebPosCashierPath(method, bare)) return Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
            // Sessions are looked up together with the device, so a token is only honoured from
            // the device that holds it.
            UserSess ss = SessOf(sessTok, kr.Dev);
            if (ss == null) return Json(401, "{\"ok\":false,\"error\":\"need_login\"}");
            WebPosUser u = WebPosUserOf(ss.User);
            // A user whose remote right was removed loses the session at once instead of keeping
            // it until expiry.
            if (u == null || !u.Remote) { WebPosDropSess(sessTok); return Json(403, "{\"ok\":false,\"error\":\"no_remote\"}"); }
            req.UserName = u.Name;
            // Recent sales is rewritten to carry only from, to and n. Dates must be 10 characters
            // and n is clamped to 1..1000, so n=5000 becomes 1000 and extra query fields are
            // dropped.
            if (bare == "/api/recent-sales")
            {
                string f = QueryVal(path, "from") ?? "", t = QueryVal(path, "to") ?? "";
                int n;
                if (f.Length != 10 || t.Length != 10 || !int.TryParse(QueryVal(path, "n") ?? "", out n))
                    return Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
                if (n < 1) n = 1;
                if (n > 1000) n = 1000;
                req.Path = "/api/recent-sales?from=" + Uri.EscapeDataString(f) + "&to=" + Uri.EscapeDataString(t)
                    + "&n=" + n.ToString(CultureInfo.InvariantCulture);
            }
            if (bare == "/api/webpos-me")
                return Json(200, "{\"ok\":true,\"me\":" + WebPosMeJson(u) + ",\"lic\":" + WebPosLicJson(WebPosLicOf(kr.Dev, true, false)) + "}");
            if (bare == "/api/webpos-lic" && method == "POST") return WebPosLicEnter(req.Body, kr.Dev, u.Owner);
            if (bare == "/api/webpos-lic")
                return Json(200, "{\"ok\":true,\"lic\":" + WebPosLicJson(WebPosLicOf(kr.Dev, true, QueryVal(path, "now") == "1")) + "}");
            if (bare == "/api/product-image" || bare == "/api/webpos-shot-ai")
                return WebPosPhotoServe(req, method, bare, path, u);
            // Each check returns an error token to send as a 403, or null to go on.
            string mark = null;
            if (bare == "/api/next-series") mark = WebPosSeriesCheck(req, method, u);
            else if (bare == "/api/ingest") mark = WebPosIngestCheck(req.Body, u, kr.Dev);
            else if (bare == "/api/print-ticket") mark = WebPosPrintCheck(req.Body, u, kr.Dev);
            else if (bare == "/api/held-tickets" && method == "POST") mark = WebPosHeldCheck(req.Body, u);
            if (mark != null) return Json(403, "{\"ok\":false,\"error\":" + JsonQuote(mark) + "}");
            // With an invalid licence, next-series is always refused, while ingest may still pass
            // if WebPosLicResendOk accepts the body; an issued series is recorded through
            // WebPosLicNoteIssued.
            if (bare == "/api/next-series" || bare == "/api/ingest")
            {
                WebPosLic lv = WebPosLicOf(kr.Dev, true, false);
                if (!lv.Ok)
                {
                    if (bare == "/api/next-series" || !WebPosLicResendOk(req.Body, kr.Dev)) return WebPosLicDeny(lv);
                }
                if (bare == "/api/next-series") { HttpRes rs = Handle(req); WebPosLicNoteIssued(kr.Dev, rs); return rs; }
            }
            return Handle(req);
        }

        /// <summary>
        /// Second allowlist for cashier endpoints that require a logged-in remote session; path is
        /// the lowercased path without its query.
        /// </summary>
        static bool WebPosCashierPath(string method, string path)
        {
            if (method == "GET")
                return path == "/api/products" || path == "/api/doc-find" || path == "/api/recent-sales"
                    || path == "/api/sale" || path == "/api/product-sales" || path == "/api/print-watch" || path == "/api/held-tickets"
                    || path == "/api/webpos-me" || path == "/api/webpos-lic" || path == "/api/sm-config"
                    || path == "/api/codestock-est" || path == "/api/codestock-migrate" || path == "/api/codestock-opts"
                    || path == "/api/yun-lookup" || path == "/api/product-image";
            return method == "POST" && (path == "/api/next-series" || path == "/api/ingest" || path == "/api/print-ticket" || path == "/api/held-tickets" || path == "/api/webpos-lic" || path == "/api/codestock-migrate" || path == "/api/codestock-ok" || path == "/api/product-image" || path == "/api/webpos-shot-ai");
        }

        // POST /api/login（直通）：WebPOS 借它换会话，账号必须有「远程登入」。
        HttpRes WebPosLogin(HttpReq req, string dev)
        {
            // The username is read from the body before Handle runs the real login, because the
            // reply carries only the session.
            string who = (PrinterBridge.JsonStr(BodyText(req.Body), "username") ?? "").Trim();
            HttpRes r = Handle(req);
            // Failed or missing login replies are passed back unchanged.
            if (r == null || r.Code != 200) return r;
            string j = Encoding.UTF8.GetString(r.Body ?? new byte[0]);
            string sess = PrinterBridge.JsonStr(j, "sess") ?? "";
            if (sess.Length == 0) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            WebPosUser u = WebPosUserOf(who);
            if (u == null || !u.Remote)
            {
                // The session Handle just created is dropped so a user without remote rights
                // cannot reuse it.
                WebPosDropSess(sess);
                try { BootLog.Mark("webpos login no_remote"); } catch { }
                return Json(403, "{\"ok\":false,\"error\":\"no_remote\"}");
            }
            HttpRes outRes = Json(200, "{\"ok\":true,\"sess\":" + JsonQuote(sess) + ",\"me\":" + WebPosMeJson(u)
                + ",\"lic\":" + WebPosLicJson(WebPosLicOf(dev, true, false)) + "}");
            // The reply holds a session token, so it is marked NoStore.
            outRes.NoStore = true;
            return outRes;
        }

        void WebPosDropSess(string tok)
        {
            // Tokens that are empty, lack SessPrefix or exceed 200 characters are ignored;
            // sessions are looked up by the SHA-256 hex of the token.
            if (string.IsNullOrEmpty(tok) || !tok.StartsWith(SessPrefix, StringComparison.Ordinal) || tok.Length > 200) return;
            string hash = Sha256Hex(tok);
            lock (_sessLock) _sessByHash.Remove(hash);
        }

        /// <summary>
        /// Builds the user JSON with one flag per page, cashier and photo key, in that order;
        /// maxDiscount uses "0.##", so 12.5 prints as "12.5" and 100 as "100".
        /// </summary>
        static string WebPosMeJson(WebPosUser u)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"user\":").Append(JsonQuote(u.Name)).Append(",\"owner\":").Append(u.Owner ? "true" : "false").Append(",\"f\":{");
            bool first = true;
            List<string> all = new List<string>(WebPosPageKeys);
            all.AddRange(WebPosCashierKeys);
            all.AddRange(WebPosPhotoKeys);
            for (int i = 0; i < all.Count; i++)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(all[i])).Append(':').Append(u.Can(all[i]) ? "true" : "false");
            }
            sb.Append("},\"maxDiscount\":").Append(u.MaxDisc.ToString("0.##", CultureInfo.InvariantCulture)).Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Finds the user row and turns its perms into a WebPosUser with remote right, feature
        /// flags and maximum discount.
        /// </summary>
        WebPosUser WebPosUserOf(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            List<object> list = WebPosUsers();
            if (list == null || list.Count == 0) return null;
            Dictionary<string, object> row = null;
            bool hasOwner = false;
            // The loop runs over every row even after a match, because hasOwner needs the whole
            // list.
            for (int i = 0; i < list.Count; i++)
            {
                Dictionary<string, object> x = list[i] as Dictionary<string, object>;
                if (x == null) continue;
                if (UaTrue(WsGet(x, "owner"))) hasOwner = true;
                if (row == null && string.Equals(UaName(x), name, StringComparison.Ordinal)) row = x;
            }
            // When no exact ordinal name match exists, UaFind is tried as a fallback.
            if (row == null) row = UaFind(list, name);
            if (row == null) return null;
            WebPosUser u = new WebPosUser();
            u.Name = UaName(row);
            // With no row flagged owner, the first row in the list counts as owner.
            u.Owner = UaTrue(WsGet(row, "owner")) || (!hasOwner && list.Count > 0 && ReferenceEquals(list[0], row));
            Dictionary<string, object> perms = WsGet(row, "perms") as Dictionary<string, object>
                ?? new Dictionary<string, object>(StringComparer.Ordinal);
            // Flags come from perms.phone when it is an object; otherwise from perms itself.
            Dictionary<string, object> pack = WsGet(perms, "phone") as Dictionary<string, object> ?? perms;
            // usePhone is true unless it is explicitly the boolean false.
            bool usePhone = !(WsGet(perms, "usePhone") is bool) || (bool)WsGet(perms, "usePhone");
            bool syncOn = WebPosPick(pack, perms, "sync5g", false);
            // 未启用手机端 = 无远程权；店主不看这开关。
            u.Remote = u.Owner || (usePhone && syncOn);
            // 收银台键缺省时跟 pos 走。
            bool pos = WsGet(pack, "pos") is bool && (bool)WsGet(pack, "pos");
            // Page keys without an explicit boolean are false, except stocktake as described
            // below.
            for (int i = 0; i < WebPosPageKeys.Length; i++)
            {
                string k = WebPosPageKeys[i];
                object v = WsGet(pack, k);
                // 盘点键缺省时：能开单或能管仓 ⇒ 可盘点。
                bool def2 = v is bool ? (bool)v : k == "stocktake" && (pos || WsGet(pack, "warehouse") is bool && (bool)WsGet(pack, "warehouse"));
                u.F[k] = def2;
            }
            for (int i = 0; i < WebPosCashierKeys.Length; i++)
            {
                string k = WebPosCashierKeys[i];
                object v = WsGet(pack, k);
                u.F[k] = v is bool ? (bool)v : pos;
            }
            // 商品图键：只认明确的 true。
            for (int i = 0; i < WebPosPhotoKeys.Length; i++)
            {
                object v = WsGet(pack, WebPosPhotoKeys[i]);
                u.F[WebPosPhotoKeys[i]] = v is bool && (bool)v;
            }
            // Owners get 100 and users without the discount right get 0; a value like "15,5%"
            // becomes "15.5" and then 15.5, and anything outside 0..100 is clamped.
            if (u.Owner) u.MaxDisc = 100;
            else if (!u.Can("discount")) u.MaxDisc = 0;
            else
            {
                // perms.maxDiscount 为百分比；缺省或无法解析时按 100。
                object raw = WsGet(perms, "maxDiscount");
                string s = (WsS(raw) ?? "").Trim().Replace(",", ".").Replace("%", "");
                double m;
                if (raw == null || s.Length == 0 || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out m)) m = 100;
                if (m < 0) m = 0;
                if (m > 100) m = 100;
                u.MaxDisc = Math.Round(m, 2);
            }
            return u;
        }

        /// <summary>
        /// Looks the key up in pack, then in top, then falls back to def; only boolean values
        /// count.
        /// </summary>
        static bool WebPosPick(Dictionary<string, object> pack, Dictionary<string, object> top, string k, bool def)
        {
            object v = WsGet(pack, k);
            if (v is bool) return (bool)v;
            v = WsGet(top, k);
            if (v is bool) return (bool)v;
            return def;
        }

        /// <summary>
        /// Parses the users file and caches it; the cache is reused while the file's length and
        /// last-write ticks are unchanged.
        /// </summary>
        List<object> WebPosUsers()
        {
            string f = UsersFile();
            string sig;
            try
            {
                FileInfo fi = new FileInfo(f);
                // A missing or unreadable file gives null, which WebPosUserOf treats as no such
                // user.
                if (!fi.Exists) return null;
                sig = fi.Length.ToString(CultureInfo.InvariantCulture) + "-" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { return null; }
            lock (_wpUsersLock) if (_wpUsers != null && sig == _wpUsersSig) return _wpUsers;
            string t;
            try { t = File.ReadAllText(f, Encoding.UTF8); }
            catch { lock (_wpUsersLock) return _wpUsers; }
            object root = WsParse(t);
            Dictionary<string, object> d = root as Dictionary<string, object>;
            // The root may be an object with a "users" array or the array itself.
            List<object> list = d != null ? WsGet(d, "users") as List<object> : root as List<object>;
            if (list == null) lock (_wpUsersLock) return _wpUsers;
            // The same list instance is cached and returned, so callers share it.
            lock (_wpUsersLock) { _wpUsers = list; _wpUsersSig = sig; }
            return list;
        }

        // 新增序列专检：非 POST 只放行 GET …&release=1；前缀必须是 SF。
        static string WebPosSeriesCheck(HttpReq req, string method, WebPosUser u)
        {
            if (method != "POST" && !(method == "GET" && QueryVal(req.Path, "release") == "1")) return "series_scope";
            if (!u.Can("pos")) return "no_perm";
            // The prefix is taken from the query first and the body second, then trimmed and
            // compared without case.
            string pfx = QueryVal(req.Path, "prefix");
            if (string.IsNullOrEmpty(pfx)) pfx = PrinterBridge.JsonStr(BodyText(req.Body), "prefix");
            return string.Equals((pfx ?? "").Trim(), "SF", StringComparison.OrdinalIgnoreCase) ? null : "series_scope";
        }

        // POST /api/ingest（WebPOS）：body 只准 sales（+ vouchers），且恰好一个 "sales" 键；原文先扫一遍禁键；
        // 礼券码须唯一，且每条都须被某销售行引用。
        string WebPosIngestCheck(byte[] body, WebPosUser u, string dev)
        {
            if (!u.Can("pos")) return "no_perm";
            // Bodies must be 1 byte to 1 MiB (1,048,576 bytes).
            if (body == null || body.Length == 0 || body.Length > 1048576) return "ingest_scope";
            string s0 = Encoding.UTF8.GetString(body);
            // The deny scan runs on the raw text before parsing, so a denied name anywhere, even
            // nested or inside a value, rejects the body.
            for (int i = 0; i < WebPosIngestDeny.Length; i++)
                if (s0.IndexOf(WebPosIngestDeny[i], StringComparison.OrdinalIgnoreCase) >= 0) return "ingest_scope";
            Dictionary<string, object> d = WsParse(s0) as Dictionary<string, object>;
            if (d == null) return "ingest_scope";
            foreach (string k in d.Keys) if (k != "sales" && k != "vouchers") return "ingest_scope";
            List<object> sales = WsGet(d, "sales") as List<object>;
            List<object> vouchers = WsGet(d, "vouchers") as List<object>;
            // One to five sales per request and at most eight vouchers.
            if (sales == null || sales.Count < 1 || sales.Count > 5) return "ingest_scope";
            if (vouchers == null) vouchers = new List<object>();
            if (vouchers.Count > 8) return "ingest_scope";
            // Counting on the raw text means a nested "sales" key or string rejects the body, as
            // does a repeated top-level key.
            if (CountOcc(s0, "\"sales\"") != 1 || CountOcc(s0, "\"vouchers\"") > 1) return "ingest_scope";
            // 礼券按 code 去重建对照表
            Dictionary<string, Dictionary<string, object>> book =
                new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < vouchers.Count; i++)
            {
                Dictionary<string, object> v = vouchers[i] as Dictionary<string, object>;
                string c = v == null ? "" : (WsStr(v, "code") ?? "").Trim();
                // Voucher codes must be 4..40 characters after trimming and distinct, ignoring
                // case.
                if (c.Length < 4 || c.Length > 40 || book.ContainsKey(c)) return "vale_bad";
                book[c] = v;
            }
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sales.Count; i++)
            {
                Dictionary<string, object> r = sales[i] as Dictionary<string, object>;
                if (r == null) return "sale_bad";
                // WebPosSaleCheck adds each voucher code it sees referenced into used.
                string er = WebPosSaleCheck(r, u, dev, book, used);
                if (er != null) return er;
            }
            // 每条礼券必须被某销售行引用
            foreach (string c in book.Keys) if (!used.Contains(c)) return "vale_bad";
            return null;
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches: "aa" occurs twice in "aaaa".
        /// </summary>
        static int CountOcc(string s, string what)
        {
            int n = 0, p = 0;
            while ((p = s.IndexOf(what, p, StringComparison.Ordinal)) >= 0) { n++; p += what.Length; }
            return n;
        }
    }
}

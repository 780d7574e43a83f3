/*
 * Builds a JSON offer payload from a snapshot of barcodes, prices and category promotions, adding
 * product details looked up per barcode and the shop's name, address and catalog labels read from
 * the store directory. The payload can be sent as an HMAC-SHA256-signed HTTPS POST, using a shop
 * id and key that are read from a cached file or obtained by registering with a licence code and
 * machine id. Per-web payload hashes can be read from and written to a state file. The relay half
 * runs three background long-poll threads that share one relay key and status behind _relayGate,
 * with registration serialized by _relayRegGate. Each polled request is served on its own worker
 * thread, capped by an in-flight counter, and the answer is posted back signed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Offer webs: the shop builds the offer payload from its own product register with its
    /// own prices and pushes it, HMAC-signed with the shop key, to the offer service.
    /// Relay agent: long-poll threads that carry requests to this host through the relay service.
    /// </summary>
    public sealed partial class HttpHost
    {
        // ---- Offer webs: the shop server signs the web and pushes it to the offer host ----

        private string OfferWebPayload(OfferWebSnap s, string shopJson, OfferWebCatNames names)
        {
            // The same whOn value is passed to every MwProdDiscFields call, so all items in one
            // payload are built under one setting even if it changes mid-build.
            bool whOn = WhOn(); // read once for the whole build
            StringBuilder sb = new StringBuilder();
            // n counts items written, up to 500; more counts the distinct barcodes skipped once
            // that cap is reached, and is sent as "more".
            int n = 0, more = 0;
            // Category hints
            List<string> seen = new List<string>();
            // cats holds comma-separated hint rows; seen holds the keys already emitted and is
            // shared with the group hints in the row loop, so a group with the same key as a
            // category is emitted only once.
            StringBuilder cats = new StringBuilder();
            int catN = 0;
            for (int j = 0; j < s.Cats.Count; j++)
            {
                PromoCat pc = s.Cats[j];
                // Null entries and entries with a zero or negative percentage give no hint.
                if (pc == null || pc.Pct <= 0) continue;
                // Keys join Cat and Sub with a tab, with null read as empty: Cat "A" and Sub null
                // give "A\t", the same shape as the top-level keys in OfferWebLoadCatNames.
                string k = (pc.Cat ?? "") + "\t" + (pc.Sub ?? "");
                if (seen.Contains(k)) continue;
                seen.Add(k);
                // The post-increment test puts a comma before every row except the first.
                if (catN++ > 0) cats.Append(',');
                cats.Append(names.Row(pc.Cat, pc.Sub, pc.Pct));
            }

            // Limiting to the shorter list keeps s.Prices[i] in range; Grps may be shorter still
            // and is bounds-checked per row below.
            int rows = Math.Min(s.Barcodes.Count, s.Prices.Count);
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            // The rows are walked twice. Because done keeps only the first copy of a barcode, a
            // barcode listed both with and without a group keeps its ungrouped row and price.
            // Ungrouped rows also use up the 500-item cap first.
            for (int pass = 0; pass < 2; pass++) for (int i = 0; i < rows; i++)
            {
                string bc = (s.Barcodes[i] ?? "").Trim(); if (bc.Length == 0) continue;
                string grp = i < s.Grps.Count ? (s.Grps[i] ?? "") : "";
                if ((pass == 0) != (grp.Length == 0)) continue; // pass 0 = rows without group, pass 1 = grouped rows
                if (grp.Length > 0)
                {
                    PromoCat gp = null;
                    // Linear search for the first group whose Cat-tab-Sub key equals the row's
                    // group string.
                    for (int g = 0; g < s.Groups.Count; g++)
                    {
                        PromoCat pcG = s.Groups[g];
                        if (pcG != null && ((pcG.Cat ?? "") + "\t" + (pcG.Sub ?? "")) == grp) { gp = pcG; break; }
                    }
                    // The group hint is added before the duplicate and cap checks, so it is
                    // emitted even when this row's item is later skipped.
                    if (gp != null && gp.Pct > 0)
                    {
                        string gk = grp;
                        if (!seen.Contains(gk)) { seen.Add(gk); if (catN++ > 0) cats.Append(','); cats.Append(names.Row(gp.Cat, gp.Sub, gp.Pct)); }
                    }
                }
                // HashSet.Add returns false for a barcode already handled in either pass, so only
                // its first row is used.
                if (!done.Add(bc)) continue;
                // Past the cap, rows are only counted and no product lookup is done. They are
                // counted even if their product would turn out missing or gone.
                if (n >= 500) { more++; continue; }
                ProdLite p = null;
                // Any lookup exception is treated as a missing product; such rows are dropped
                // without being counted in more.
                try { p = FindProdLite(bc, ""); } catch { p = null; }
                if (p == null || p.Gone) continue;
                // n only grows for products that were found, so the comma logic stays right even
                // when rows are skipped.
                if (n > 0) sb.Append(',');
                n++;
                string nm = (p.Name ?? "").Trim();
                // A blank Name falls back to NameEs; if both are blank, "n" is sent as an empty
                // string.
                if (nm.Length == 0) nm = (p.NameEs ?? "").Trim();
                sb.Append("{\"b\":").Append(OfferJsonStr(bc));
                sb.Append(",\"n\":").Append(OfferJsonStr(Cut(nm, 120)));
                string zh = (p.NameZh ?? "").Trim();
                if (zh.Length > 0) sb.Append(",\"z\":").Append(OfferJsonStr(Cut(zh, 80)));
                // "p" is the snapshot's offer price rounded to two decimals, e.g. 3.456 becomes
                // 3.46. "r", the product's own register price, is added only when it is positive.
                sb.Append(",\"p\":").Append(NumInv(Math.Round(s.Prices[i], 2)));
                if (p.Price > 0) sb.Append(",\"r\":").Append(NumInv(Math.Round(p.Price, 2)));
                MwProdDiscFields(p, sb, whOn);
                sb.Append('}');
            }
            // A null return means there is nothing to push, so callers must check for it before
            // signing or sending.
            if (n == 0 && catN == 0) return null; // nothing to send
            StringBuilder json = new StringBuilder();
            json.Append("{\"code\":").Append(OfferJsonStr(s.Web));
            json.Append(",\"from\":").Append(OfferJsonStr(s.From));
            json.Append(",\"until\":").Append(OfferJsonStr(s.Until));
            if (s.Member) json.Append(",\"member\":true");
            // shopJson is inserted verbatim, so it must already be a complete JSON value, such as
            // the object returned by OfferWebShopJson.
            json.Append(",\"shop\":").Append(shopJson);
            json.Append(",\"items\":[").Append(sb.ToString()).Append(']');
            json.Append(",\"cats\":[").Append(cats.ToString()).Append(']');
            json.Append(",\"more\":").Append(more);
            json.Append('}');
            return json.ToString();
        }

        /// <summary>
        /// Truncates to at most n UTF-16 code units; a null input becomes an empty string.
        /// </summary>
        private static string Cut(string s, int n)
        {
            if (s == null) return "";
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>
        /// Any read or parse failure leaves name and address empty, so the result is always a
        /// two-field object.
        /// </summary>
        private string OfferWebShopJson()
        {
            string nm = "", addr = "";
            try
            {
                string p = Path.Combine(StoreDir(), "shop-settings.json");
                string s = StoreFile.ReadText(p);
                if (s != null)
                {
                    nm = (PrinterBridge.JsonStr(s, "shopName") ?? "").Trim();
                    // The legal name is used only when shopName is missing or blank.
                    if (nm.Length == 0) nm = (PrinterBridge.JsonStr(s, "shopLegalName") ?? "").Trim();
                    string a = (PrinterBridge.JsonStr(s, "shopAddress") ?? "").Trim();
                    string c = (PrinterBridge.JsonStr(s, "shopCity") ?? "").Trim();
                    addr = a;
                    // Address "Main 1" with city "Town" gives "Main 1, Town"; with only a city,
                    // the city alone is used.
                    if (c.Length > 0) addr = addr.Length > 0 ? addr + ", " + c : c;
                }
            } catch { }
            return "{\"name\":" + OfferJsonStr(Cut(nm, 80)) + ",\"addr\":" + OfferJsonStr(Cut(addr, 160)) + "}";
        }

        /// <summary>
        /// Category-hint labels from the shop's own catalog tree: every category key, top level
        /// and subs, maps to its key, ES and CA labels.
        /// </summary>
        private OfferWebCatNames OfferWebLoadCatNames()
        {
            // Any failure returns the map as filled so far, or an empty map if the catalog file is
            // absent.
            OfferWebCatNames r = new OfferWebCatNames();
            try
            {
                string p = Path.Combine(StoreDir(), "catalog.json");
                if (!File.Exists(p)) return r;
                byte[] b = File.ReadAllBytes(p);
                List<string> tops = ShopTicketSync.ObjectsInArray(b, "catalog");
                for (int i = 0; i < tops.Count; i++)
                {
                    string top = tops[i];
                    string flat = StripJsonArray(top, "subs"); // top label from ITS level only
                    string tk = (PrinterBridge.JsonStr(flat, "key") ?? "").Trim();
                    if (tk.Length == 0) continue;
                    // Top-level entries are stored under key plus tab and subs under top key, tab
                    // and sub key, matching the promo keys built in OfferWebPayload. A repeated
                    // key overwrites the earlier entry.
                    r.Map[tk + "\t"] = CatTriple(flat, tk);
                    // ObjectsInArray takes bytes, so the top object's text is re-encoded to UTF-8
                    // to read its subs.
                    List<string> subs = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(top), "subs");
                    for (int j = 0; j < subs.Count; j++)
                    {
                        string sk = (PrinterBridge.JsonStr(subs[j], "key") ?? "").Trim();
                        if (sk.Length > 0) r.Map[tk + "\t" + sk] = CatTriple(subs[j], sk);
                    }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Returns {key, es, ca}. A missing es falls back to the key and a missing ca falls back to
        /// es, so key "k1" with no labels gives {"k1","k1","k1"}.
        /// </summary>
        private static string[] CatTriple(string obj, string key)
        {
            string es = (PrinterBridge.JsonStr(obj, "es") ?? "").Trim();
            string ca = (PrinterBridge.JsonStr(obj, "ca") ?? "").Trim();
            if (es.Length == 0) es = key;
            if (ca.Length == 0) ca = es;
            return new string[] { key, es, ca };
        }

        // obj with the first "name" array (its key included) cut out.
        private static string StripJsonArray(string obj, string name)
        {
            // Removes the quoted name and its bracketed value by text, leaving any separating
            // commas in place.
            if (string.IsNullOrEmpty(obj)) return obj ?? "";
            // Matches the first occurrence of the quoted name anywhere in the text.
            int k = obj.IndexOf("\"" + name + "\"", StringComparison.Ordinal); if (k < 0) return obj;
            int lb = obj.IndexOf('[', k); if (lb < 0) return obj;
            // depth counts both [ and { so nested objects inside the array do not end the scan
            // early. Text inside strings is skipped, and a backslash skips the escaped character,
            // so brackets inside labels are ignored.
            int depth = 0; bool inStr = false;
            for (int i = lb; i < obj.Length; i++)
            {
                char c = obj[i];
                if (inStr) { if (c == '\\') i++; else if (c == '"') inStr = false; continue; }
                if (c == '"') inStr = true;
                else if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') { depth--; if (depth == 0) return obj.Substring(0, k) + obj.Substring(i + 1); }
            }
            // If the array never closes, the input is returned unchanged.
            return obj;
        }

        private static string OfferJsonStr(string s)
        {
            if (s == null) s = "";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 32 || c == 0x2028 || c == 0x2029)
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; null data is hashed as an empty array.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data ?? new byte[0]);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private string OfferWebStateFile()
        {
            return Path.Combine(StoreDir(), "offer-web-state.json");
        }

        private string OfferWebKeyFile()
        {
            return Path.Combine(StoreDir(), "offer-web-key.json");
        }

        /// <summary>
        /// Returns a map from web code to a 64-character hash. Entries with a rejected code or a
        /// hash of the wrong length are dropped, a later entry for the same web overwrites an
        /// earlier one, and any error returns what was read so far.
        /// </summary>
        private Dictionary<string, string> OfferWebReadState()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string p = OfferWebStateFile();
                if (!File.Exists(p)) return m;
                byte[] b = File.ReadAllBytes(p);
                List<string> objs = ShopTicketSync.ObjectsInArray(b, "sent");
                for (int i = 0; i < objs.Count; i++)
                {
                    string web = PrinterBridge.JsonStr(objs[i], "web") ?? "";
                    string h = PrinterBridge.JsonStr(objs[i], "hash") ?? "";
                    if (OfferWebCodeOk(web) && h.Length == 64) m[web] = h;
                }
            }
            catch { }
            return m;
        }

        /// <summary>
        /// Writes the whole map as one {"sent":[...]} document, replacing the previous file, in the
        /// same shape OfferWebReadState parses.
        /// </summary>
        private void OfferWebWriteState(Dictionary<string, string> sent)
        {
            StringBuilder sb = new StringBuilder("{\"sent\":[");
            int n = 0;
            foreach (KeyValuePair<string, string> kv in sent)
            {
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"web\":").Append(OfferJsonStr(kv.Key)).Append(",\"hash\":").Append(OfferJsonStr(kv.Value)).Append('}');
            }
            sb.Append("]}");
            WriteAtomic(OfferWebStateFile(), Encoding.UTF8.GetBytes(sb.ToString()));
        }

        // A "sig" refusal forgets the cached key so the NEXT push re-registers from the
        // licence file.
        private void OfferWebDropKey(string resp)
        {
            // Besides a "sig" refusal, "register" and "expired" markers also delete the key file;
            // a null response or one with none of these markers keeps it.
            if (resp == null) return;
            if (resp.IndexOf("\"sig\"", StringComparison.Ordinal) < 0 &&
                resp.IndexOf("\"register\"", StringComparison.Ordinal) < 0 &&
                resp.IndexOf("\"expired\"", StringComparison.Ordinal) < 0)
                return;
            try { File.Delete(OfferWebKeyFile()); } catch { }
        }

        // Cached shop key, or a fresh registration with the licence code and machine id.
        private bool OfferWebKey(out string shop, out string key)
        {
            // On a false return, shop and key may hold partial or rejected values and must not be
            // used.
            shop = "";
            key = "";
            string path = OfferWebKeyFile();
            try
            {
                if (File.Exists(path))
                {
                    string s = File.ReadAllText(path, Encoding.UTF8);
                    shop = PrinterBridge.JsonStr(s, "shop") ?? "";
                    key = PrinterBridge.JsonStr(s, "key") ?? "";
                    // A cached file is accepted only with an 8-character shop id and a
                    // 64-character key; anything else falls through to a new registration.
                    if (shop.Length == 8 && key.Length == 64) return true;
                }
            }
            catch { }

            string code, machine;
            OfferWebLicence(out code, out machine);
            // Registration needs a non-empty licence code and exactly eight machine digits.
            if (code.Length == 0 || machine.Length != 8) return false;
            string body = "{\"lic\":" + OfferJsonStr(code) + ",\"machine\":" + OfferJsonStr(machine) + "}";
            int st;
            // The register call carries no signature headers, since there is no key yet.
            string resp = OfferWebHttp(OfferWebApi + "register", body, null, out st);
            if (st != 200) return false;
            shop = PrinterBridge.JsonStr(resp, "shop") ?? "";
            key = PrinterBridge.JsonStr(resp, "key") ?? "";
            if (shop.Length != 8 || key.Length != 64) return false;
            // A failed write of the key file is ignored. The fresh key is still returned, but the
            // next call registers again.
            try { WriteAtomic(path, Encoding.UTF8.GetBytes("{\"shop\":" + OfferJsonStr(shop) + ",\"key\":" + OfferJsonStr(key) + "}")); } catch { }
            return true;
        }

        private void OfferWebLicence(out string code, out string machine)
        {
            code = "";
            machine = "";
            try
            {
                string p = Path.Combine(StoreDir(), "kv.json");
                // The data directory's kv.json is used only when the store directory has none.
                if (!File.Exists(p)) p = Path.Combine(_dataDir, "kv.json");
                if (!File.Exists(p)) return;
                string s = File.ReadAllText(p, Encoding.UTF8);
                string lic = PrinterBridge.JsonStr(s, "torrelor_license") ?? "";
                // The licence value is itself read as JSON to extract its code field.
                code = (PrinterBridge.JsonStr(lic, "code") ?? "").Trim();
                string req = PrinterBridge.JsonStr(s, "torrelor_machine_req") ?? "";
                StringBuilder sb = new StringBuilder();
                // The machine id is the first eight ASCII digits of the request value, e.g.
                // "AB-1234-5678-9" gives "12345678". Fewer digits give a shorter id, which callers
                // reject.
                for (int i = 0; i < req.Length && sb.Length < 8; i++)
                    if (req[i] >= '0' && req[i] <= '9') sb.Append(req[i]);
                machine = sb.ToString();
            }
            catch { }
        }

        // Signed POST: HMAC-SHA256 over method, path, shop, timestamp, nonce and body hash.
        private string OfferWebPost(string op, string body, string shop, string key, out int status)
        {
            string path = "/o/api/" + op;
            byte[] raw = Encoding.UTF8.GetBytes(body);
            // The timestamp is whole Unix seconds in UTC, written in invariant culture.
            long secs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string ts = secs.ToString(CultureInfo.InvariantCulture);
            // The nonce is 16 random bytes written as 32 lowercase hex characters.
            byte[] nb = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(nb);
            StringBuilder nonce = new StringBuilder(32);
            for (int i = 0; i < nb.Length; i++) nonce.Append(nb[i].ToString("x2", CultureInfo.InvariantCulture));
            // Six lines joined by "\n": method, path, shop, timestamp, nonce and the SHA-256 hex
            // of the UTF-8 body. The body is hashed with the same encoding OfferWebHttp uses to
            // send it, so the hash covers the bytes actually posted.
            string canon = "POST\n" + path + "\n" + shop + "\n" + ts + "\n" + nonce.ToString() + "\n" + Sha256Hex(raw);
            string sig;
            // The HMAC key is the ASCII bytes of the key string itself, not bytes decoded from its
            // hex.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(key)))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(canon));
                StringBuilder sb = new StringBuilder(64);
                for (int i = 0; i < mac.Length; i++) sb.Append(mac[i].ToString("x2", CultureInfo.InvariantCulture));
                sig = sb.ToString();
            }
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["X-Torrelor-Shop"] = shop;
            headers["X-Torrelor-Ts"] = ts;
            headers["X-Torrelor-Nonce"] = nonce.ToString();
            headers["X-Torrelor-Sig"] = sig;
            return OfferWebHttp(OfferWebApi + op, body, headers, out status);
        }

        // One HTTPS POST, no proxy. Error bodies are returned with their status.
        internal static string OfferWebHttp(string url, string body, Dictionary<string, string> headers, out int status)
        {
            // In test mode no request is made; the caller sees status 0 and an empty body.
            if (TestMode.On) { status = 0; return ""; }
            status = 0;
            // Adds TLS 1.2 to the process-wide protocol set, affecting every later request in the
            // process.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req;
            try { req = (HttpWebRequest)WebRequest.Create(url); } catch { return ""; }
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // The 15-second limits apply to connecting and to each read or write.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "SYRALOR offer-web";
            // A null proxy makes the request go direct, bypassing any system proxy.
            req.Proxy = null;
            if (headers != null)
                foreach (KeyValuePair<string, string> kv in headers) req.Headers[kv.Key] = kv.Value;
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            try
            {
                req.ContentLength = data.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse er = ex.Response as HttpWebResponse;
                // Without an HTTP response, for example on DNS failure or timeout, status stays 0
                // and the body is empty.
                if (er == null) return "";
                try
                {
                    // HTTP error statuses come back with their real code and body, so callers can
                    // inspect refusal markers.
                    status = (int)er.StatusCode;
                    using (StreamReader rd = new StreamReader(er.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
                }
                catch { return ""; }
                finally { try { er.Close(); } catch { } }
            }
            catch { return ""; }
        }

        // ---- relay agent ----

        private static string ReadTestLanDeny()
        {
            // Returns the trimmed variable, or empty if it is unset or unreadable.
            try { return (Environment.GetEnvironmentVariable("TORRELOR_TEST_LAN_DENY") ?? "").Trim(); } catch { return ""; }
        }

        private static string RelayBase()
        {
            // Test mode: relay URL from TestMode.
            if (TestMode.RelayOk) return TestMode.RelayUrl;
            string b = "";
            try { b = (Environment.GetEnvironmentVariable("TORRELOR_RELAY_URL") ?? "").Trim(); } catch { }
            // The environment variable overrides the built-in default unless it is empty.
            if (b.Length == 0) b = RelayDefaultBase;
            // A trailing slash is ensured so that relative paths like "h/poll" append correctly.
            if (!b.EndsWith("/", StringComparison.Ordinal)) b += "/";
            return b;
        }

        private string RelayKeyFile()
        {
            return Path.Combine(StoreDir(), "relay-key.json");
        }

        // Install once: 3 long-poll threads.
        private void StartRelayAgent()
        {
            // The threads loop forever and are background threads, so they do not keep the process
            // alive. Each call starts three more threads, and each thread receives its index for
            // its start delay and name.
            for (int i = 0; i < 3; i++)
            {
                Thread t = new Thread(RelayPollLoop);
                t.IsBackground = true;
                t.Name = "TORRELOR-RELAY-" + i;
                t.Start(i);
            }
        }

        private string RelayInfoJson()
        {
            string shop, state; lock (_relayGate) { shop = _relayShop; state = _relayState; }
            // The literal null is returned until an 8-character shop is known. Because the machine
            // id is stored before registration succeeds, info can appear with "on" false.
            if (shop.Length != 8) return "null";
            return "{\"shop\":" + JsonQuote(shop) + ",\"on\":" + (state == "on" ? "true" : "false") + ",\"base\":" + JsonQuote(RelayBase()) + "}";
        }

        private string RelayStatusJson()
        {
            long age; string s;
            lock (_relayGate)
            {
                // lastOkAgoMs is -1 until the state has been "on" at least once; both it and the
                // JSON are built under the lock for a consistent snapshot.
                age = _relayOkTicks > 0 ? (long)(DateTime.UtcNow - new DateTime(_relayOkTicks, DateTimeKind.Utc)).TotalMilliseconds : -1;
                s = "{\"ok\":true,\"state\":" + JsonQuote(_relayState) + ",\"shop\":" + JsonQuote(_relayShop) + ",\"error\":" + JsonQuote(_relayErr) + ",\"lastOkAgoMs\":" + age.ToString(CultureInfo.InvariantCulture) + "}";
            }
            return s;
        }

        private void RelaySetState(string state, string err)
        {
            lock (_relayGate)
            {
                _relayState = state; _relayErr = err ?? "";
                // Only the "on" state refreshes the last-OK time.
                if (state == "on") _relayOkTicks = DateTime.UtcNow.Ticks;
            }
        }

        private void RelayPollLoop(object idx)
        {
            int i = idx is int ? (int)idx : 0;
            // Threads start 8.0 s, 8.7 s and 9.4 s after launch for indexes 0, 1 and 2.
            try { Thread.Sleep(8000 + i * 700); } catch { } // stagger the threads
            // The backoff doubles after network or unexpected failures, 3 s, 6 s, 12 s, 24 s, then
            // 30 s at most, and resets to 3 s after any 200 or 204.
            int backoff = 3000;
            while (true)
            {
                int wait = 0;
                try
                {
                    // Slave hosts do not poll; they recheck every 30 s.
                    if (HubKind() == "slave" || YunImg.IsSlaveDir(_dataDir))
                    { RelaySetState("slave", ""); wait = 30000; }
                    else
                    {
                        string shop, key;
                        // Without a key the thread waits 60 s; RelayEnsureKey has already set the
                        // reason in the state.
                        if (!RelayEnsureKey(out shop, out key)) { wait = 60000; }
                        else
                        {
                            int st; Dictionary<string, string> hs;
                            string myPub = ""; try { myPub = RelayEcdhPub(); } catch { }
                            // The poll body carries this host's ECDH public key, or an empty
                            // string if it cannot be produced. The 40-second timeout allows for
                            // the long poll.
                            byte[] data = RelaySigned("h/poll", Encoding.UTF8.GetBytes("{\"pub\":" + JsonQuote(myPub) + "}"), null, shop, key, 40000, out st, out hs);
                            if (st == 200 && data != null)
                            {
                                RelaySetState("on", ""); backoff = 3000;
                                // A missing relay id becomes empty, which RelayDispatch rejects.
                                string rid; hs.TryGetValue("x-relay-id", out rid);
                                RelayDispatch(rid ?? "", data, shop, key);
                            }
                            else if (st == 204) { RelaySetState("on", ""); backoff = 3000; }
                            else if (st == 403)
                            {
                                string err = data != null ? Encoding.UTF8.GetString(data) : "";
                                // The same refusal markers as OfferWebDropKey discard the relay
                                // key, so the next pass re-registers. A 403 waits the current
                                // backoff without doubling it.
                                if (err.IndexOf("\"sig\"", StringComparison.Ordinal) >= 0 || err.IndexOf("\"register\"", StringComparison.Ordinal) >= 0 || err.IndexOf("\"expired\"", StringComparison.Ordinal) >= 0) RelayDropKey();
                                RelaySetState("connecting", "403"); wait = backoff;
                            }
                            else { RelaySetState("connecting", st == 0 ? "net" : st.ToString(CultureInfo.InvariantCulture)); wait = backoff; backoff = Math.Min(backoff * 2, 30000); }
                        }
                    }
                }
                catch (ThreadAbortException) { throw; }
                catch { wait = backoff; backoff = Math.Min(backoff * 2, 30000); }
                if (wait > 0) { try { Thread.Sleep(wait); } catch { } }
            }
        }

        private void RelayDropKey()
        {
            // Only the key is cleared, not the shop; the key-length check in RelayEnsureKey then
            // fails and forces a reload or registration.
            lock (_relayGate) { _relayKey = ""; }
            try { File.Delete(RelayKeyFile()); } catch { }
        }

        private bool RelayEnsureKey(out string shop, out string key)
        {
            // Fast path: a copy of both values taken under the lock, with no file or network work.
            lock (_relayGate) { shop = _relayShop; key = _relayKey; }
            if (shop.Length == 8 && key.Length == 64) return true;

            // _relayRegGate makes the three poll threads register one at a time. It is always
            // taken before _relayGate, never while holding it.
            lock (_relayRegGate)
            {
                lock (_relayGate)
                {
                    // Rechecked after waiting, because another thread may have loaded or
                    // registered a key meanwhile.
                    if (_relayKey.Length == 64) { shop = _relayShop; key = _relayKey; return true; }
                }
                string path = RelayKeyFile();
                try
                {
                    if (File.Exists(path))
                    {
                        string s = File.ReadAllText(path, Encoding.UTF8);
                        string ss = PrinterBridge.JsonStr(s, "shop") ?? "", sk = PrinterBridge.JsonStr(s, "key") ?? "";
                        if (ss.Length == 8 && sk.Length == 64)
                        {
                            lock (_relayGate) { _relayShop = ss; _relayKey = sk; }
                            shop = ss; key = sk;
                            return true;
                        }
                    }
                }
                catch { }

                string code, machine;
                OfferWebLicence(out code, out machine);
                // The machine id is checked first, so a bad id is reported even when the licence
                // code is also missing.
                if (machine.Length != 8) { RelaySetState("nolic", "machine"); return false; }
                lock (_relayGate) { _relayShop = machine; } // shown before registration succeeds
                if (code.Length == 0) { RelaySetState("nolic", "lic"); return false; }

                string body = "{\"lic\":" + JsonQuote(code) + ",\"machine\":" + JsonQuote(machine) + "}";
                int st; Dictionary<string, string> hs;
                byte[] data = RelayHttp(RelayBase() + "h/register", Encoding.UTF8.GetBytes(body), "application/json; charset=utf-8", null, 15000, out st, out hs);
                string resp = data != null ? Encoding.UTF8.GetString(data) : "";
                if (st != 200)
                {
                    string e = PrinterBridge.JsonStr(resp, "error") ?? "";
                    // A 403 is shown as "nolic" and anything else as "connecting". The server's
                    // error text is preferred, then "net" for no response, then the status number.
                    RelaySetState(st == 403 ? "nolic" : "connecting", e.Length > 0 ? e : (st == 0 ? "net" : st.ToString(CultureInfo.InvariantCulture)));
                    return false;
                }
                string ns = PrinterBridge.JsonStr(resp, "shop") ?? "", nk = PrinterBridge.JsonStr(resp, "key") ?? "";
                if (ns.Length != 8 || nk.Length != 64) { RelaySetState("connecting", "reply"); return false; }
                lock (_relayGate) { _relayShop = ns; _relayKey = nk; }
                shop = ns; key = nk;
                // A failed write of the key file is ignored; the key stays in memory for this run.
                try { WriteAtomic(path, Encoding.UTF8.GetBytes("{\"shop\":" + JsonQuote(ns) + ",\"key\":" + JsonQuote(nk) + "}")); } catch { }
                return true;
            }
        }

        private void RelayDispatch(string rid, byte[] env, string shop, string key)
        {
            // Ids shorter than 16 or longer than 32 characters get no reply at all.
            if (rid.Length < 16 || rid.Length > 32) return;
            // Increment-then-check lets at most 12 requests run at once; the 13th concurrent one
            // is answered "busy". Each path decrements exactly once: here on rejection, in the
            // worker's finally, or on a failed start.
            if (Interlocked.Increment(ref _relayInflight) > 12)
            {
                // A request storm must NOT spawn a thread storm: shed explicitly as "busy".
                Interlocked.Decrement(ref _relayInflight);
                // The busy reply is sent on the poll thread itself, delaying that thread's next
                // poll.
                RelaySendResp(rid, null, "busy", shop, key);
                return;
            }
            Thread th = new Thread(delegate()
            {
                try
                {
                    try
                    {
                        string err;
                        byte[] resp = RelayServe(env, out err);
                        RelaySendResp(rid, resp, err, shop, key);
                    }
                    catch { RelaySendResp(rid, null, "host", shop, key); }
                }
                finally { Interlocked.Decrement(ref _relayInflight); }
            });
            th.IsBackground = true;
            th.Name = "TORRELOR-RELAY-REQ";
            try { th.Start(); }
            catch { Interlocked.Decrement(ref _relayInflight); RelaySendResp(rid, null, "busy", shop, key); }
        }

        // One retry when the first send came back with no status.
        private void RelaySendResp(string rid, byte[] env, string err, string shop, string key)
        {
            // The relay id header pairs the reply with its request; the error header is added only
            // when an error code is given.
            Dictionary<string, string> r = new Dictionary<string, string>();
            r["X-Relay-Id"] = rid;
            if (!string.IsNullOrEmpty(err)) r["X-Relay-Err"] = err;
            int st; Dictionary<string, string> hs;
            RelaySigned("h/resp", env ?? new byte[0], r, shop, key, 60000, out st, out hs);
            // Status 0 means no HTTP response was received, so the reply is tried once more. Any
            // HTTP status, even an error, is not retried; a null body is sent as empty.
            if (st == 0) RelaySigned("h/resp", env ?? new byte[0], r, shop, key, 60000, out st, out hs);
        }

        // Memory-only, bounded cache of relay key ids per hash.
        private string RelayKidOfHash(string h)
        {
            string v;
            lock (_relayKidOf)
            {
                if (_relayKidOf.TryGetValue(h, out v)) return v;
            }
            // The id is the first 32 hex characters, 128 bits, of SHA-256 over a fixed prefix
            // joined with the hash. It is computed outside the lock, so two threads may both
            // compute it, but the result is the same.
            v = Sha256Hex(Encoding.UTF8.GetBytes("torrelor-relay-kid|" + h)).Substring(0, 32);
            lock (_relayKidOf)
            {
                // When the cache holds more than 512 entries it is emptied whole, so it never
                // exceeds 513 entries.
                if (_relayKidOf.Count > 512) _relayKidOf.Clear();
                _relayKidOf[h] = v;
            }
            return v;
        }
    }
}

/*
 * Carries HTTP requests over an encrypted relay, both as the host that answers them and as a
 * client that sends them. Frames are AES-CBC encrypted and HMAC-SHA256 tagged, with keys derived
 * from a per-device hash; the frame names that hash through a key id. RelayServe finds the device
 * hash from the key id, opens the frame, checks the pairing code and routes the request through
 * the local handlers. It then seals a JSON-header-plus-body reply in the opposite direction.
 * RelayClientCall builds the same kind of frame, posts it through RelayHttp and unwraps the reply.
 * The RelayEcdh methods keep a persisted P-256 key for the web join path.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections.Generic;

#pragma warning disable 0219

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Maps a key id back to its device hash by computing the id of each known hash and
        /// comparing. Returns "" when nothing matches, and callers test for that with Length == 0.
        /// </summary>
        string RelayHashOfKid(string kid) {
            // The key set is copied while holding _dkLock, so the per-hash id computation and
            // comparison run without holding the lock.
            var hashes = new List<string>();
            lock (_dkLock) {
                foreach (string h in _dkByHash.Keys) hashes.Add(h);
            }
            for (int i = 0; i < hashes.Count; i++) {
                if (FixedTimeEq(RelayKidOfHash(hashes[i]), kid)) return hashes[i];
            }
            return "";
        }

        /// <summary>
        /// One-shot HMAC-SHA256 over a slice of data; the result is always 32 bytes.
        /// </summary>
        static byte[] RelayHmac(byte[] key, byte[] data, int off, int len) {
            using (var h = new System.Security.Cryptography.HMACSHA256(key))
                return h.ComputeHash(data, off, len);
        }

        /// <summary>
        /// Derives two independent 32-byte keys from the device hash string, one for AES and one
        /// for the HMAC tag, by keying HMAC with the hash and using a distinct fixed label for
        /// each. Both ends derive the same pair from the same hash, so no key material travels in
        /// the frame.
        /// </summary>
        static void RelayKeys(string h, out byte[] enc, out byte[] mac) {
            byte[] kb = Encoding.UTF8.GetBytes(h);
            byte[] encLabel = Encoding.UTF8.GetBytes("torrelor-relay-enc");
            byte[] macLabel = Encoding.UTF8.GetBytes("torrelor-relay-mac");
            enc = RelayHmac(kb, encLabel, 0, encLabel.Length);
            mac = RelayHmac(kb, macLabel, 0, macLabel.Length);
        }

        /// <summary>
        /// Compares n bytes by OR-ing the XOR of every pair, so the loop runs the full length no
        /// matter where the first difference is. An earlier mismatch does not return sooner.
        /// </summary>
        static bool BytesEq(byte[] a, int ao, byte[] b, int bo, int n) {
            int diff = 0;
            for (int i = 0; i < n; i++) diff |= a[ao + i] ^ b[bo + i];
            return diff == 0;
        }

        // Frame: "HR1" + dir + 32B kid + 16B IV + AES-CBC ciphertext + HMAC-SHA256 (32B)
        static byte[] RelayOpen(byte[] env, char dir, string h) {
            // The 100-byte floor is the smallest legal frame: a 52-byte header, one 16-byte cipher
            // block and a 32-byte tag.
            if (env == null || env.Length < 100) return null;
            // The fourth byte is the direction. A frame sealed as 'Q' (request) will not open as
            // 'S' (reply), so a reply cannot be replayed as a request.
            if (env[0] != (byte)'H' || env[1] != (byte)'R' || env[2] != (byte)'1' || env[3] != (byte)dir) return null;
            byte[] enc, mac;
            RelayKeys(h, out enc, out mac);
            // The tag covers every byte before it, header and key id included, and it is checked
            // before any decryption is attempted.
            byte[] want = RelayHmac(mac, env, 0, env.Length - AiqTokMax);
            if (!BytesEq(want, 0, env, env.Length - AiqTokMax, AiqTokMax)) return null;
            // The ciphertext sits between the 52-byte header and the trailing tag and must be a
            // whole number of AES blocks. For example, a 148-byte frame leaves 148 - 52 - 32 = 64
            // bytes, which is four blocks.
            int clen = env.Length - 52 - AiqTokMax;
            if (clen <= 0 || clen % 16 != 0) return null;
            byte[] iv = new byte[16];
            // The IV follows the 4-byte magic and the key id field, at offset 36.
            Buffer.BlockCopy(env, 36, iv, 0, 16);
            using (var aes = System.Security.Cryptography.Aes.Create()) {
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                aes.Key = enc;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(env, 52, clen);
            }
        }

        /// <summary>
        /// Builds a frame laid out as RelayOpen expects: magic and direction, key id, random IV,
        /// ciphertext, then the HMAC over everything before it.
        /// </summary>
        static byte[] RelaySeal(byte[] plain, char dir, string kid, string h) {
            byte[] enc, mac;
            RelayKeys(h, out enc, out mac);
            byte[] iv = new byte[16];
            // A fresh random IV per frame means that sealing the same plaintext twice gives
            // different ciphertext.
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(iv);
            byte[] cipher;
            using (var aes = System.Security.Cryptography.Aes.Create()) {
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                aes.Key = enc;
                aes.IV = iv;
                using (var ct = aes.CreateEncryptor())
                    cipher = ct.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] kb = Encoding.ASCII.GetBytes(kid);
            // Total size is the 52 header bytes plus the padded ciphertext plus the tag; PKCS7
            // always adds 1 to 16 bytes of padding.
            byte[] env = new byte[52 + cipher.Length + AiqTokMax];
            env[0] = (byte)'H';
            env[1] = (byte)'R';
            env[2] = (byte)'1';
            env[3] = (byte)dir;
            // Exactly AiqTokMax bytes of the ASCII key id are copied, so kid must be at least that
            // long.
            Buffer.BlockCopy(kb, 0, env, 4, AiqTokMax);
            Buffer.BlockCopy(iv, 0, env, 36, 16);
            Buffer.BlockCopy(cipher, 0, env, 52, cipher.Length);
            // The tag is computed over the frame before the tag bytes are filled in, which matches
            // the range RelayOpen verifies.
            byte[] tag = RelayHmac(mac, env, 0, env.Length - AiqTokMax);
            Buffer.BlockCopy(tag, 0, env, env.Length - AiqTokMax, AiqTokMax);
            return env;
        }

        /// <summary>
        /// Handles one relayed request frame and returns a sealed reply frame, or null with err set
        /// to "bad", "starting" or "key". Steps run in order: find the key, open the frame, parse
        /// the header, check the code, route, then seal.
        /// </summary>
        byte[] RelayServe(byte[] env, out string err) {
            err = "";
            if (env == null || env.Length < 36) { err = "bad"; return null; }
            // Join frames are handed off before any device key lookup, since they do not use the
            // device-key scheme.
            if (env[3] == (byte)'J') return RelayWebJoin(env, out err);
            if (!DeviceKeysReady()) { err = "starting"; return null; }
            string kid = Encoding.ASCII.GetString(env, 4, AiqTokMax);
            string hash = RelayHashOfKid(kid);
            // On a miss the device keys are reloaded, subject to a throttle, and the lookup is
            // tried once more, so a device paired after the last load can still be found.
            if (hash.Length == 0 && ReloadDeviceKeysThrottled()) hash = RelayHashOfKid(kid);
            if (hash.Length == 0) { err = "key"; return null; }
            byte[] ip = RelayOpen(env, 'Q', hash);
            if (ip == null) { err = "key"; return null; }
            // The opened plaintext is one line of flat JSON, a newline (byte 10), then the raw
            // request body.
            int nl = Array.IndexOf(ip, (byte)10);
            if (nl < 0) { err = "bad"; return null; }
            var ph = RelayFlatJson(Encoding.UTF8.GetString(ip, 0, nl));
            string id = RelayGet(ph, "id");
            string path = RelayGet(ph, "p");
            if (id.Length < 16 || path.Length == 0 || path[0] != '/') { err = "bad"; return null; }
            string code = RelayGet(ph, "code");
            // When the header has no "code" field, the "k" query parameter of the path is used
            // instead.
            if (code.Length == 0) code = QueryVal(path, "k") ?? "";
            // Being able to open the frame is not enough on its own. The sender must also present
            // a 20 to 200 character code whose SHA-256 hex equals the device hash that keyed the
            // frame.
            if (code.Length < 20 || code.Length > 200 || !FixedTimeEq(Sha256Hex(code.Trim()), hash)) { err = "key"; return null; }

            var req = new HttpReq();
            req.Method = RelayGet(ph, "m");
            if (req.Method.Length == 0) req.Method = "GET";
            req.Path = path;
            // Body length counts everything after the newline; with nothing after it, blen is 0
            // and Body is an empty array.
            int blen = ip.Length - nl - 1;
            req.Body = new byte[blen];
            if (blen > 0) Buffer.BlockCopy(ip, nl + 1, req.Body, 0, blen);
            if (RelayGet(ph, "z") == "1" && blen > 0) {
                // A compressed body is inflated with an output cap; going over the cap or having
                // bad gzip data throws, and the request is rejected as "bad".
                try { req.Body = RelayGunzip(req.Body, 83886080); } catch { err = "bad"; return null; }
            }
            req.AuthCode = code.Trim();
            req.DeviceId = RelayGet(ph, "dev");
            req.DeviceKind = RelayGet(ph, "kind");
            req.DeviceTerm = RelayGet(ph, "term");
            req.UserName = RelayGet(ph, "user");
            req.Range = RelayGet(ph, "range");
            req.IfModifiedSince = RelayGet(ph, "ims");
            req.UserAgent = "torrelor-relay";
            // Relayed requests have no real peer address, so the request carries IPAddress.Any
            // together with the Relay flag.
            req.RemoteIp = IPAddress.Any;
            req.Tcp = true;
            req.Relay = true;

            string lp = path.ToLowerInvariant();
            bool webKey = false, webPos = false;
            // The device kind is read under _dkLock. If the hash is missing, dk stays null and
            // both flags stay false.
            lock (_dkLock) {
                DevKey dk;
                if (_dkByHash.TryGetValue(hash, out dk) && dk != null && dk.Kind == "web") webKey = true;
                if (dk != null && dk.Kind == "webpos") webPos = true;
            }
            HttpRes res;
            // Peer join and update file paths are always refused over the relay, whatever the key
            // kind.
            if (lp.StartsWith("/api/peer/join", StringComparison.Ordinal) || lp.StartsWith("/api/update/file", StringComparison.Ordinal))
                res = Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
            else if (webKey && !RelayWebAllowed(req.Method.ToUpperInvariant(), path, req.Body))
                res = Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
            else if (webPos)
                res = RelayWebPosServe(req, RelayGet(ph, "sess"));
            else
                res = Handle(req);
            if (res == null) res = Json(500, "{\"ok\":false}");

            // A response that names a file is sent inline: FileCount bytes are read from
            // FileOffset. If FileCount is over RelayMaxRaw, a 413 JSON reply is sent instead.
            byte[] rb = res.Body ?? new byte[0];
            string cr = "";
            if (!string.IsNullOrEmpty(res.FilePath)) {
                if (res.FileCount > RelayMaxRaw) {
                    res = Json(413, "{\"ok\":false,\"error\":\"relay_too_big\"}");
                    rb = res.Body;
                } else {
                    rb = new byte[res.FileCount];
                    // The file is opened with share flags that allow others to keep reading,
                    // writing or deleting it while the range is copied.
                    using (var fs = new FileStream(res.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                        fs.Seek(res.FileOffset, SeekOrigin.Begin);
                        int got = 0;
                        while (got < rb.Length) {
                            int n = fs.Read(rb, got, rb.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                    }
                    // For partial content the range is sent as a Content-Range value. For example,
                    // offset 100, count 50 and total 1000 give "bytes 100-149/1000".
                    if (res.Code == 206)
                        cr = "bytes " + res.FileOffset + "-" + (res.FileOffset + res.FileCount - 1) + "/" + res.FileTotal;
                }
            }

            bool gz = false;
            string ctype = res.ContentType ?? "";
            bool noZip = RelayGet(ph, "nz") == "1";
            // The reply is gzipped only when the client did not send nz=1, the body is at least
            // 1024 bytes, it is not an image type and it is within RelayMaxRaw. The compressed
            // form is kept only if it is actually smaller.
            if (!noZip && rb.Length >= 1024 && ctype.IndexOf("image/", StringComparison.OrdinalIgnoreCase) < 0 && rb.Length <= RelayMaxRaw) {
                try {
                    byte[] c = RelayGzip(rb);
                    if (c.Length < rb.Length) { rb = c; gz = true; }
                } catch { }
            }
            // A body that is still over the size cap after compression becomes a 413 JSON reply,
            // and the gzip flag is cleared to match.
            if (rb.Length > 33550336) {
                res = Json(413, "{\"ok\":false,\"error\":\"relay_too_big\"}");
                rb = res.Body;
                gz = false;
            }
            string cc = res.NoStore ? "no-store" : (res.CacheControl ?? "");
            // The reply header echoes the request id so the client can pair the reply with its
            // request. It also carries status, type, last-modified, cache control, content range
            // and the gzip flag.
            string meta = "{\"id\":" + JsonQuote(id)
                + ",\"s\":" + res.Code.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"t\":" + JsonQuote(res.ContentType ?? "")
                + ",\"lm\":" + JsonQuote(res.LastModified ?? "")
                + ",\"cc\":" + JsonQuote(cc)
                + ",\"cr\":" + JsonQuote(cr)
                + ",\"z\":" + (gz ? "\"1\"" : "\"\"") + "}\n";
            byte[] hdr = Encoding.UTF8.GetBytes(meta);
            byte[] plain = new byte[hdr.Length + rb.Length];
            Buffer.BlockCopy(hdr, 0, plain, 0, hdr.Length);
            Buffer.BlockCopy(rb, 0, plain, hdr.Length, rb.Length);
            // The reply is sealed as 'S' with the same key id and hash the request used.
            return RelaySeal(plain, 'S', kid, hash);
        }

        static byte[] RelayGzip(byte[] data) {
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing
            // it first writes the final gzip block, so ToArray returns a complete stream.
            using (var ms = new MemoryStream(data.Length / 4 + 64)) {
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true))
                    gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Inflates in 64 KB chunks and throws InvalidDataException as soon as the output grows
        /// past max. Callers turn that into an error reply.
        /// </summary>
        static byte[] RelayGunzip(byte[] data, int max) {
            using (var src = new MemoryStream(data))
            using (var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress))
            using (var dst = new MemoryStream(data.Length * 4)) {
                byte[] tmp = new byte[65536];
                int n;
                while ((n = gz.Read(tmp, 0, tmp.Length)) > 0) {
                    dst.Write(tmp, 0, n);
                    if (dst.Length > max) throw new InvalidDataException("too big");
                }
                return dst.ToArray();
            }
        }

        /// <summary>
        /// Returns "" for a null map, a missing key or a null value, so callers can test Length
        /// without null checks.
        /// </summary>
        static string RelayGet(Dictionary<string, string> d, string k) {
            string v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return v;
        }

        // Flat one-level JSON object: string keys, string or bare values
        static Dictionary<string, string> RelayFlatJson(string s) {
            // Parsing begins after the first '{'. Keys must be quoted; separators are spaces,
            // commas, tabs and CR. Nested objects and arrays are not handled.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (s == null) return d;
            int i = s.IndexOf('{');
            if (i < 0) return d;
            i++;
            while (i < s.Length) {
                while (i < s.Length && (s[i] == ' ' || s[i] == ',' || s[i] == '\t' || s[i] == '\r')) i++;
                // Parsing stops at the first character that cannot start a key, which includes the
                // closing '}'.
                if (i >= s.Length || s[i] != '"') break;
                string k = RelayJsonString(s, ref i);
                while (i < s.Length && (s[i] == ' ' || s[i] == ':')) i++;
                if (i >= s.Length) break;
                string v;
                if (s[i] == '"') {
                    v = RelayJsonString(s, ref i);
                } else {
                    int st = i;
                    while (i < s.Length && s[i] != ',' && s[i] != '}') i++;
                    v = s.Substring(st, i - st).Trim();
                    if (v == "null") v = "";
                }
                // A repeated key keeps its last value.
                if (k != null) d[k] = v;
            }
            return d;
        }

        /// <summary>
        /// Expects i on an opening quote and leaves i just past the closing quote. An unterminated
        /// string returns whatever was collected, with i at the end of the input.
        /// </summary>
        static string RelayJsonString(string s, ref int i) {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length) {
                char ch = s[i++];
                if (ch == '"') return sb.ToString();
                if (ch != '\\' || i >= s.Length) { sb.Append(ch); continue; }
                char esc = s[i++];
                switch (esc) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 <= s.Length) {
                            int cp;
                            if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out cp))
                                sb.Append((char)cp);
                            i += 4;
                        } else {
                            sb.Append(esc);
                        }
                        break;
                    // Any other escape, such as \" \\ or \/, appends the escaped character itself.
                    default: sb.Append(esc); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends one request through the relay for the shop and returns a JSON string in every
        /// case. Failures come back as {"ok":false,...} with a short "_error" tag, or
        /// "error":"need_pair" when the relay rejects the key.
        /// </summary>
        string RelayClientCall(string baseUrl, string shop, string code, string method, string pathAndQuery, byte[] body, string device, string kind, string user, int timeoutMs) {
            if (string.IsNullOrEmpty(code) || code.Length < 20) return "{\"ok\":false,\"_error\":\"relay nokey\"}";
            if (shop == null || shop.Length != 8) return "{\"ok\":false,\"_error\":\"relay shop\"}";
            // The client derives the same hash and key id the host stores for this code, so both
            // ends arrive at the same AES and HMAC keys.
            string hash = Sha256Hex(code.Trim());
            string kid = RelayKidOfHash(hash);
            byte[] nb = new byte[12];
            using (var rngx = new System.Security.Cryptography.RNGCryptoServiceProvider()) rngx.GetBytes(nb);
            // The 12 random bytes become a 24-character hex id. That meets the host's 16-character
            // minimum, and the id must come back unchanged in the reply.
            StringBuilder nsx = new StringBuilder(24);
            for (int i = 0; i < nb.Length; i++) nsx.Append(nb[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            string id = nsx.ToString();

            // body gzip if compressible; header json + body
            byte[] bo = body ?? new byte[0];
            bool gz = false;
            // Request bodies are compressed only from 4096 bytes up, and only when gzip actually
            // shrinks them.
            if (bo.Length >= 4096) {
                try {
                    byte[] c = RelayGzip(bo);
                    if (c.Length < bo.Length) { bo = c; gz = true; }
                } catch { }
            }
            string meta = "{\"id\":" + JsonQuote(id) + ",\"m\":" + JsonQuote(string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant())
                + ",\"p\":" + JsonQuote(pathAndQuery)
                + ",\"code\":" + JsonQuote(code.Trim())
                + ",\"dev\":" + JsonQuote(device ?? "")
                + ",\"kind\":" + JsonQuote(kind ?? "")
                + ",\"user\":" + JsonQuote(user ?? "")
                + (gz ? ",\"z\":\"1\"" : "") + "}\n";
            byte[] hdr = Encoding.UTF8.GetBytes(meta);
            byte[] plain = new byte[hdr.Length + bo.Length];
            Buffer.BlockCopy(hdr, 0, plain, 0, hdr.Length);
            Buffer.BlockCopy(bo, 0, plain, hdr.Length, bo.Length);

            byte[] env = RelaySeal(plain, 'Q', kid, hash);
            if (env.Length > 33554432) return "{\"ok\":false,\"_error\":\"relay too_big\"}";

            // The timeout is clamped to 20 to 60 seconds. For example, 5000 ms becomes 20000 ms
            // and 90000 ms becomes 60000 ms.
            int to = Math.Max(timeoutMs, 20000);
            if (to > 60000) to = 60000;
            int st;
            Dictionary<string, string> rh;
            string baseU = string.IsNullOrEmpty(baseUrl) ? RelayBase() : baseUrl;
            if (!baseU.EndsWith("/", StringComparison.Ordinal)) baseU += "/";
            byte[] rb = RelayHttp(baseU + "p/" + shop, env, "application/octet-stream", null, to, out st, out rh);
            if (rb == null) return "{\"ok\":false,\"_error\":\"relay net\"}";
            if (st != 200) {
                // 错文本走 JSON.stringify，免手拼引号
                string msg = Encoding.UTF8.GetString(rb);
                string emsg = PrinterBridge.JsonStr(msg, "error") ?? "";
                // A relay "relay_key" error is reported as need_pair so the caller knows the
                // device has to pair again.
                if (emsg == "relay_key") return "{\"ok\":false,\"error\":\"need_pair\"}";
                return "{\"ok\":false,\"_error\":" + JsonQuote("relay " + (emsg.Length > 0 ? emsg : st.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "}";
            }
            // Replies must be sealed in the 'S' direction with the same hash; a wrong tag or
            // direction is reported as "relay mac".
            byte[] ip = RelayOpen(rb, 'S', hash);
            if (ip == null) return "{\"ok\":false,\"_error\":\"relay mac\"}";
            int nl = Array.IndexOf(ip, (byte)10);
            if (nl < 0) return "{\"ok\":false,\"_error\":\"relay bad\"}";
            var ph = RelayFlatJson(Encoding.UTF8.GetString(ip, 0, nl));
            // An id that does not match means the reply belongs to a different request, so it is
            // rejected.
            if (RelayGet(ph, "id") != id) return "{\"ok\":false,\"_error\":\"relay id\"}";
            byte[] pb = new byte[ip.Length - nl - 1];
            Buffer.BlockCopy(ip, nl + 1, pb, 0, pb.Length);
            if (RelayGet(ph, "z") == "1") {
                try { pb = RelayGunzip(pb, RelayMaxRaw); } catch { return "{\"ok\":false,\"_error\":\"relay gzip\"}"; }
            }
            string resp = Encoding.UTF8.GetString(pb);
            int code2;
            int.TryParse(RelayGet(ph, "s"), out code2);
            // Error statuses whose body is not JSON are replaced with a short "HTTP <code>" error,
            // so callers always get JSON back.
            if (code2 >= 400 && !resp.TrimStart().StartsWith("{", StringComparison.Ordinal))
                return "{\"ok\":false,\"_error\":" + JsonQuote("HTTP " + code2) + "}";
            return resp;
        }

        /// <summary>
        /// Posts to a relay operation with a signed header set. The signature is HMAC-SHA256, keyed
        /// by the ASCII key, over "POST", the URL path, shop, Unix seconds, a random nonce and the
        /// body's SHA-256 hex, joined by newlines.
        /// </summary>
        byte[] RelaySigned(string op, byte[] body, Dictionary<string, string> extra, string shop, string key, int timeoutMs, out int status, out Dictionary<string, string> respHeaders) {
            string url = RelayBase() + op;
            string path;
            // The signed path is the absolute path of the full URL; if the URL cannot be parsed, a
            // fallback path is signed instead.
            try { path = new Uri(url).AbsolutePath; } catch { path = "/relay/" + op; }
            long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string tss = ts.ToString(System.Globalization.CultureInfo.InvariantCulture);
            byte[] nb = new byte[16];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(nb);
            StringBuilder ns = new StringBuilder(32);
            for (int i = 0; i < nb.Length; i++) ns.Append(nb[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            string nonce = ns.ToString();
            string canon = "POST\n" + path + "\n" + shop + "\n" + tss + "\n" + nonce + "\n" + Sha256Hex(body);
            byte[] mac;
            using (var h = new System.Security.Cryptography.HMACSHA256(Encoding.ASCII.GetBytes(key)))
                mac = h.ComputeHash(Encoding.UTF8.GetBytes(canon));
            StringBuilder sb = new StringBuilder(64);
            for (int i = 0; i < mac.Length; i++) sb.Append(mac[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            string sig = sb.ToString();
            var h2 = new Dictionary<string, string>();
            h2["X-Torrelor-Shop"] = shop;
            h2["X-Torrelor-Ts"] = tss;
            h2["X-Torrelor-Nonce"] = nonce;
            h2["X-Torrelor-Sig"] = sig;
            // Extra headers are applied last, so they can replace any of the four signature
            // headers.
            if (extra != null) foreach (var kv in extra) h2[kv.Key] = kv.Value;
            return RelayHttp(url, body, "application/octet-stream", h2, timeoutMs, out status, out respHeaders);
        }

        /// <summary>
        /// Tries the primary transport first. The HttpWebRequest path is used only when that call
        /// returns status 0 and asks for the fallback.
        /// </summary>
        static byte[] RelayHttp(string url, byte[] body, string ctype, Dictionary<string, string> headers, int timeoutMs, out int status, out Dictionary<string, string> respHeaders) {
            bool tryWeb;
            byte[] r = RelayNet.Post(url, body, ctype, headers, timeoutMs, out status, out respHeaders, out tryWeb);
            if (status != 0 || !tryWeb) return r;
            return RelayHttpWeb(url, body, ctype, headers, timeoutMs, out status, out respHeaders);
        }

        /// <summary>
        /// Fallback POST. On failure it returns null with status 0; otherwise it returns the body
        /// with response header names lowercased.
        /// </summary>
        static byte[] RelayHttpWeb(string url, byte[] body, string ctype, Dictionary<string, string> headers, int timeoutMs, out int status, out Dictionary<string, string> respHeaders) {
            status = 0;
            respHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
            // TLS 1.2 is added to the process-wide protocol set, which affects every later
            // ServicePointManager connection too.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            System.Net.HttpWebRequest q;
            try { q = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url); } catch { return null; }
            q.Method = "POST"; q.ContentType = ctype; q.Timeout = timeoutMs; q.ReadWriteTimeout = timeoutMs;
            q.UserAgent = "SYRALOR relay";
            q.Proxy = null;
            q.KeepAlive = true;
            // The per-host connection limit is raised to at least 17 and Expect: 100-continue is
            // turned off, so each POST sends its body right away.
            q.ServicePoint.ConnectionLimit = Math.Max(q.ServicePoint.ConnectionLimit, 17);
            q.ServicePoint.Expect100Continue = false;
            q.ServicePoint.UseNagleAlgorithm = false;
            if (headers != null) foreach (var kv in headers) q.Headers[kv.Key] = kv.Value;
            byte[] buf = body ?? new byte[0];
            HttpWebResponse resp = null;
            try {
                q.ContentLength = buf.Length;
                using (var rs = q.GetRequestStream()) rs.Write(buf, 0, buf.Length);
                try { resp = (HttpWebResponse)q.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) return null; }
                status = (int)resp.StatusCode;
                foreach (string k in resp.Headers.AllKeys) respHeaders[k.ToLowerInvariant()] = resp.Headers[k];
                using (var stm = resp.GetResponseStream())
                using (var ms = new MemoryStream()) {
                    byte[] tmp = new byte[65536];
                    int n;
                    while ((n = stm.Read(tmp, 0, tmp.Length)) > 0) {
                        ms.Write(tmp, 0, n);
                        // A response body that grows past KbOutboxMax is dropped and null is
                        // returned, though status keeps the value already read.
                        if (ms.Length > KbOutboxMax) return null;
                    }
                    return ms.ToArray();
                }
            } catch { status = 0; return null;
            } finally { if (resp != null) try { resp.Close(); } catch { } }
        }

        string RelayEcdhFile() {
            return Path.Combine(StoreDir(), "relay-ecdh.key");
        }

        // P-256 key kept DPAPI-protected on disk; returns the uncompressed public point as base64
        string RelayEcdhPub() {
            lock (_webJoinLock) {
                if (_relayEcdh != null) return _relayEcdhPub;
                System.Security.Cryptography.CngKey key = null;
                string file = RelayEcdhFile();
                try {
                    if (File.Exists(file)) {
                        // The private key blob is decrypted with the LocalMachine DPAPI scope. An
                        // unreadable or missing file falls through to creating a new key.
                        byte[] blob = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                        key = System.Security.Cryptography.CngKey.Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPrivateBlob);
                    }
                } catch { key = null; }
                if (key == null) {
                    var cp = new System.Security.Cryptography.CngKeyCreationParameters();
                    cp.ExportPolicy = System.Security.Cryptography.CngExportPolicies.AllowPlaintextExport;
                    key = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDiffieHellmanP256, null, cp);
                    try {
                        byte[] priv = key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPrivateBlob);
                        // If saving the new key fails, the error is ignored; the key then lasts
                        // only for this process and the next start creates another.
                        WriteAtomic(file, System.Security.Cryptography.ProtectedData.Protect(priv, null, System.Security.Cryptography.DataProtectionScope.LocalMachine));
                    } catch { }
                }
                var ecdh = new System.Security.Cryptography.ECDiffieHellmanCng(key);
                // With the Hash KDF and SHA-256, DeriveKeyMaterial returns the SHA-256 of the raw
                // shared secret, 32 bytes.
                ecdh.KeyDerivationFunction = System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                _relayEcdh = ecdh;
                byte[] pub = key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
                // An ECC public blob has an 8-byte header followed by X and Y, 32 bytes each.
                // Prefixing 0x04 gives the 65-byte uncompressed point encoding.
                byte[] point = new byte[65];
                point[0] = 4;
                Buffer.BlockCopy(pub, 8, point, 1, 64);
                _relayEcdhPub = Convert.ToBase64String(point);
                return _relayEcdhPub;
            }
        }

        /// <summary>
        /// Reads a 65-byte uncompressed point at off, so env needs at least off + 65 bytes. It
        /// returns null when the point is not in uncompressed form.
        /// </summary>
        byte[] RelayEcdhSecret(byte[] env, int off) {
            if (env[off] != 4) return null;
            // Called only to make sure _relayEcdh has been created before it is used below.
            RelayEcdhPub();
            // Builds a P-256 ECDH public blob: the "ECK1" magic, a 32-byte key length, then X and
            // Y copied from the peer point.
            byte[] blob = new byte[72];
            blob[0] = (byte)'E';
            blob[1] = (byte)'C';
            blob[2] = (byte)'K';
            blob[3] = (byte)'1';
            blob[4] = 32;
            Buffer.BlockCopy(env, off + 1, blob, 8, 64);
            using (var peer = System.Security.Cryptography.CngKey.Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob)) {
                lock (_webJoinLock) return ((System.Security.Cryptography.ECDiffieHellmanCng)_relayEcdh).DeriveKeyMaterial(peer);
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed class PosClient
    {
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        /// <summary>
        /// Callback invoked on the poll thread, not the UI thread, and any exception it throws is
        /// swallowed. Callbacks assigned after construction see only notifications polled after
        /// assignment.
        /// </summary>
        public Action ShopChanged;
        public Action<string> LiveIngest;
        public Func<string, string> PrintTicket;
        /// <summary>
        /// Volatile so the poll thread sees Dispose's write without locking.
        /// </summary>
        private volatile bool _run = true;
        /// <summary>
        /// Last notify sequence reported by the host. It is read and written only on the poll
        /// thread and sent as since= on the next poll.
        /// </summary>
        private int _seq = 0;
        private readonly Thread _poll;
        /// <summary>
        /// Polling starts immediately, before the caller has a chance to assign the callback
        /// fields.
        /// </summary>
        public PosClient(int port)
        {
            Port = port;
            _poll = new Thread(PollLoop);
            _poll.IsBackground = true;
            _poll.Name = "TORRELOR-UI-NOTIFY";
            _poll.Start();
        }
        /// <summary>
        /// Only clears the run flag. The loop notices it within about 50 ms of its current sleep
        /// slice or after an in-flight poll times out; the thread is not joined.
        /// </summary>
        public void Dispose() { _run = false; }
        /// <summary>
        /// Environment.TickCount in milliseconds at the last 200 reply from a notify poll, seeded
        /// with construction time so a fresh client does not look stale.
        /// </summary>
        private volatile int _lastOkAt = Environment.TickCount;
        public int LastOkAt { get { return _lastOkAt; } private set { _lastOkAt = value; } }
        public void Repoint(int port)
        {
            // The port is left unchanged when TestMode.LocalPortOk rejects it.
            if (!TestMode.LocalPortOk(port)) return;
            Port = port;
        }

        public string ShopFile()
        {
            return Path.Combine(AppPaths.Data, "shop.json");
        }

        /// <summary>
        /// Returns 0 for a missing file or any I/O error, and clamps lengths above int.MaxValue so
        /// a huge file still yields a positive count.
        /// </summary>
        public int ShopBootBytes()
        {
            try
            {
                string p = ShopFile();
                if (!File.Exists(p)) return 0;
                long n = new FileInfo(p).Length;
                if (n > int.MaxValue) return int.MaxValue;
                return (int)n;
            }
            catch { return 0; }
        }

        public void EnsureShopRecovered()
        {
            UiRpc("ensure-shop", null);
        }

        public string ShopBootJson()
        {
            try
            {
                string p = ShopFile();
                // A zero-length file is treated the same as a missing one, giving callers a
                // parseable error object instead of empty text.
                if (!File.Exists(p) || new FileInfo(p).Length == 0)
                    return "{\"ok\":false,\"error\":\"missing\"}";
                return File.ReadAllText(p, Encoding.UTF8);
            }
            catch { return "{\"ok\":false,\"error\":\"read\"}"; }
        }

        public string UsersBootJson()
        {
            string raw = UiGet("/api/ui/users");
            // HttpText returns the body whatever the status, so this default applies only when the
            // reply body is empty.
            if (string.IsNullOrEmpty(raw)) return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
            return raw;
        }

        public string TicketLayoutBootJson()
        {
            return UiGet("/api/ui/ticket-layout");
        }

        public string HeldTicketsBootJson()
        {
            return UiGet("/api/ui/held");
        }

        public string OpenCartBootJson()
        {
            return UiGet("/api/ui/open-cart");
        }

        public string DeviceRole()
        {
            string m = UiGet("/api/ui/meta");
            string r = PrinterBridge.JsonStr(m, "role");
            // Any value other than slave, case-insensitively, including an empty or failed meta
            // reply, yields host.
            return string.Equals(r, "slave", StringComparison.OrdinalIgnoreCase) ? "slave" : "host";
        }

        public string DeviceId()
        {
            // Fetches meta again rather than sharing DeviceRole's reply, so each call costs one
            // request.
            string m = UiGet("/api/ui/meta");
            return PrinterBridge.JsonStr(m, "deviceId");
        }

        /// <summary>
        /// Forwards the caller's auth, device, kind and user headers and returns the full status,
        /// type and body, with a 120-second timeout instead of the usual 30.
        /// </summary>
        public HttpHost.LocalHttp ServeLocal(string method, string pathAndQuery, byte[] body, string authCode, string deviceId, string kind, string user)
        {
            return Http(method, pathAndQuery, body, authCode, deviceId, kind, user, 120000);
        }

        public void WriteUsersRaw(string json)
        {
            UiRpc("write-users", json);
        }

        public void WriteStoreFile(string name, string text)
        {
            // The name is escaped and joined after an ampersand, so it reaches the service as a
            // separate name query parameter next to op=write-store.
            UiRpc("write-store&name=" + Uri.EscapeDataString(name == null ? "" : name), text);
        }

        public void MemosMergeRaw(string json)
        {
            // A null or empty payload is not sent at all.
            if (string.IsNullOrEmpty(json)) return;
            HttpText("POST", "/api/memos", Encoding.UTF8.GetBytes(json));
        }

        public void WriteTicketLayoutRaw(string json)
        {
            UiRpc("write-ticket-layout", json);
        }

        public void WriteHeldTicketsRaw(string json)
        {
            UiRpc("write-held-tickets", json);
        }

        public void WriteHeldVendorReturnsRaw(string json)
        {
            UiRpc("write-held-vendor-returns", json);
        }

        public void WriteShopRaw(string json)
        {
            UiRpc("write-shop", json);
        }

        public string PrintNowJson(string printer, string text, string image, string paper)
        {
            return PrintNowJson(printer, text, image, paper, "");
        }

        public string PrintNowJson(string printer, string text, string image, string paper, string pt)
        {
            string body = "{\"printer\":" + PrinterBridge.JsonQuote(printer)
                + ",\"text\":" + PrinterBridge.JsonQuote(text)
                + ",\"image\":" + PrinterBridge.JsonQuote(image)
                + ",\"paper\":" + PrinterBridge.JsonQuote(paper)
                + (string.IsNullOrEmpty(pt) ? "" : ",\"pt\":" + PrinterBridge.JsonQuote(pt))
                + "}";
            return HttpText("POST", "/api/print", Encoding.UTF8.GetBytes(body));
        }

        public string PrintDirectJson(bool save, string body)
        {
            // save picks POST with the given body, or "{}" when it is null. Otherwise a bodyless
            // GET is sent.
            string method = save ? "POST" : "GET";
            string req = save ? HttpText(method, "/api/print-direct", Encoding.UTF8.GetBytes(body ?? "{}"))
                              : HttpText(method, "/api/print-direct", null);
            if (!string.IsNullOrEmpty(req)) return req;
            return "{\"ok\":false,\"error\":\"host not ready\"}";
        }

        public string KickDrawerJson(string printer)
        {
            string body = "{\"printer\":" + PrinterBridge.JsonQuote(printer) + "}";
            return HttpText("POST", "/api/drawer", Encoding.UTF8.GetBytes(body));
        }

        public void SetMasterHost(string host)
        {
            UiRpc("synchost", host);
        }

        public string NetJson()
        {
            string r = UiRpc("net", null);
            if (!string.IsNullOrEmpty(r)) return r;
            return "{\"ok\":true,\"ips\":[],\"otherIps\":[]}";
        }

        public string MasterBindRpc(string body)
        {
            // A null body becomes "", which UiRpc encodes as zero bytes and Http then sends with
            // ContentLength 0, just like no body.
            string r = UiRpc("masterbind", body ?? "");
            return string.IsNullOrEmpty(r) ? "{\"ok\":false}" : r;
        }

        public string ScanLanJson()
        {
            return UiRpc("scan", null);
        }

        public string BootInfoJson()
        {
            return UiRpc("info", null);
        }

        public void SetRole(string role)
        {
            UiRpc("role", role);
        }

        public string RoleJson()
        {
            return UiRpc("role-get", null);
        }

        public string FetchRemoteJson(string method, string url, string body, string code, string device, string kind, string user)
        {
            return FetchRemoteJson(method, url, body, code, device, kind, user, 0);
        }

        public string FetchRemoteJson(string method, string url, string body, string code, string device, string kind, string user, int timeoutMs)
        {
            string req = "{\"method\":" + PrinterBridge.JsonQuote(method) + ",\"url\":" + PrinterBridge.JsonQuote(url)
                + ",\"body\":" + PrinterBridge.JsonQuote(body) + ",\"code\":" + PrinterBridge.JsonQuote(code)
                + ",\"device\":" + PrinterBridge.JsonQuote(device) + ",\"kind\":" + PrinterBridge.JsonQuote(kind)
                + ",\"user\":" + PrinterBridge.JsonQuote(user)
                + ",\"timeoutMs\":\"" + timeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"}";
            return UiRpc("fetch", req);
        }

        public string ExportShopTo(string dest)
        {
            return UiRpc("export-shop", dest);
        }

        public string ImportShopFrom(string src)
        {
            return UiRpc("import-shop", src);
        }

        public string ImportShopFrom(string src, string devMode)
        {
            // Only the exact string zip selects the zipdev op. Both ops get the long timeout in
            // UiRpc.
            return UiRpc(devMode == "zip" ? "import-shop-zipdev" : "import-shop", src);
        }

        public string SaveProductImageJson(string id, string jpegB64)
        {
            string body = "{\"id\":" + PrinterBridge.JsonQuote(id) + ",\"jpeg\":" + PrinterBridge.JsonQuote(jpegB64) + "}";
            return UiRpc("save-image", body);
        }

        public string ImportProductImagesJson(string folder)
        {
            return UiRpc("import-images", folder);
        }

        public string PrintersJson()
        {
            string r = HttpText("GET", "/api/printers", null);
            return string.IsNullOrEmpty(r) ? "{\"ok\":false}" : r;
        }
        public string PairPrinterJson(string name)
        {
            string body = "{\"name\":" + PrinterBridge.JsonQuote(name) + "}";
            return HttpText("POST", "/api/printer", Encoding.UTF8.GetBytes(body));
        }

        // ── notify poll ──
        private void PollLoop()
        {
            while (_run)
            {
                try { PollOnce(); }
                catch { }
                // Sleeps 400 ms in eight 50 ms slices so a Dispose during the pause ends the loop
                // quickly.
                for (int i = 0; _run && i < 8; i++) Thread.Sleep(50);
            }
        }

        private void PollOnce()
        {
            // Tagged kind pc with no auth or user, and a 4-second timeout so a stalled host cannot
            // block the loop for long.
            var r = Http("GET", "/api/ui/notify?since=" + _seq, null, "", "", "pc", "", 4000);
            // Any 200 counts as contact, even an empty body with nothing to dispatch.
            if (r != null && r.Code == 200) LastOkAt = Environment.TickCount;
            if (r == null || r.Code != 200 || r.Body == null || r.Body.Length == 0) return;
            ParseNotify(r.Body);
        }

        /// <summary>
        /// Expected layout is LF-separated lines: sequence, shop flag, ingest count, that many
        /// length-prefixed blocks, print count, then that many blocks. Example: bytes
        /// 7\n1\n1\n5\nhello\n0\n set _seq to 7, fire ShopChanged, pass hello to LiveIngest and
        /// print nothing. Missing or non-numeric lines read as 0, so a truncated reply just stops
        /// dispatching.
        /// </summary>
        private void ParseNotify(byte[] raw)
        {
            int i = 0;
            int seq = ReadIntLine(raw, ref i);
            // A zero or unparsable sequence keeps the previous value, so the next poll does not
            // restart from the beginning.
            if (seq > 0) _seq = seq;
            int shopFlag = ReadIntLine(raw, ref i);
            int cnt = ReadIntLine(raw, ref i);
            // The delegate is copied to a local first so a concurrent reassignment to null between
            // the check and the call cannot throw.
            if (shopFlag != 0) { var fn = ShopChanged; if (fn != null) { try { fn(); } catch { } } }
            for (int k = 0; k < cnt; k++)
            {
                string blk = ReadBlock(raw, ref i);
                // Empty blocks, including those cut off by the end of the buffer, are skipped but
                // still counted against cnt.
                if (string.IsNullOrEmpty(blk)) continue;
                var ig = LiveIngest;
                if (ig != null) { try { ig(blk); } catch { } }
            }
            int pn = ReadIntLine(raw, ref i);
            for (int k = 0; k < pn; k++)
            {
                string blk = ReadBlock(raw, ref i);
                if (string.IsNullOrEmpty(blk)) continue;
                var pt = PrintTicket;
                if (pt != null) { try { pt(blk); } catch { } }
            }
        }

        /// <summary>
        /// Returns 0 both for an empty line and for text that int.TryParse rejects, so callers
        /// cannot tell these from a real 0.
        /// </summary>
        private static int ReadIntLine(byte[] raw, ref int i)
        {
            string line = ReadLine(raw, ref i);
            int v; if (!int.TryParse(line, out v)) return 0;
            return v;
        }
        /// <summary>
        /// Advances i past the LF, drops one trailing CR, and decodes as ASCII. At end of buffer it
        /// returns "" without moving i.
        /// </summary>
        private static string ReadLine(byte[] raw, ref int i)
        {
            int s = i;
            while (i < raw.Length && raw[i] != 10) i++;
            int len = i - s;
            if (i < raw.Length && raw[i] == 10) i++;
            if (len <= 0) return "";
            // The CR strip handles hosts that end lines with CRLF. Example: 12\r\n yields "12".
            if (len > 0 && raw[s + len - 1] == 13) len--;
            return Encoding.ASCII.GetString(raw, s, len);
        }
        /// <summary>
        /// Reads a decimal length line, then exactly that many bytes as UTF-8, then consumes one
        /// optional LF. A negative length is treated as 0, and a length past the end is clamped to
        /// the remaining bytes. Example: 9\nab at the end gives "ab".
        /// </summary>
        private static string ReadBlock(byte[] raw, ref int i)
        {
            int len = ReadIntLine(raw, ref i);
            if (len < 0) len = 0;
            if (i + len > raw.Length) len = raw.Length - i;
            if (len <= 0) return "";
            string s = Encoding.UTF8.GetString(raw, i, len);
            i += len;
            if (i < raw.Length && raw[i] == 10) i++;
            return s;
        }

        private string UiGet(string path)
        {
            return HttpText("GET", path, null);
        }
        /// <summary>
        /// Every operation is a POST with op in the query string unescaped. Callers needing extra
        /// parameters embed them already escaped, as WriteStoreFile does.
        /// </summary>
        private string UiRpc(string op, string body)
        {
            byte[] bb = body == null ? null : Encoding.UTF8.GetBytes(body);
            // write-shop / export / import-shop can copy big dirs + HTTP timeout — give it 3 min
            int ms = 30000;
            // Prefix and exact matches decide the 3-minute timeout. write-shop and any op starting
            // with export- or fetch match, as do the two import-shop ops, while write-held-tickets
            // or import-images keep 30 seconds.
            if (op != null && (op.StartsWith("write-shop", StringComparison.Ordinal) || op.StartsWith("export-", StringComparison.Ordinal) || op == "import-shop" || op == "import-shop-zipdev" || op.StartsWith("fetch", StringComparison.Ordinal)))
                ms = 180000;
            return HttpText("POST", "/api/ui-rpc?op=" + op, bb, ms);
        }

        private string HttpText(string method, string path, byte[] body)
        {
            return HttpText(method, path, body, 30000);
        }
        /// <summary>
        /// The status code is discarded: an error reply, or Http's own 500 JSON, is returned as
        /// text just like a success.
        /// </summary>
        private string HttpText(string method, string path, byte[] body, int timeoutMs)
        {
            var r = Http(method, path, body, "", "", "pc", "", timeoutMs);
            if (r == null || r.Body == null) return "";
            try { return Encoding.UTF8.GetString(r.Body); }
            catch { return ""; }
        }

        /// <summary>
        /// Never returns null and never throws. The result starts as a 500 with an empty body, and
        /// any exception replaces it with a 500 whose JSON error carries the exception message.
        /// </summary>
        private HttpHost.LocalHttp Http(string method, string pathAndQuery, byte[] body,
            string authCode, string deviceId, string kind, string user, int timeoutMs)
        {
            var res = new HttpHost.LocalHttp();
            res.Code = 500;
            res.ContentType = "application/json; charset=utf-8";
            res.Body = new byte[0];
            try
            {
                if (string.IsNullOrEmpty(pathAndQuery)) pathAndQuery = "/";
                // A missing leading slash is added so the path joins cleanly after the port.
                if (pathAndQuery[0] != '/') pathAndQuery = "/" + pathAndQuery;
                string url = "http://127.0.0.1:" + Port + pathAndQuery;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = string.IsNullOrEmpty(method) ? "GET" : method;
                // The proxy is disabled and keep-alive is off, so each request opens a direct
                // fresh loopback connection.
                req.Proxy = null;
                req.KeepAlive = false;
                // A timeout of zero or less falls back to 30 seconds. The same value also bounds
                // each stream read and write.
                req.Timeout = timeoutMs <= 0 ? 30000 : timeoutMs;
                req.ReadWriteTimeout = req.Timeout;
                req.AutomaticDecompression = DecompressionMethods.None;
                if (!string.IsNullOrEmpty(authCode)) req.Headers["X-Torrelor-Code"] = authCode;
                if (!string.IsNullOrEmpty(deviceId)) req.Headers["X-Torrelor-Device"] = deviceId;
                if (!string.IsNullOrEmpty(kind)) req.Headers["X-Torrelor-Kind"] = kind;
                if (!string.IsNullOrEmpty(user)) req.Headers["X-Torrelor-User"] = UserHeader.Encode(user);
                if (body != null && body.Length > 0)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = body.Length;
                    using (var rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                }
                else req.ContentLength = 0;

                HttpWebResponse resp = null;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we)
                {
                    // An HTTP error status arrives as a WebException carrying the response, which
                    // is read like any other reply. Only transport failures with no response are
                    // rethrown to the outer handler.
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                using (resp)
                {
                    res.Code = (int)resp.StatusCode;
                    res.ContentType = resp.ContentType;
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        byte[] buf = new byte[8192]; int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                        res.Body = ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                res.Code = 500;
                res.ContentType = "application/json; charset=utf-8";
                res.Body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}");
            }
            return res;
        }
    }
}

/*
 * Runs a small HTTP host over TCP and the outbound calls it makes to peers on the local network.
 * Start binds a listening port and loads saved state in a fixed order. It then starts the accept
 * thread and background boot threads; Stop tears these down in reverse. Each accepted connection
 * goes to the thread pool, where ReadRequest parses it, Handle dispatches it and WriteResponse
 * answers it; ServeLocal feeds the same Handle in-process with a loopback address. FetchRemoteJson
 * and HttpOverTcp send hand-built HTTP/1.1 requests to LAN or loopback peers and read replies with
 * ReadPeerHttpBody, which ScanLanJson also uses through ProbeTorreLor to sweep local subnets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Must run before any request is served: the listener, device id and role are all set on
        /// the calling thread before AcceptLoop starts, and only the slower work is pushed onto
        /// background threads.
        /// </summary>
        public void Start()
        {
            // The data directory has to exist before any of the Load calls below read or write
            // files in it.
            Directory.CreateDirectory(_dataDir);
            // A failure here is swallowed so that a damaged sync-state file cannot stop the host
            // from binding its port.
            try { LoadSyncState(); } catch { }

            Exception firstErr = null;
            int[] ports = TestMode.HostPorts();
            int port;
            // On success firstErr is reset to null, so the exception below is raised only when no
            // candidate port could be bound.
            TcpListener l = BindMainPort(ports, out port, out firstErr);
            if (l != null)
            {
                _listener = l;
                Port = port;
                firstErr = null;
            }
            // Throws the first bind error if one was captured; otherwise it throws a generic
            // message, localized through ShellText.Tr in three languages.
            if (_listener == null)
                throw firstErr ?? new Exception(ShellText.Tr(
                    "无法启动本地服务",
                    "No se puede iniciar el servicio local",
                    "No es pot iniciar el servei local"));
            BootLog.Mark("host-listening port=" + Port);

            // The device id and boot role are loaded without a try/catch, so a failure there
            // aborts Start. Each following load is wrapped on its own, so one unreadable file does
            // not skip the rest.
            _deviceId = LoadOrCreateDeviceId();
            LoadRoleAtBoot();
            try { LoadMasterHost(); } catch { }
            try { EnsureLiveTicketsLoaded(); } catch { }
            try { LoadBlocked(); } catch { }
            try { LoadPaired(); } catch { }
            try { LoadDeviceKeys(); } catch { }
            try { LoadPending(); } catch { }
            try { LoadMemory(); } catch { }
            // Logged after LoadDeviceKeys so the boot log records whether device keys were usable
            // at the moment the host began serving.
            BootLog.Mark("host-keys " + (_dkReady ? "ready" : "not-ready"));
            try { InvPendingBoot(); } catch { }

            // _running must be true before the accept thread starts, because AcceptLoop exits as
            // soon as it reads false.
            _running = true;
            _thread = new Thread(AcceptLoop);
            // A background thread does not keep the process alive, so shutdown does not depend on
            // joining the accept loop.
            _thread.IsBackground = true;
            _thread.Name = "TORRELOR-HTTP";
            _thread.Start();
            // The port file is written only after the accept thread is running, so it names a port
            // that is already accepting connections.
            try { WriteHostPortFile(); } catch { }

            if (!TestMode.On)
            {
                try { PrinterGuard.PurgeOldOursInBackground(); } catch { }
            }
            // The rest of boot runs on this background thread so Start returns as soon as the
            // listener is live. Shop recovery and split, customer codes and the sales count run
            // first, in this order, before the indexing thread and the agents are started.
            new Thread(delegate ()
            {
                try { EnsureShopRecovered(); } catch { }
                try { EnsureShopSplit(); } catch { }
                try { CustCodeBoot(); } catch { }
                try { RefreshSalesCount(); } catch { }
                // Heavy shop indexing and the sales caches get their own thread so the agents
                // started below do not wait for them.
                new Thread(delegate ()
                {
                    try
                    {
                        EnsureShopRecovered();
                        string sp = ShopFile();
                        // Environment.TickCount is in milliseconds, so subtracting t0 gives the
                        // elapsed time written to the boot log.
                        int t0 = Environment.TickCount;
                        if (File.Exists(sp))
                        {
                            FileInfo fi = new FileInfo(sp);
                            // Shop files larger than 2,000,000 bytes go through
                            // EnsureProductIndex. Smaller ones are read whole into memory and
                            // scanned by ScanShopStats, keyed by their last-write ticks and length
                            // so the stats can be tied to that exact file state.
                            if (fi.Length > 2000000L)
                            {
                                EnsureProductIndex();
                                try { BootLog.Mark("prod-index ms=" + (Environment.TickCount - t0) + " n=" + _shopProdCount); } catch { }
                            }
                            else
                            {
                                byte[] shopBuf = File.ReadAllBytes(sp);
                                ScanShopStats(shopBuf, fi.LastWriteTimeUtc.Ticks, fi.Length);
                                try { BootLog.Mark("shop-stats ms=" + (Environment.TickCount - t0)); } catch { }
                            }
                        }
                    }
                    catch { }
                    // Runs again after the shop scan, in addition to the earlier call on the boot
                    // thread, so the count reflects the file as it stands once indexing is done.
                    try { RefreshSalesCount(); } catch { }
                    try { PersistShopNextIdIfStale(); } catch { }
                    // Each cache build is timed and logged separately, and each has its own
                    // try/catch so a failure in one does not skip the next.
                    try { int t1 = Environment.TickCount; EnsureRecentSalesCache(); BootLog.Mark("recent-sales-cache ms=" + (Environment.TickCount - t1)); } catch { }
                    try { int t2 = Environment.TickCount; EnsureSalesDiskIdx(); BootLog.Mark("sales-disk-idx ms=" + (Environment.TickCount - t2)); } catch { }
                    try { PlBootStart(); } catch { }
                })
                { IsBackground = true, Name = "TORRELOR-PROD-IDX" }.Start();
                try { LicClock.Warm(); } catch { }
                try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
                // Role, master host and live tickets are loaded a second time here, after Start
                // already read them on the calling thread.
                try { LoadRole(); } catch { }
                try { LoadMasterHost(); } catch { }
                try { LoadMasterBind(); } catch { }
                try { EnsureLiveTicketsLoaded(); } catch { }
                try { StartPendingSalesAgent(); } catch { }
                try { StartInvJournalAgent(); } catch { }
                // Agents guarded by TestMode.On are skipped in test mode. The relay and chain
                // agents also run when TestMode.RelayOk is set, and the web shop agent when
                // TestMode.WebShopOk is set.
                if (!TestMode.On) { try { StartUdp(); } catch { } }
                if (!TestMode.On) { try { StartMasterBindAgent(); } catch { } }
                if (!TestMode.On) { try { StartSlaveSalesCatchUp(); } catch { } }
                if (!TestMode.On) { try { StartSlaveStockAlign(); } catch { } }
                if (!TestMode.On) { try { StartSlaveMirror(); } catch { } }
                try { StartSlaveImgSync(); } catch { }
                if (!TestMode.On) { try { OfferWebBoot(); } catch { } }
                try { LoyaltyBoot(); } catch { }
                try { YlBoot(); } catch { }
                try { StartBackupAgent(); } catch { }
                // The LAN guard and office threads are always created but only started outside
                // test mode.
                Thread lanGuardThr = new Thread(OpenLanGuardQuiet);
                lanGuardThr.IsBackground = true;
                lanGuardThr.Name = "TORRELOR-LAN-GUARD";
                if (!TestMode.On) lanGuardThr.Start();
                Thread officeThr = new Thread(OfficePosLoop);
                officeThr.IsBackground = true;
                officeThr.Name = "TORRELOR-OFFICE-POS";
                if (!TestMode.On) officeThr.Start();
                try { OffinStart(); } catch { }
                if (!TestMode.On || TestMode.RelayOk) { try { StartRelayAgent(); } catch { } }
                if (!TestMode.On || TestMode.RelayOk) { try { StartChainAgent(); } catch { } }
                if (!TestMode.On) { try { StartUpdateAgent(); } catch { } }
                if (!TestMode.On) { try { StartFeedAgent(); } catch { } }
                try { KbUpStart(); } catch { }
                if (!TestMode.On) { try { PfIdxStart(); } catch { } }
                try { WhShareBootCheck(); } catch { }
                try { StartProdRebuildAgent(); } catch { }
                if (!TestMode.On || TestMode.WebShopOk) { try { StartWebShopAgent(); } catch { } }
                try { StartTamperGuard(); } catch { }
                try { Food11Start(); } catch { }
                try { StartYunSubmitAgent(); } catch { }
                try { StartTorrelorAiAgent(); } catch { }
                try { VfsStartAgent(); } catch { }
                try { NzBootStart(); } catch { }
            })
            { IsBackground = true, Name = "TORRELOR-HOST-BOOT" }.Start();
            // Runs VfsNow and then _verifactu.Start on a thread of its own, independent of the
            // boot thread; Stop later calls _verifactu.Stop.
            new Thread(delegate () { try { VfsNow(); } catch { } try { _verifactu.Start(); } catch { } })
            { IsBackground = true, Name = "TORRELOR-VF" }.Start();
        }

        /// <summary>
        /// Resolves the executable that sits one directory above _www and hands its full path to
        /// LanGuard.OpenQuiet. Any failure is swallowed, since this runs as a bare thread body
        /// where an exception would end the process.
        /// </summary>
        void OpenLanGuardQuiet()
        {
            try
            {
                string exe = Path.GetFullPath(Path.Combine(_www, "..", "SyraLor.exe"));
                LanGuard.OpenQuiet(exe);
            }
            catch { }
        }

        /// <summary>
        /// Shuts down in a fixed order: the final office push starts first, the flags and listener
        /// are cleared next, and the push thread is joined last.
        /// </summary>
        public void Stop()
        {
            int T0 = Environment.TickCount;
            Thread officeFinalPushThr = null;
            // The final push starts before _running is cleared, presumably so it can still use
            // state that the steps below release.
            try { officeFinalPushThr = OfficeFinalPushBegin(); } catch { }
            _running = false;
            _udpRun = false;
            // Signalling _officeWake after the flags are cleared releases any thread waiting on it
            // so it can see the stopped state.
            try { if (_officeWake != null) _officeWake.Set(); } catch { }
            try { MergeLiveTickets(); } catch { }
            try { StopSyncState(); } catch { }
            try { if (_udp != null) _udp.Close(); } catch { }
            try { _verifactu.Stop(); } catch { }
            // Stopping the listener makes the blocked AcceptTcpClient throw; AcceptLoop then sees
            // _running is false and leaves its loop.
            try { if (_listener != null) _listener.Stop(); } catch { }
            try { ClearHostPortFile(); } catch { }
            // The join gets whatever is left of OfficeFinalCapMs. For example, with a 3000 ms cap
            // and 700 ms already spent, it waits up to 2300 ms.
            try { OfficeFinalJoin(officeFinalPushThr, OfficeFinalCapMs - (Environment.TickCount - T0)); } catch { }
        }

        /// <summary>
        /// Accept errors while the host is still running are ignored and the loop retries; an error
        /// after Stop has cleared _running ends the loop.
        /// </summary>
        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    if (!_running) break;
                    continue;
                }
                if (client == null) continue;
                NoInherit(client.Client);
                // Each connection is served on the thread pool, so one slow client never holds up
                // the next accept.
                ThreadPool.QueueUserWorkItem(ServeClient, client);
            }
        }

        /// <summary>
        /// Serves exactly one request per connection. The stream and socket are closed in the
        /// finally block on every path, including early returns and exceptions.
        /// </summary>
        void ServeClient(object state)
        {
            TcpClient c = (TcpClient)state;
            NetworkStream ns = null;
            try
            {
                // 120000 ms gives each read or write on the socket a two-minute limit before it
                // throws.
                c.ReceiveTimeout = 120000;
                c.SendTimeout = 120000;
                ns = c.GetStream();
                // When TestLanDeny holds an address, connections from exactly that address are
                // closed without any reply.
                if (TestLanDeny.Length > 0)
                {
                    IPEndPoint rem = c.Client.RemoteEndPoint as IPEndPoint;
                    if (rem != null && rem.Address.ToString() == TestLanDeny) return;
                }
                HttpReq req = ReadRequest(ns);
                // A null result from ReadRequest means nothing usable was read, so the connection
                // is closed without a response.
                if (req == null) return;
                try
                {
                    // The remote address is attached after parsing. If it cannot be read, RemoteIp
                    // stays as ReadRequest left it and the request is still handled.
                    IPEndPoint rem = c.Client.RemoteEndPoint as IPEndPoint;
                    if (rem != null) req.RemoteIp = rem.Address;
                }
                catch { }
                // Marks the request as having arrived over the network; ServeLocal never sets this
                // flag.
                req.Tcp = true;
                HttpRes res = Handle(req);
                WriteResponse(ns, res);
            }
            catch { }
            finally
            {
                try { if (ns != null) ns.Close(); } catch { }
                try { c.Close(); } catch { }
            }
        }

        /// <summary>
        /// Lets in-process callers reach the same Handle without a socket. A blank method becomes
        /// GET, a blank path becomes "/" and a blank kind becomes "pc"; the remote address is
        /// always loopback and a null response body comes back as an empty array.
        /// </summary>
        public LocalHttp ServeLocal(string method, string pathAndQuery, byte[] body, string authCode, string deviceId, string kind, string user)
        {
            HttpReq r = new HttpReq();
            r.Method = string.IsNullOrEmpty(method) ? "GET" : method;
            r.Path = string.IsNullOrEmpty(pathAndQuery) ? "/" : pathAndQuery;
            r.Body = body;
            r.AuthCode = authCode;
            r.DeviceId = deviceId;
            r.DeviceKind = string.IsNullOrEmpty(kind) ? "pc" : kind;
            r.UserName = UserHeader.Decode(user);
            r.RemoteIp = System.Net.IPAddress.Loopback;
            HttpRes res = Handle(r);
            return new LocalHttp
            {
                Code = res.Code,
                ContentType = res.ContentType,
                Body = res.Body == null ? new byte[0] : res.Body,
            };
        }


        /// <summary>
        /// A null or empty list gives "[]"; otherwise each item is wrapped in double quotes as
        /// written, for example a and b give ["a","b"].
        /// </summary>
        static string JsonStrArray(List<string> list)
        {
            StringBuilder sb = new StringBuilder("[");
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(list[i]).Append('"');
                }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first query parameter whose name matches case-insensitively, URL-decoded.
        /// For "/x?A=1%202&amp;b=3" and name "a" it returns "1 2". The trailing "=" in the key
        /// keeps "ab=" from matching "a".
        /// </summary>
        static string QueryVal(string path, string name)
        {
            if (path == null) return "";
            int i = path.IndexOf('?');
            if (i < 0) return "";
            string qs = path.Substring(i + 1);
            string[] parts = qs.Split('&');
            string key = name + "=";
            for (int j = 0; j < parts.Length; j++)
            {
                if (parts[j].StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    // If unescaping throws, the raw text after "=" is returned instead; a missing
                    // "?" or a missing name gives "".
                    try { return Uri.UnescapeDataString(parts[j].Substring(key.Length)); }
                    catch { return parts[j].Substring(key.Length); }
                }
            }
            return "";
        }

        static string BodyText(byte[] body)
        {
            if (body == null || body.Length == 0) return "";
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// Every JSON reply built here is marked NoStore, and a null body is sent as an empty
        /// payload.
        /// </summary>
        static HttpRes Json(int code, string body)
        {
            return new HttpRes(code, "application/json; charset=utf-8",
                Encoding.UTF8.GetBytes(body == null ? "" : body)) { NoStore = true };
        }

        /// <summary>
        /// Only backslash, double quote, newline, carriage return and tab are escaped. For example,
        /// a"b becomes "a\"b" with the surrounding quotes added.
        /// </summary>
        static string JsonQuote(string s)
        {
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder("\"");
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\\' || ch == '"') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch == '\r') sb.Append("\\r");
                else if (ch == '\t') sb.Append("\\t");
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// A timeout of 0 tells the full overload to choose its timeout from the request path.
        /// </summary>
        public string FetchRemoteJson(string method, string url, string body,
            string code, string device, string kind, string user)
        {
            return FetchRemoteJson(method, url, body, code, device, kind, user, 0);
        }

        /// <summary>
        /// Returns the peer's JSON text or an {"ok":false,"_error":...} object, and never throws
        /// for a rejected URL or a failed connection.
        /// </summary>
        public string FetchRemoteJson(string method, string url, string body,
            string code, string device, string kind, string user, int timeoutMs)
        {
            Uri u;
            // The URL is checked in order: it must be absolute, use http, name an allowed port,
            // use a literal IP address, and point to a LAN or loopback address. The first check
            // that fails picks the error text.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                return "{\"ok\":false,\"_error\":\"bad url\"}";
            if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
                return "{\"ok\":false,\"_error\":\"http only\"}";
            // A URL with no explicit port counts as 80, which is outside the fixed set and passes
            // only if TestMode.PeerPortOk allows it.
            int port = u.IsDefaultPort ? 80 : u.Port;
            if (port != 18765 && port != 18766 && port != 18767 && port != 18768 && port != 18769)
            {
                if (!TestMode.PeerPortOk(port))
                    return "{\"ok\":false,\"_error\":\"bad port\"}";
            }
            IPAddress ip;
            if (!IPAddress.TryParse(u.Host, out ip))
                return "{\"ok\":false,\"_error\":\"need ip\"}";
            if (!IsLanIp(ip) && !IPAddress.IsLoopback(ip))
                return "{\"ok\":false,\"_error\":\"lan only\"}";
            method = string.IsNullOrEmpty(method) ? "GET" : method.Trim().ToUpperInvariant();
            bool dbPull = u.AbsolutePath.IndexOf("/api/db", StringComparison.OrdinalIgnoreCase) >= 0;
            bool heavyApi = (u.AbsolutePath.IndexOf("/api/ingest", StringComparison.OrdinalIgnoreCase) >= 0
                || u.AbsolutePath.IndexOf("/api/recent-sales", StringComparison.OrdinalIgnoreCase) >= 0);
            // When no timeout is given, /api/db pulls get 180000 ms, ingest and recent-sales calls
            // get 60000 ms, and everything else gets 8000 ms.
            if (timeoutMs <= 0) timeoutMs = dbPull ? 180000 : (heavyApi ? 60000 : 8000);
            // For a join POST, the body is rewritten to carry a push token, and the reply is later
            // passed to NoteJoinReply with that same token.
            bool isJoin = method == "POST" && string.Equals(u.AbsolutePath, "/api/peer/join", StringComparison.OrdinalIgnoreCase);
            string pushTok = "";
            if (isJoin) body = JoinBodyWithPushTok(body, out pushTok);
            byte[] payload = string.IsNullOrEmpty(body) ? null : Encoding.UTF8.GetBytes(body);
            string path = u.PathAndQuery;
            if (string.IsNullOrEmpty(path)) path = "/";
            // A bound slave is a slave role with a non-empty bound device id; it talks only to its
            // own hub.
            bool bound = HubKind() == "slave" && BoundDev().Length > 0;
            // When bound, routed via relay, not joining, and the target host:port normalizes to
            // _masterHost, the call goes through the relay instead of a direct socket.
            if (bound && _viaRelay && !isJoin
                && string.Equals(NormHostPort(u.Host + ":" + port), NormHostPort(_masterHost), StringComparison.Ordinal))
            {
                string mDev, rcode;
                if (RelayBound(out mDev, out rcode))
                {
                    // An explicit code is used if given; otherwise the master key is used.
                    string rKey = string.IsNullOrEmpty(code) ? MyMasterKey() : code;
                    return RelayClientCall(rcode, mDev, rKey, method, path, payload, device, kind, user, timeoutMs);
                }
            }
            // Database pulls and bound slaves try only the given port. Other calls try it first
            // and then the rest of the set, so port 18767 gives 18767, 18765, 18766, 18768, 18769.
            int[] ports = (dbPull || bound)
                ? new int[] { port }
                : UniquePorts(port, new int[] { 18765, 18766, 18767, 18768, 18769 });
            string lastErr = "connect " + ip + ":" + port;
            for (int pi = 0; pi < ports.Length; pi++)
            {
                // A bound slave skips any port where EnsureBoundHub does not confirm its hub, and
                // records wrong_host as the reason.
                if (bound && !EnsureBoundHub(ip, ports[pi]))
                {
                    lastErr = "wrong_host " + ip + ":" + ports[pi];
                    continue;
                }
                string err;
                // Only the first port gets the full timeout; each fallback port gets 400 ms, so a
                // dead peer costs roughly one timeout plus four short waits.
                int tms = pi == 0 ? timeoutMs : 400;
                string useCode = code;
                // With no code given, the master key is attached when the slave is bound or when
                // the target ip:port equals the stored master key host; joins are always sent
                // without it.
                if (string.IsNullOrEmpty(useCode) && !isJoin)
                {
                    string target = ip.ToString() + ":" + ports[pi].ToString(CultureInfo.InvariantCulture);
                    if (bound || string.Equals(MyMasterKeyHost(), target, StringComparison.Ordinal))
                        useCode = MyMasterKey();
                }
                string resp = HttpOverTcp(ip, ports[pi], method, path, payload, useCode, device, kind, user, tms, out err);
                if (resp != null)
                {
                    if (isJoin)
                    {
                        try { NoteJoinReply(ip.ToString() + ":" + ports[pi].ToString(CultureInfo.InvariantCulture), resp, pushTok); } catch { }
                    }
                    return resp;
                }
                // lastErr keeps the most recent non-empty reason, and that reason is what the
                // final error object reports.
                if (!string.IsNullOrEmpty(err)) lastErr = err;
            }
            return "{\"ok\":false,\"_error\":" + PrinterBridge.JsonQuote(lastErr) + "}";
        }

        /// <summary>
        /// Sweeps addresses 1 to 254 under each local IPv4 prefix on port 18765 and returns the
        /// hosts that answer the health probe. Test mode returns an empty list at once.
        /// </summary>
        public string ScanLanJson()
        {
            if (TestMode.On) return "{\"ok\":true,\"hubs\":[],\"testMode\":true}";
            RefreshIpCache();
            List<string> prefixes = new List<string>();
            List<string> skip = new List<string>();
            lock (_ipLock)
            {
                skip.AddRange(_cachedLan);
                skip.AddRange(_cachedOther);
                for (int i = 0; i < _cachedLan.Count; i++)
                {
                    string ip = _cachedLan[i];
                    int dot = ip.LastIndexOf('.');
                    // Addresses without a dot past position 0, such as IPv6 text, contribute no
                    // prefix.
                    if (dot <= 0) continue;
                    string pre = ip.Substring(0, dot + 1);
                    if (!prefixes.Contains(pre)) prefixes.Add(pre);
                }
            }
            List<string> found = new List<string>();
            if (prefixes.Count == 0) return "{\"ok\":true,\"hubs\":[]}";
            try
            {
                // The thread-pool minimum is raised to 48 so the many queued probes start at once
                // instead of waiting for the pool to grow slowly past its minimum.
                int wt, cpt;
                ThreadPool.GetMinThreads(out wt, out cpt);
                if (wt < 48) ThreadPool.SetMinThreads(48, cpt);
            }
            catch { }
            int pending = 0;
            object gate = new object();
            ManualResetEvent done = new ManualResetEvent(false);
            int[] ports = new int[] { 18765 };
            for (int p = 0; p < prefixes.Count; p++)
            {
                string pre = prefixes[p];
                for (int k = 1; k <= 254; k++)
                {
                    string cand = pre + k.ToString();
                    if (skip.Contains(cand)) continue;
                    IPAddress addr;
                    if (!IPAddress.TryParse(cand, out addr)) continue;
                    // The counter is incremented before queueing, so an early-finishing probe
                    // cannot drive it to zero while more are still being queued.
                    Interlocked.Increment(ref pending);
                    ThreadPool.QueueUserWorkItem(delegate (object state)
                    {
                        IPAddress a = (IPAddress)((object[])state)[0];
                        try
                        {
                            for (int x = 0; x < ports.Length; x++)
                            {
                                // Each probe waits at most 280 ms to connect. A hit is recorded
                                // once in found and remembered as a hub, and the break leaves the
                                // port loop.
                                if (ProbeTorreLor(a, ports[x], 280))
                                {
                                    string hit = a.ToString() + ":" + ports[x];
                                    lock (gate)
                                    {
                                        if (!found.Contains(hit)) found.Add(hit);
                                        RememberLanHub(a.ToString(), ports[x], "", "hub");
                                        break;
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            // Whichever probe finishes last, the one that takes the counter to
                            // zero, releases the waiting caller.
                            if (Interlocked.Decrement(ref pending) <= 0)
                            {
                                try { done.Set(); } catch { }
                            }
                        }
                    }, new object[] { addr });
                }
            }
            // Covers the case where every candidate was skipped and no probe ever ran to set the
            // event.
            if (pending == 0) done.Set();
            // The caller waits at most 8000 ms and then reports whatever hits were collected up to
            // that point.
            done.WaitOne(8000);
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"hubs\":[");
            lock (gate)
            {
                for (int i = 0; i < found.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuote(found[i]));
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Connects with a bounded wait, sends a bare GET /api/health, and treats any exception,
        /// timeout or empty body as not found.
        /// </summary>
        static bool ProbeTorreLor(IPAddress ip, int port, int timeoutMs)
        {
            if (TestMode.BlocksRealHostPort(port)) return false;
            TcpClient tc = new TcpClient();
            try
            {
                tc.NoDelay = true;
                tc.SendTimeout = timeoutMs;
                tc.ReceiveTimeout = timeoutMs;
                IAsyncResult ar = tc.BeginConnect(ip, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                try { tc.EndConnect(ar); }
                catch { return false; }
                if (!tc.Connected) return false;
                NetworkStream ns = tc.GetStream();
                byte[] req = Encoding.ASCII.GetBytes(
                    "GET /api/health HTTP/1.1\r\nHost: " + ip + "\r\nConnection: close\r\n\r\n");
                ns.Write(req, 0, req.Length);
                ns.Flush();
                string body = ReadPeerHttpBody(ns);
                if (string.IsNullOrEmpty(body)) return false;
                // A host counts as a till only if its health reply contains the text TORRELOR.
                return body.IndexOf("TORRELOR", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
            finally { try { tc.Close(); } catch { } }
        }

        /// <summary>
        /// Keeps first only if it is in 18765 to 18769 or allowed by test mode, then appends each
        /// value of rest not already present, preserving order.
        /// </summary>
        static int[] UniquePorts(int first, int[] rest)
        {
            List<int> l = new List<int>();
            if ((first >= 18765 && first <= 18769) || TestMode.PeerPortOk(first)) l.Add(first);
            if (rest != null)
                for (int i = 0; i < rest.Length; i++)
                    if (l.IndexOf(rest[i]) < 0) l.Add(rest[i]);
            return l.ToArray();
        }

        /// <summary>
        /// Returns null with a reason in err when the peer cannot be reached, so the caller can
        /// move on to the next port; returns JSON text when a reply arrives.
        /// </summary>
        static string HttpOverTcp(IPAddress ip, int port, string method, string path,
            byte[] payload, string code, string device, string kind, string user, int timeoutMs, out string err)
        {
            err = "connect " + ip + ":" + port;
            if (TestMode.BlocksRealHostPort(port)) { err = "test_mode " + ip + ":" + port; return null; }
            TcpClient tc = new TcpClient();
            try
            {
                tc.NoDelay = true;
                tc.SendTimeout = timeoutMs;
                tc.ReceiveTimeout = timeoutMs;
                IAsyncResult ar = tc.BeginConnect(ip, port, null, null);
                // The connect wait is the smaller of timeoutMs and QxWaitFirstMs, while the send
                // and receive limits use the full timeoutMs.
                int quickWait = timeoutMs < QxWaitFirstMs ? timeoutMs : QxWaitFirstMs;
                if (!ar.AsyncWaitHandle.WaitOne(quickWait))
                { err = "timeout " + ip + ":" + port; return null; }
                try { tc.EndConnect(ar); }
                catch { err = "connect " + ip + ":" + port; return null; }
                if (!tc.Connected) { err = "connect " + ip + ":" + port; return null; }
                NetworkStream ns = tc.GetStream();
                StringBuilder sb = new StringBuilder();
                // Paths are forced to start with "/" so the request line stays valid.
                if (string.IsNullOrEmpty(path) || path[0] != '/') path = "/" + path;
                sb.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
                sb.Append("Host: ").Append(ip).Append(':').Append(port).Append("\r\n");
                sb.Append("Connection: close\r\n");
                sb.Append("Accept: application/json\r\n");
                if (!string.IsNullOrEmpty(code)) sb.Append("X-Torrelor-Code: ").Append(code).Append("\r\n");
                if (!string.IsNullOrEmpty(device)) sb.Append("X-Torrelor-Device: ").Append(device).Append("\r\n");
                if (!string.IsNullOrEmpty(kind)) sb.Append("X-Torrelor-Kind: ").Append(kind).Append("\r\n");
                if (!string.IsNullOrEmpty(user)) sb.Append("X-Torrelor-User: ").Append(UserHeader.Encode(user)).Append("\r\n");
                int plen = payload == null ? 0 : payload.Length;
                if (plen > 0)
                {
                    sb.Append("Content-Type: application/json; charset=utf-8\r\n");
                    sb.Append("Content-Length: ").Append(plen).Append("\r\n");
                }
                else if (method == "POST" || method == "PUT")
                    sb.Append("Content-Length: 0\r\n");
                sb.Append("\r\n");
                byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
                ns.Write(head, 0, head.Length);
                if (plen > 0) ns.Write(payload, 0, plen);
                ns.Flush();
                string body = ReadPeerHttpBody(ns);
                if (string.IsNullOrEmpty(body))
                { err = "empty " + ip + ":" + port; return null; }
                // Only replies that start with "{" or "[" after leading whitespace are returned as
                // they are. Anything else is wrapped as an error holding its first 120 characters,
                // and that text is also left in err.
                body = body.TrimStart();
                if (body.Length > 0 && (body[0] == '{' || body[0] == '['))
                    return body;
                err = body.Length > 120 ? body.Substring(0, 120) : body;
                return "{\"ok\":false,\"_error\":" + PrinterBridge.JsonQuote(err) + "}";
            }
            catch { err = "connect " + ip + ":" + port; return null; }
            finally { try { tc.Close(); } catch { } }
        }

        /// <summary>
        /// Reads the response head byte by byte up to the blank line, then reads the body by
        /// Content-Length or until the peer closes. Returns null if the stream ends before the head
        /// is complete.
        /// </summary>
        static string ReadPeerHttpBody(NetworkStream ns)
        {
            MemoryStream head = new MemoryStream();
            int crlfcrlf = 0;
            while (crlfcrlf < 4)
            {
                int b = ns.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                // The counter tracks progress through \r\n\r\n, from 0 to 4. A stray \r restarts
                // it at 1 and any other byte resets it to 0, so "\r\r\n\r\n" still ends the head.
                if (b == '\r' && (crlfcrlf == 0 || crlfcrlf == 2)) crlfcrlf++;
                else if (b == '\n' && (crlfcrlf == 1 || crlfcrlf == 3)) crlfcrlf++;
                else crlfcrlf = b == '\r' ? 1 : 0;
                // Heads over 65536 bytes are abandoned and return null.
                if (head.Length > 65536) return null;
            }
            string hs = Encoding.ASCII.GetString(head.ToArray());
            string[] lines = hs.Replace("\r\n", "\n").Split('\n');
            int clen = -1;
            // Parsing starts at index 1 to skip the status line; the last Content-Length header
            // seen wins.
            for (int i = 1; i < lines.Length; i++)
            {
                string ln = lines[i];
                int c = ln.IndexOf(':');
                if (c <= 0) continue;
                string name = ln.Substring(0, c).Trim();
                string v = ln.Substring(c + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(v, out clen);
            }
            // Without a usable Content-Length, the body is read until the connection closes,
            // stopping once more than 60 MiB has been buffered.
            if (clen < 0)
            {
                MemoryStream ms = new MemoryStream();
                byte[] trb = new byte[8192];
                int n;
                while ((n = ns.Read(trb, 0, trb.Length)) > 0)
                {
                    ms.Write(trb, 0, n);
                    if (ms.Length > 60 * 1024 * 1024) break;
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            // Declared lengths are capped at 60 MiB. If the stream ends early, only the bytes
            // actually received are decoded.
            if (clen > 60 * 1024 * 1024) clen = 60 * 1024 * 1024;
            byte[] buf = new byte[clen];
            int off = 0;
            while (off < clen)
            {
                int r = ns.Read(buf, off, clen - off);
                if (r <= 0) break;
                off += r;
            }
            return Encoding.UTF8.GetString(buf, 0, off);
        }

        public string BootInfoJson()
        {
            // Asks InfoJson for info as seen from loopback, with an empty first argument and the
            // flag set to true.
            return InfoJson("", IPAddress.Loopback, true);
        }

        /// <summary>
        /// Copies both address lists under _ipLock and builds the JSON outside the lock.
        /// </summary>
        public string NetJson()
        {
            RefreshIpCache();
            List<string> lan;
            List<string> oth;
            lock (_ipLock)
            {
                lan = new List<string>(_cachedLan);
                oth = new List<string>(_cachedOther);
            }
            return "{\"ok\":true,\"port\":" + Port +
                ",\"role\":" + JsonQuote(HubKindPublic()) +
                ",\"ips\":" + JsonStrArray(lan) +
                ",\"otherIps\":" + JsonStrArray(oth) +
                ",\"lanHubs\":" + LanHubsJson() +
                ",\"masterBind\":" + MasterBindJson() + "}";
        }

        /// <summary>
        /// Accepts "slave" or "host", optionally followed by "|explicit". For example, " Slave |
        /// Explicit " becomes raw "slave" with explicitRole true. Any value other than slave means
        /// host.
        /// </summary>
        public void SetRole(string role)
        {
            string raw = (role ?? "").Trim().ToLowerInvariant();
            bool explicitRole = false;
            int pipe = raw.IndexOf('|');
            if (pipe >= 0)
            {
                explicitRole = raw.Substring(pipe + 1).Trim() == "explicit";
                raw = raw.Substring(0, pipe).Trim();
            }
            string r = raw == "slave" ? "slave" : "host";
            bool wasSlave = string.Equals(_hubRole, "slave", StringComparison.OrdinalIgnoreCase);
            // Switching from host to slave is refused unless the request is marked explicit;
            // switching from slave to host is always allowed.
            if (r == "slave" && !wasSlave && !explicitRole)
            {
                try { BootLog.Mark("[host] role: refused host -> slave (not a user pick), stays host"); } catch { }
                return;
            }
            if (wasSlave != (r == "slave"))
            {
                try { BootLog.Mark("[host] role: " + (wasSlave ? "slave" : "host") + " -> " + r + (explicitRole ? " (user pick)" : "")); } catch { }
            }
            // _roleKnown is set even when the role does not change.
            _hubRole = r;
            _roleKnown = true;
            // Leaving slave mode clears the master binding before the new role is saved.
            if (wasSlave && r == "host")
            {
                try { ClearMasterBind(); } catch { }
            }
            // The role file holds just "slave" or "host"; a failed write still leaves the role
            // changed in memory.
            try { File.WriteAllText(RoleFile(), r, Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Compares case-insensitively; any value other than slave, including null, reports host.
        /// </summary>
        public string DeviceRole()
        {
            return string.Equals(_hubRole, "slave", StringComparison.OrdinalIgnoreCase) ? "slave" : "host";
        }

        /// <summary>
        /// Returns "" instead of null before Start has loaded the id.
        /// </summary>
        public string DeviceId()
        {
            return _deviceId == null ? "" : _deviceId;
        }

        /// <summary>
        /// Reports the role through HubKind rather than _hubRole, along with the port and known LAN
        /// hubs.
        /// </summary>
        public string RoleJson()
        {
            return "{\"ok\":true,\"role\":" + JsonQuote(HubKind()) +
                ",\"port\":" + Port +
                ",\"lanHubs\":" + LanHubsJson() + "}";
        }
    }
}

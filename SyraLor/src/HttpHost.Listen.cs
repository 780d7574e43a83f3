/*
 * Keeps a slave hub bound to its master hub and sets up the listening side of the HTTP host. Hubs
 * are identified by a TCP probe of /api/health whose deviceId is cached per ip:port in the shared
 * _okHubs and _wrongHubs tables. MarkOkHub, MarkWrongHub and beacons feed those tables, and
 * EnsureBoundHub reads them before probing. A background thread started once by
 * StartMasterBindAgent runs MasterBindTick, which first binds through TryFirstBind and then
 * confirms the master each tick. When the master is lost, RediscoverMaster tries remembered
 * addresses, beacon hubs, a subnet scan and finally a relay. BindMainPort opens the main listening
 * port with retries and fallback ports, and ReadRequest parses one raw HTTP request from a
 * connection stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Records a hub as confirmed by rebuilding the key as ip:port, so keys match those built
        /// from IPAddress elsewhere. It also clears any wrong mark and stamps the current tick.
        /// Input that does not split into host and port is ignored.
        /// </summary>
        void MarkOkHub(string hp)
        {
            IPAddress ip; int port; if (!SplitHostPort(hp, out ip, out port)) return;
            string k = ip + ":" + port;
            lock (_wrongHubs) { _wrongHubs.Remove(k); _okHubs[k] = Environment.TickCount; }
        }
        /// <summary>
        /// Decides whether ip:port may be used as the bound master. When no device is bound, or ip
        /// is null, the answer is true. A known wrong hub gives false, and a confirmation younger
        /// than SlvMirFirstMs gives true without a probe. Otherwise the port is probed: a silent
        /// port (null) or a hub without an id ("") is allowed, a matching id is cached as ok, and
        /// any other id is cached as wrong.
        /// </summary>
        bool EnsureBoundHub(IPAddress ip, int port)
        {
            string dev = BoundDev(); if (dev.Length == 0 || ip == null) return true;
            if (IsWrongHub(ip, port)) return false;
            string key = ip + ":" + port;
            lock (_wrongHubs)
            {
                int t; if (_okHubs.TryGetValue(key, out t))
                {
                    // A negative age, which comes from tick-counter wrap or a stamp set in the
                    // future, counts as expired and forces a fresh probe.
                    int age = Environment.TickCount - t; if (age >= 0 && age < SlvMirFirstMs) return true;
                }
            }
            string remote = ProbeHubIdAt(ip, port, QxWaitFirstMs); if (remote == null) return true;
            if (remote == dev) { MarkOkHub(key); return true; }
            if (remote.Length > 0) { MarkWrongHub(key); return false; }
            return true;
        }
        /// <summary>
        /// Uses LAN beacons to update the wrong-hub table, but only on a bound slave. Beacons from
        /// slaves or phones are not candidate masters and are skipped. A beacon carrying the bound
        /// device id clears any wrong mark on that address. A beacon from any other device, except
        /// this host's own id, marks the address wrong.
        /// </summary>
        void NoteBeaconForBind(string ip, int port, string deviceId, string kind)
        {
            if (string.IsNullOrEmpty(deviceId) || HubKind() != "slave") return;
            string dev = BoundDev(); if (dev.Length == 0) return;
            string k = (kind ?? "").Trim().ToLowerInvariant(); if (k == "slave" || k == "phone") return;
            if (deviceId == dev) lock (_wrongHubs) _wrongHubs.Remove(ip + ":" + port);
            else if (deviceId != _deviceId) MarkWrongHub(ip + ":" + port);
        }
        /// <summary>
        /// Returns the first non-empty device id found at the host. With otherPorts set, it also
        /// tries the standard port range returned by UniquePorts. Only the first port gets the full
        /// timeout; the rest are capped at 500 ms. If no port gives an id but some port answered as
        /// a hub without one, "" is returned. If nothing answered, the result is null.
        /// </summary>
        static string ProbeHubId(string hp, int timeoutMs, bool otherPorts)
        {
            IPAddress ip; int port; if (!SplitHostPort(hp, out ip, out port)) return null;
            int[] ports = otherPorts ? UniquePorts(port, new int[] { 18765, 18766, 18767, 18768, 18769 }) : new int[] { port };
            string fallback = null;
            for (int i = 0; i < ports.Length; i++)
            {
                string id = ProbeHubIdAt(ip, ports[i], i == 0 ? timeoutMs : Math.Min(timeoutMs, 500));
                if (id != null && id.Length > 0) return id; if (id != null && fallback == null) fallback = id;
            }
            return fallback;
        }
        /// <summary>
        /// Makes a one-shot health probe with three results: null for no hub (blocked in test mode,
        /// connect timeout, I/O error or foreign body), "" for a hub that sent no deviceId, and
        /// otherwise the trimmed id. BeginConnect with a wait handle bounds the connect time, which
        /// TcpClient.Connect cannot do. The socket is closed in finally on every path.
        /// </summary>
        static string ProbeHubIdAt(IPAddress ip, int port, int timeoutMs)
        {
            if (TestMode.BlocksRealHostPort(port)) return null;
            var tc = new TcpClient();
            try
            {
                tc.NoDelay = true; tc.SendTimeout = timeoutMs; tc.ReceiveTimeout = timeoutMs;
                var ar = tc.BeginConnect(ip, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return null;
                try { tc.EndConnect(ar); } catch { return null; }
                if (!tc.Connected) return null;
                var ns = tc.GetStream();
                // Connection: close lets the server end the stream after the response, which
                // ReadPeerHttpBody relies on to stop reading.
                byte[] req = Encoding.ASCII.GetBytes("GET /api/health HTTP/1.1\r\nHost: " + ip + "\r\nConnection: close\r\n\r\n");
                ns.Write(req, 0, req.Length); ns.Flush();
                string body = ReadPeerHttpBody(ns);
                // The body must mention TORRELOR, so an unrelated web server on the same port is
                // reported as no hub (null) rather than as a hub without id.
                if (string.IsNullOrEmpty(body) || body.IndexOf("TORRELOR", StringComparison.OrdinalIgnoreCase) < 0) return null;
                string id = PrinterBridge.JsonStr(body, "deviceId");
                return id == null ? "" : id.Trim();
            }
            catch { return null; }
            finally { try { tc.Close(); } catch { } }
        }
        /// <summary>
        /// Returns 0 when the text does not split into host and port.
        /// </summary>
        static int PortOf(string hp) { IPAddress ip; int p; return SplitHostPort(hp, out ip, out p) ? p : 0; }
        void StartMasterBindAgent()
        {
            // Interlocked.Exchange lets only the first caller start the thread, even when calls
            // overlap; every later call returns at once.
            if (Interlocked.Exchange(ref _bindRun, 1) != 0) return;
            new Thread(MasterBindLoop) { IsBackground = true, Name = "TORRELOR-MASTER-BIND" }.Start();
        }
        /// <summary>
        /// Runs until _running is cleared. An exception from a tick is swallowed so the loop
        /// survives it. An interrupted sleep ends the thread.
        /// </summary>
        void MasterBindLoop()
        {
            // Delays the first tick by 2.5 s after start.
            try { Thread.Sleep(2500); } catch { return; }
            while (_running)
            {
                try { MasterBindTick(); } catch { }
                // Polls every 10 s while bound and every 4 s while unbound. On a host that is not
                // a slave, it waits SlvMirFirstMs and only rechecks the role.
                int wait = _bindOk ? 10000 : 4000; if (HubKind() != "slave") wait = SlvMirFirstMs;
                try { Thread.Sleep(wait); } catch { break; }
            }
        }
        /// <summary>
        /// Runs one bind check. A non-slave clears _bindOk. An unbound slave attempts a first bind
        /// to the configured master. In relay mode, the LAN master is retried first; otherwise a
        /// non-LAN master triggers rediscovery, and a LAN master is probed directly.
        /// </summary>
        void MasterBindTick()
        {
            if (HubKind() != "slave") { _bindOk = false; return; }
            string master = NormHostPort(_masterHost);
            string dev = BoundDev();
            if (dev.Length == 0) { if (master.Length > 0) TryFirstBind(master); return; }
            if (_viaRelay)
            {
                // A LAN master that answers with the bound id ends relay mode through OnBindHit.
                if (master.Length > 0 && MasterAddrIsLan(master) && ProbeHubId(master, 800, false) == dev) { OnBindHit(master, false); return; }
                // Rediscovery from relay mode runs at most once every 30 s; a negative elapsed
                // time after counter wrap also counts as due.
                int elapsed = Environment.TickCount - _relayLanTryTick; bool timeUp = elapsed < 0 || elapsed > 30000;
                if (timeUp)
                {
                    _relayLanTryTick = Environment.TickCount; RediscoverMaster(dev, master);
                    // RediscoverMaster may have found the master on the LAN and cleared _viaRelay;
                    // the relay probe is then skipped.
                    if (!_viaRelay) return;
                }
                _bindOk = RelayProbe(dev); return;
            }
            string remote = null;
            if (master.Length > 0 && !MasterAddrIsLan(master)) { _bindOk = false; RediscoverMaster(dev, master); return; }
            if (master.Length > 0)
            {
                remote = ProbeHubId(master, QxWaitFirstMs, false);
                if (remote == dev) { OnBindHit(master, false); return; }
                if (remote != null && remote.Length > 0) MarkWrongHub(master);
            }
            _bindOk = false;
            int fails; lock (_bindLock) fails = ++_bindFails;
            // One silent probe of the configured master is tolerated. For example, the first
            // failure makes fails 1 and returns; the second makes it 2 and starts rediscovery. A
            // wrong id, or no master at all, rediscovers at once. OnBindHit resets the count.
            if (remote == null && master.Length > 0 && fails < 2) return;
            RediscoverMaster(dev, master);
        }
        /// <summary>
        /// Performs the first pairing with the configured master. It reads /api/info and requires
        /// "paired":true and "hub":true as exact text, a role other than slave, and a non-empty
        /// deviceId different from this host's. The address port is taken from info only if it lies
        /// in 18765–18769 or test mode allows it.
        /// </summary>
        void TryFirstBind(string master)
        {
            IPAddress mip; int mport;
            if (!SplitHostPort(master, out mip, out mport)) return;
            string ac = PeerAccessCode();
            string url = "http://" + master + "/api/info?k=" + Uri.EscapeDataString(ac) + "&d=" + Uri.EscapeDataString(_deviceId ?? "") + "&kind=pc";
            string info = FetchRemoteJson("GET", url, null, ac, _deviceId, "pc", "", 3000);
            if (string.IsNullOrEmpty(info) || info.IndexOf("\"paired\":true", StringComparison.Ordinal) < 0) return;
            if (info.IndexOf("\"hub\":true", StringComparison.Ordinal) < 0) return;
            string role = PrinterBridge.JsonStr(info, "role") ?? "";
            if (role == "slave") return;
            string rd = (PrinterBridge.JsonStr(info, "deviceId") ?? "").Trim();
            if (rd.Length == 0 || rd == _deviceId) return;
            string shop = (PrinterBridge.JsonStr(info, "shop") ?? "").Trim();
            string portS = PrinterBridge.JsonStr(info, "port") ?? "";
            int port; string found = master;
            if (int.TryParse(portS, out port))
            {
                if ((port >= 18765 && port <= 18769) || TestMode.PeerPortOk(port)) found = mip + ":" + port;
            }
            lock (_bindLock)
            {
                // Another thread may have bound first; the earlier binding is kept.
                if (_bindDev.Length > 0) return;
                // _bindAt is stored as milliseconds since the Unix epoch in UTC.
                _bindDev = rd; _bindShop = shop; _bindAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                _bindAddrs.Clear(); _bindFails = 0;
                // A failed port parse leaves port at 0, so the listed addresses then take the
                // master's own port.
                RememberBindAddrLocked(found, true); AddInfoAddrsLocked(info, port > 0 ? port : mport); NoteRelayInfoLocked(info); SaveMasterBindLocked(); ++_bindSeq;
            }
            _bindOk = true; MarkOkHub(found); _bindLastInfoTick = Environment.TickCount;
            BootLog.Mark("master-bind bound dev=" + rd + " at " + found);
        }
        /// <summary>
        /// Caller must hold _bindLock. It adds each IP from the info "ips" array as a non-primary
        /// bind address. A port outside 18765–18769 that test mode does not allow is replaced by
        /// 18765; for example, 9000 becomes 18765.
        /// </summary>
        void AddInfoAddrsLocked(string info, int port)
        {
            if (string.IsNullOrEmpty(info)) return;
            if (port < 18765 || port > 18769) { if (!TestMode.PeerPortOk(port)) port = 18765; }
            string[] keys = { "ips" };
            for (int i = 0; i < keys.Length; i++)
            {
                List<string> ips = JsonStrList(info, keys[i]);
                for (int j = 0; j < ips.Count; j++) RememberBindAddrLocked(ips[j] + ":" + port, false);
            }
        }
        static List<string> JsonStrList(string json, string key)
        {
            var outl = new List<string>();
            int k = json.IndexOf("\"" + key + "\":[", StringComparison.Ordinal); if (k < 0) return outl;
            int lb = json.IndexOf('[', k) + 1; int rb = json.IndexOf(']', lb); if (rb < 0) return outl;
            string inner = json.Substring(lb, rb - lb);
            foreach (var raw in inner.Split(','))
            {
                string it = raw.Trim().Trim('"').Trim(); IPAddress t;
                if (it.Length > 0 && IPAddress.TryParse(it, out t)) outl.Add(it);
            }
            return outl;
        }
        /// <summary>
        /// Commits a confirmed master address: the fail count is reset, the address becomes the
        /// primary one, and relay mode and the searching flag are cleared. When moved is set,
        /// _bindSeq is bumped and the master host setting is rewritten.
        /// </summary>
        void OnBindHit(string hp, bool moved)
        {
            hp = NormHostPort(hp);
            lock (_bindLock) { _bindFails = 0; RememberBindAddrLocked(hp, true); if (moved) ++_bindSeq; }
            MarkOkHub(hp);
            if (moved) { SetMasterHostRaw(hp); BootLog.Mark("master-bind moved to " + hp); }
            _bindOk = true; _bindSearching = false;
            if (_viaRelay) { _viaRelay = false; BootLog.Mark("master-bind back to lan " + hp); }
            int now = Environment.TickCount; int since = now - _bindLastInfoTick;
            // Refreshes /api/info after a move, on the first hit, or when the last fetch is over
            // 10 minutes (600000 ms) old or the tick wrapped.
            if (moved || _bindLastInfoTick == 0 || since < 0 || since > 600000)
            {
                _bindLastInfoTick = now;
                try
                {
                    string ac = PeerAccessCode();
                    string url = "http://" + hp + "/api/info?k=" + Uri.EscapeDataString(ac) + "&d=" + Uri.EscapeDataString(_deviceId ?? "") + "&kind=pc";
                    string info = FetchRemoteJson("GET", url, null, ac, _deviceId, "pc", "", 3000);
                    if (!string.IsNullOrEmpty(info))
                    {
                        // Addresses and relay settings are taken only if the responder still
                        // reports the bound device id. The binding is saved only when the relay
                        // settings changed.
                        if ((PrinterBridge.JsonStr(info, "deviceId") ?? "").Trim() == BoundDev()) lock (_bindLock) { AddInfoAddrsLocked(info, PortOf(hp)); if (NoteRelayInfoLocked(info)) SaveMasterBindLocked(); }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Looks for the bound device in order of cost. It tries remembered LAN addresses on all
        /// standard ports, then beacon hubs advertising the device at their exact port, then a
        /// subnet scan at most every 30 s, and finally the relay. The first success returns. If
        /// every step fails, _bindSearching stays set.
        /// </summary>
        void RediscoverMaster(string dev, string current)
        {
            _bindSearching = true;
            List<string> cand; lock (_bindLock) cand = new List<string>(_bindAddrs);
            var lan = new List<string>();
            for (int i = 0; i < cand.Count; i++)
            { IPAddress p; int po; if (SplitHostPort(cand[i], out p, out po) && IsLanIp(p)) lan.Add(cand[i]); }
            for (int i = 0; i < lan.Count; i++) if (TryBindCandidate(dev, lan[i], true, current)) return;
            var hubs = new List<string[]>(); PruneLanHubs();
            // Each beacon entry is copied so probing runs outside _lanLock; index 0 is the IP, 1
            // the port and 2 the device id.
            lock (_lanLock) for (int h = 0; h < _lanHubs.Count; h++) hubs.Add((string[])_lanHubs[h].Clone());
            for (int i = 0; i < hubs.Count; i++)
            { if (hubs[i][2] != dev) continue; if (TryBindCandidate(dev, hubs[i][0] + ":" + hubs[i][1], false, current)) return; }
            int now = Environment.TickCount; int since = now - _bindLastScanTick;
            bool need = _bindLastScanTick == 0 || since < 0 || since > 30000;
            if (need)
            {
                _bindLastScanTick = now;
                string found = ScanForDevice(dev);
                if (found != null && TryBindCandidate(dev, found, false, current)) return;
            }
            if (!_viaRelay && RelayProbe(dev)) { _viaRelay = true; _bindOk = true; _bindSearching = false; lock (_bindLock) _bindFails = 0; BootLog.Mark("master-bind via relay"); }
        }
        bool NoteRelayInfoLocked(string info)
        {
            if (string.IsNullOrEmpty(info)) return false;
            int k = info.IndexOf("\"relay\":{", StringComparison.Ordinal); if (k < 0) return false;
            int e = info.IndexOf('}', k); if (e < 0) return false;
            string obj = info.Substring(k, e - k + 1);
            string shop = (PrinterBridge.JsonStr(obj, "shop") ?? "").Trim();
            string bas = (PrinterBridge.JsonStr(obj, "base") ?? "").Trim();
            if (shop.Length != 8) return false;
            for (int i = 0; i < shop.Length; i++) if (shop[i] < '0' || shop[i] > '9') return false;
            if (!bas.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !bas.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) bas = "";
            if (shop == _bindRelayShop && bas == _bindRelayBase) return false;
            _bindRelayShop = shop; _bindRelayBase = bas; return true;
        }
        /// <summary>
        /// Takes a consistent snapshot of both relay fields under the lock. The relay counts as
        /// configured when the shop has 8 characters.
        /// </summary>
        bool RelayBound(out string shop, out string bas) { lock (_bindLock) { shop = _bindRelayShop; bas = _bindRelayBase; } return shop.Length == 8; }
        /// <summary>
        /// Checks through the relay that the remote side reports the bound device. A missing relay
        /// setting or master key gives false without any network call.
        /// </summary>
        bool RelayProbe(string dev)
        {
            string sh, ba; if (!RelayBound(out sh, out ba)) return false;
            string mk = MyMasterKey(); if (string.IsNullOrEmpty(mk)) return false;
            string body = RelayClientCall(ba, sh, mk, "GET", "/api/health", null, _deviceId, "pc", "", SlvMirFirstMs);
            string id = (PrinterBridge.JsonStr(body, "deviceId") ?? "").Trim();
            return id.Length > 0 && id == dev;
        }
        static bool MasterAddrIsLan(string hp)
        { IPAddress ip; int po; return SplitHostPort(hp, out ip, out po) && IsLanIp(ip); }
        /// <summary>
        /// Probes one candidate, and with otherPorts also the rest of the standard range. The first
        /// port gets 1200 ms and the others 500 ms. Ports that give no answer are skipped, and hubs
        /// with a foreign id are marked wrong. A match counts as a move when its ip:port differs
        /// from the normalized current address.
        /// </summary>
        bool TryBindCandidate(string dev, string hp, bool otherPorts, string current)
        {
            IPAddress ip; int port;
            if (!SplitHostPort(hp, out ip, out port)) return false;
            int[] ports = otherPorts ? UniquePorts(port, new int[] { 18765, 18766, 18767, 18768, 18769 }) : new int[] { port };
            for (int i = 0; i < ports.Length; i++)
            {
                string id = ProbeHubIdAt(ip, ports[i], i == 0 ? 1200 : 500);
                if (id == null) continue; string at = ip + ":" + ports[i];
                if (id == dev) { OnBindHit(at, at != NormHostPort(current)); return true; }
                if (id.Length > 0) MarkWrongHub(at);
            }
            return false;
        }
        string ScanForDevice(string dev)
        {
            RefreshIpCache();
            var subnets = new List<string>();
            var all = new List<string>();
            lock (_ipLock) { all.AddRange(_cachedLan); all.AddRange(_cachedOther);
                for (int i = 0; i < _cachedLan.Count; i++) { string ip = _cachedLan[i]; int x = ip.LastIndexOf('.'); if (x > 0) { string sub = ip.Substring(0, x + 1); if (!subnets.Contains(sub)) subnets.Add(sub); } } }
            if (subnets.Count == 0) return null;
            object gate = new object(); string found = null; int pending = 0; var done = new ManualResetEvent(false);
            int[] ports = { 18765, 18766, 18767, 18768, 18769 };
            var targets = new List<IPAddress>();
            for (int si = 0; si < subnets.Count; si++) for (int i = 1; i <= 254; i++) { IPAddress a; if (IPAddress.TryParse(subnets[si] + i, out a)) targets.Add(a); }
            if (targets.Count == 0) return null;
            pending = targets.Count;
            // Each item stops early once another item has found the device, and skips ports
            // already known to be wrong.
            WaitCallback cb = delegate (object state)
            {
                try
                {
                    var ip = (IPAddress)state;
                    for (int k = 0; k < ports.Length; k++)
                    {
                        lock (gate) if (found != null) break; if (IsWrongHub(ip, ports[k])) continue;
                        string remote = ProbeHubIdAt(ip, ports[k], 300); if (remote == null) continue;
                        if (remote == dev) { lock (gate) { if (found == null) found = ip + ":" + ports[k]; } try { done.Set(); } catch { } break; }
                        if (remote.Length > 0) MarkWrongHub(ip + ":" + ports[k]);
                    }
                }
                catch { }
                finally { if (Interlocked.Decrement(ref pending) <= 0) { try { done.Set(); } catch { } } }
            };
            for (int ti = 0; ti < targets.Count; ti++) ThreadPool.QueueUserWorkItem(cb, targets[ti]);
            // The wait is bounded by SlvMirFirstMs. Items still running after it keep probing, but
            // their results are no longer returned.
            done.WaitOne(SlvMirFirstMs);
            lock (gate) return found;
        }
        /// <summary>
        /// Calls the Win32 SetHandleInformation with mask 1 and flags 0, which clears
        /// HANDLE_FLAG_INHERIT. Child processes started later then do not hold a copy of the
        /// socket. Failures are ignored.
        /// </summary>
        internal static void NoInherit(Socket s)
        {
            try { if (s != null) SetHandleInformation(s.Handle, 1, 0); } catch { }
        }
        static TcpListener TryListen(int port, out Exception err)
        {
            err = null; TcpListener l = null;
            // Listens on all IPv4 interfaces. Inheritance is cleared both before and after Start.
            // On failure, the listener is stopped and the error is returned through err.
            try { l = new TcpListener(IPAddress.Any, port); NoInherit(l.Server); l.Start(); NoInherit(l.Server); return l; }
            catch (Exception e) { err = e; try { if (l != null) l.Stop(); } catch { } return null; }
        }
        /// <summary>
        /// Kills VerifactuGateway processes started from this app's verifactu folder whose parent
        /// is not a running SyraLor process. Each one gets up to 2 s to exit. It returns how many
        /// were killed. A process whose executable path cannot be read fails the path comparison
        /// inside the inner catch and is left alone.
        /// </summary>
        static int KillOrphanGateways()
        {
            int n = 0;
            try
            {
                string want = System.IO.Path.Combine(AppPaths.Root, "verifactu", "VerifactuGateway.exe");
                foreach (Process pr in Process.GetProcessesByName("VerifactuGateway"))
                {
                    try
                    {
                        string path = "";
                        try { path = pr.MainModule.FileName; } catch { }
                        if (!string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(want), StringComparison.OrdinalIgnoreCase)) continue;
                        int ppid = ParentPid(pr.Id);
                        bool parentIsHub = false;
                        if (ppid > 0)
                        {
                            try { Process pp = Process.GetProcessById(ppid); parentIsHub = !pp.HasExited && string.Equals(pp.ProcessName, "SyraLor", StringComparison.OrdinalIgnoreCase); }
                            catch { parentIsHub = false; }
                        }
                        // A gateway whose parent is a running SyraLor process is in use and is
                        // left alone; only parentless or orphaned ones are killed.
                        if (parentIsHub) continue;
                        pr.Kill(); try { pr.WaitForExit(2000); } catch { }
                        ++n; BootLog.Mark("port18765 killed orphan VerifactuGateway pid=" + pr.Id);
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }
        /// <summary>
        /// Reads the parent process id through NtQueryInformationProcess with the basic-information
        /// class. It returns 0 when the process is gone, access fails or the call reports a nonzero
        /// status.
        /// </summary>
        static int ParentPid(int pid)
        {
            try
            {
                using (Process me = Process.GetProcessById(pid))
                {
                    var pbi = new PROCESS_BASIC_INFORMATION();
                    int ret; if (NtQueryInformationProcess(me.Handle, 0, ref pbi,
                        Marshal.SizeOf(pbi), out ret) != 0) return 0;
                    return pbi.InheritedFromUniqueProcessId.ToInt32();
                }
            }
            catch { return 0; }
        }
        /// <summary>
        /// Opens the first port in ports, which must not be empty. If it is busy, orphan gateways
        /// are killed once (not in test mode). Retries then follow every 100 ms for the first 3 s
        /// and every 300 ms up to 12 s. After that, each fallback port is tried once in order. It
        /// returns null with the last error when all fail.
        /// </summary>
        TcpListener BindMainPort(int[] ports, out int bound, out Exception last)
        {
            bound = 0; last = null;
            var sw = Stopwatch.StartNew();
            Exception err; TcpListener l = TryListen(ports[0], out err);
            if (l != null) { bound = ports[0]; return l; }
            last = err;
            BootLog.Mark("port" + ports[0] + " busy, waiting: " + (err == null ? "" : err.Message));
            bool killed = false; int tries = 1;
            while (sw.ElapsedMilliseconds < 12000)
            {
                if (!killed) { killed = true; if (!TestMode.On) { if (KillOrphanGateways() > 0) Thread.Sleep(100); } }
                else Thread.Sleep(sw.ElapsedMilliseconds < 3000 ? 100 : 300);
                tries++;
                l = TryListen(ports[0], out err);
                if (l != null) { bound = ports[0]; BootLog.Mark("port" + ports[0] + " bound after " + sw.ElapsedMilliseconds + "ms tries=" + tries); return l; }
                last = err;
            }
            BootLog.Mark("port" + ports[0] + " still busy after " + sw.ElapsedMilliseconds + "ms tries=" + tries + ", fallback: " + (last == null ? "" : last.Message));
            for (int i = 1; i < ports.Length; i++)
            {
                l = TryListen(ports[i], out err);
                if (l != null) { bound = ports[i]; BootLog.Mark("port fallback to " + ports[i]); return l; }
                last = err;
            }
            return null;
        }
        /// <summary>
        /// A null result means the gateway gave no response and becomes a 502 JSON error. Otherwise
        /// the status, content type (JSON by default) and body (empty if null) are passed through,
        /// marked no-store.
        /// </summary>
        HttpRes FromVerifactu(VerifactuHttpResult r)
        {
            if (r == null) return Json(502, "{\"ok\":false,\"error\":\"verifactu_down\"}");
            return new HttpRes(r.Code, string.IsNullOrEmpty(r.ContentType) ? "application/json; charset=utf-8" : r.ContentType, r.Body ?? new byte[0]) { NoStore = true };
        }
        /// <summary>
        /// Reads one request from the stream. It returns null on end of stream before the header
        /// ends, a header over 64 KiB, or a request line without a method and path.
        /// </summary>
        static HttpReq ReadRequest(NetworkStream ns)
        {
            var head = new MemoryStream();
            int term = 0, b;
            // term counts progress through CR LF CR LF (0→1→2→3→4). Any other byte resets it to 0,
            // or to 1 if it is CR. For example, CR LF LF resets to 0, so bare-LF headers never
            // end.
            while (term < 4)
            {
                b = ns.ReadByte(); if (b < 0) return null; head.WriteByte((byte)b);
                if (b == 13) { if (term == 0 || term == 2) { term++; continue; } }
                if (b == 10) { if (term == 1 || term == 3) { term++; continue; } }
                term = (b == 13) ? 1 : 0;
                if (head.Length > 65536) return null;
            }
            string all = Encoding.ASCII.GetString(head.ToArray());
            string[] lines = all.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0) return null;
            string[] line0 = lines[0].Split(' ');
            if (line0.Length < 2) return null;
            var r = new HttpReq(); r.Method = line0[0]; r.Path = line0[1];
            int len = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                // Lines without a colon, or starting with one, are skipped. A repeated header
                // keeps its last value.
                string line = lines[i]; int p = line.IndexOf(':'); if (p <= 0) continue;
                string name = line.Substring(0, p).Trim(); string val = line.Substring(p + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out len);
                else if (name.Equals("X-Torrelor-Code", StringComparison.OrdinalIgnoreCase)) r.AuthCode = val;
                else if (name.Equals("X-Torrelor-Device", StringComparison.OrdinalIgnoreCase)) r.DeviceId = val;
                else if (name.Equals("X-Torrelor-Kind", StringComparison.OrdinalIgnoreCase)) r.DeviceKind = val;
                else if (name.Equals("X-Torrelor-Term", StringComparison.OrdinalIgnoreCase)) r.DeviceTerm = val;
                else if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) r.UserAgent = val;
                else if (name.Equals("X-Torrelor-User", StringComparison.OrdinalIgnoreCase)) r.UserName = UserHeader.Decode(val);
                else if (name.Equals("Range", StringComparison.OrdinalIgnoreCase)) r.Range = val;
                else if (name.Equals("If-Modified-Since", StringComparison.OrdinalIgnoreCase)) r.IfModifiedSince = val;
                else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) r.Origin = val;
                else if (name.Equals("Referer", StringComparison.OrdinalIgnoreCase)) r.Referer = val;
                else if (name.Equals("Sec-Fetch-Dest", StringComparison.OrdinalIgnoreCase)) r.SecFetchDest = val;
                else if (name.Equals("Sec-Fetch-Mode", StringComparison.OrdinalIgnoreCase)) r.SecFetchMode = val;
                else if (name.Equals("Accept", StringComparison.OrdinalIgnoreCase)) r.Accept = val;
            }
            // An unparsable Content-Length leaves len at 0. Negative values become 0, and values
            // are capped at 60 MiB, so bytes beyond the cap stay unread.
            if (len < 0) len = 0;
            if (len > 60 * 1024 * 1024) len = 60 * 1024 * 1024;
            r.Body = new byte[len]; int got = 0;
            while (got < len) { int n = ns.Read(r.Body, got, len - got); if (n <= 0) break; got += n; }
            // If the stream ends early, the body is trimmed to the bytes actually received.
            if (got < len) { var s = new byte[got]; Buffer.BlockCopy(r.Body, 0, s, 0, got); r.Body = s; }
            return r;
        }
    }
}

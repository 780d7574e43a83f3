/*
 * Finds this machine's LAN IPv4 addresses, announces the hub over UDP beacons, and keeps the hubs
 * heard from others, alongside the device id, the hub role and the slave's binding to one master.
 * RefreshIpCache fills _cachedLan and _cachedOther under _ipLock; SendBeacon reads them to pick
 * broadcast targets, and IsOwnLanIp reads them to drop the host's own echoes. Received beacons
 * pass through HandleBeacon into RememberLanHub, which keeps a short, pruned list under _lanLock
 * that LanHubsJson serialises. The master binding is loaded from and saved to a key=value file
 * under _bindLock. AcceptMasterHost and IsWrongHub use that binding to reject hubs whose probed id
 * differs from the bound one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Re-enumerates interfaces only when the cache is stale: 4000 ms when a LAN address is
        /// known, 800 ms when none is, so a missing network is noticed quickly. A tick of 0 means
        /// the cache was never filled. The lock is held during enumeration, so concurrent callers
        /// wait for one refresh instead of each doing their own.
        /// </summary>
        private void RefreshIpCache()
        {
            int now = Environment.TickCount, age;
            bool haveLan;
            lock (_ipLock)
            {
                age = now - _ipCacheTick;
                // Environment.TickCount wraps about every 24.9 days; a negative age is forced
                // above both limits so a wrap always triggers a refresh.
                if (age < 0) age = 4001;
                haveLan = _cachedLan.Count > 0;
                if (_ipCacheTick != 0 && age < (haveLan ? 4000 : 800)) return;
                List<string> lan = new List<string>(), other = new List<string>();
                CollectNetworkIps(lan, other);
                _cachedLan = lan;
                _cachedOther = other;
                _ipCacheTick = now;
            }
        }

        /// <summary>
        /// Sorts IPv4 unicast addresses into private LAN addresses (lan) and everything else worth
        /// announcing (other). Private addresses on the hotspot subnets go to other. Non-private
        /// addresses go to other only from adapters not matched as virtual, and private addresses
        /// from virtual adapters still count as LAN. Loopback, 169.254.x.x, 100.64–127.x.x and
        /// addresses on adapters that are not Up are dropped.
        /// </summary>
        private void CollectNetworkIps(List<string> lan, List<string> other)
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                for (int ni = 0; ni < nics.Length; ni++)
                {
                    // Each adapter has its own try, so one adapter throwing while its properties
                    // are read does not lose the addresses of the rest.
                    try
                    {
                        NetworkInterface nic = nics[ni];
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        string nicDesc = nic.Description == null ? "" : nic.Description.ToLowerInvariant();
                        string nicName = nic.Name == null ? "" : nic.Name.ToLowerInvariant();
                        bool nicUp = nic.OperationalStatus == OperationalStatus.Up;
                        bool veth = nicDesc.IndexOf("vmware") >= 0 || nicDesc.IndexOf("virtualbox") >= 0 ||
                                    nicDesc.IndexOf("vbox") >= 0 || nicDesc.IndexOf("hyper-v") >= 0 ||
                                    nicDesc.IndexOf("vethernet") >= 0 || nicName.IndexOf("vethernet") >= 0 ||
                                    nicDesc.IndexOf("docker") >= 0 || nicDesc.IndexOf("wsl") >= 0 || nicDesc.IndexOf("loopback") >= 0;
                        IPInterfaceProperties ipProps = nic.GetIPProperties();
                        foreach (UnicastIPAddressInformation ua in ipProps.UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            if (IPAddress.IsLoopback(ua.Address) || IsApipa(ua.Address)) continue;
                            string s = ua.Address.ToString();
                            if (IsCgnatIp(ua.Address)) continue;
                            if (!nicUp) continue;
                            bool lanOk = IsLanIp(ua.Address);
                            if (lanOk && IsHotspotLan(ua.Address)) AddUnique(other, s);
                            else if (lanOk) AddUnique(lan, s);
                            else if (!veth) AddUnique(other, s);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // The route-chosen outbound address is added even if enumeration failed, without the
            // adapter and Up checks used above; PreferLanOrder then puts any hotspot-subnet
            // address at the end.
            string outIp = OutboundIpv4();
            IPAddress outAddr;
            if (outIp.Length > 0 && IPAddress.TryParse(outIp, out outAddr))
            {
                if (IsLanIp(outAddr) && !IsApipa(outAddr)) AddUnique(lan, outIp);
                else if (!IsLanIp(outAddr) && !IsCgnatIp(outAddr)) AddUnique(other, outIp);
            }
            PreferLanOrder(lan);
        }

        private static void AddUnique(List<string> list, string ip)
        {
            if (ip == null || ip.Length == 0) return;
            if (!list.Contains(ip)) list.Add(ip);
        }

        private static void PreferLanOrder(List<string> lan)
        {
            if (lan == null || lan.Count < 2) return;
            List<string> home = new List<string>();
            List<string> office = new List<string>();
            List<string> other = new List<string>();
            List<string> hotspot = new List<string>();
            for (int i = 0; i < lan.Count; i++)
            {
                string v = lan[i];
                IPAddress addr;
                if (IPAddress.TryParse(v, out addr) && IsHotspotLan(addr)) hotspot.Add(v);
                else if (v.StartsWith("192.168.")) home.Add(v);
                else if (v.StartsWith("10.")) office.Add(v);
                else other.Add(v);
            }
            lan.Clear();
            lan.AddRange(home);
            lan.AddRange(office);
            lan.AddRange(other);
            lan.AddRange(hotspot);
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS choose a route, so
        /// LocalEndPoint is the address of the interface that would reach that public address.
        /// Returns "" when there is no route, or when the result is loopback or link-local.
        /// </summary>
        private static string OutboundIpv4()
        {
            try
            {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    sock.Connect(IPAddress.Parse("8.8.8.8"), 65530);
                    IPEndPoint local = sock.LocalEndPoint as IPEndPoint;
                    if (local != null && local.Address != null && !IPAddress.IsLoopback(local.Address) &&
                        !IsApipa(local.Address)) return local.Address.ToString();
                }
            }
            catch { }
            return "";
        }

        private static bool IsCgnatIp(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
        }

        private static bool IsApipa(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            return b[0] == 169 && b[1] == 254;
        }

        private static bool IsHotspotLan(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            if (b[0] != 192 || b[1] != 168) return false;
            // Only 192.168.x.x addresses whose third octet is one of these three values count as
            // hotspot subnets.
            return b[2] == 137 || b[2] == 173 || b[2] == 43;
        }

        /// <summary>
        /// True only for the RFC 1918 private IPv4 ranges 10/8, 172.16/12 and 192.168/16; IPv6 and
        /// null give false.
        /// </summary>
        private static bool IsLanIp(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            if (IPAddress.IsLoopback(ip)) return false;
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            return false;
        }

        private static bool IsLoopbackIp(IPAddress ip)
        {
            if (ip == null) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            string s = ip.ToString();
            return s == "127.0.0.1" || s == "::1";
        }

        /// <summary>
        /// Reads torrelor_device_id from kv.json in the data directory; a missing file, a read
        /// error or an absent value gives "", and the value is trimmed.
        /// </summary>
        private string ReadKvDeviceId()
        {
            try
            {
                string kv = Path.Combine(_dataDir, "kv.json");
                if (!File.Exists(kv)) return "";
                string body = File.ReadAllText(kv, Encoding.UTF8);
                string v = PrinterBridge.JsonStr(body, "torrelor_device_id");
                return v == null ? "" : v.Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Builds an id from the registry MachineGuid in the 64-bit view, hyphens removed and cut
        /// to 16 lowercase characters. For example, a GUID beginning ABCDEF01-2345-6789 gives
        /// dev-pc-abcdef0123456789. When the key or value cannot be read, a random GUID is used
        /// instead, which differs on each call.
        /// </summary>
        private static string StablePcId()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cg = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (cg != null)
                    {
                        object guid = cg.GetValue("MachineGuid");
                        string clean = guid == null ? "" : guid.ToString().Trim().Replace("-", "");
                        if (clean.Length >= 16) return "dev-pc-" + clean.Substring(0, 16).ToLowerInvariant();
                        if (clean.Length > 0) return "dev-pc-" + clean.ToLowerInvariant();
                    }
                }
            }
            catch { }
            return "dev-pc-" + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// Picks the device id from the id file, then kv.json, then StablePcId, in that order. The
        /// id file is written only when its content differs from the chosen id, so an unchanged
        /// file is never rewritten. Writing a fallback random id makes it stable across later
        /// starts.
        /// </summary>
        private string LoadOrCreateDeviceId()
        {
            string zipPath = Path.Combine(_dataDir, ZipDeviceIdName);
            string fromZip = "";
            try { if (File.Exists(zipPath)) fromZip = File.ReadAllText(zipPath, Encoding.UTF8).Trim(); }
            catch { }
            string fromKv = ReadKvDeviceId();
            string id = fromZip.Length > 0 ? fromZip : fromKv;
            if (id.Length == 0) id = StablePcId();
            try
            {
                Directory.CreateDirectory(_dataDir);
                if (!string.Equals(fromZip, id, StringComparison.Ordinal))
                    File.WriteAllText(zipPath, id, Encoding.UTF8);
            }
            catch { }
            return id;
        }

        /// <summary>
        /// SHA-1 gives 20 bytes; the loop stops once 12 hex characters are built, which is exactly
        /// 6 bytes, so the Substring branch does not trim in practice.
        /// </summary>
        private static string Sha1Hex12(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s == null ? "" : s));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < h.Length && sb.Length < 12; i++) sb.Append(h[i].ToString("x2"));
                return sb.Length > 12 ? sb.ToString().Substring(0, 12) : sb.ToString();
            }
        }

        /// <summary>
        /// The hash is computed once and cached in _codeHash; a non-empty cached value is returned
        /// without reading the access code again.
        /// </summary>
        private string CodeHash()
        {
            if (_codeHash != null && _codeHash.Length > 0) return _codeHash;
            _codeHash = Sha1Hex12(ReadAccessCode());
            return _codeHash;
        }

        private string RoleFile() { return Path.Combine(_dataDir, "hub-role.txt"); }

        /// <summary>
        /// A missing role file still marks the role as known and leaves _hubRole unchanged. Any
        /// text other than "slave" is stored as "host". If reading throws, _roleKnown stays false
        /// so LoadRoleAtBoot can retry. A slave deletes store/held-from-host.txt on every load.
        /// </summary>
        private void LoadRole()
        {
            try
            {
                string f = RoleFile();
                if (!File.Exists(f)) { _roleKnown = true; return; }
                string r = File.ReadAllText(f, Encoding.UTF8).Trim().ToLowerInvariant();
                _hubRole = r == "slave" ? "slave" : "host";
                _roleKnown = true;
                if (_hubRole == "slave")
                {
                    try { File.Delete(Path.Combine(_dataDir, "store", "held-from-host.txt")); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries up to five reads about 100 ms apart, so a role file that is briefly locked at boot
        /// delays startup by roughly half a second at most. If all reads fail, HubKindPublic keeps
        /// reporting "booting" and SendBeacon stays silent until the role is read.
        /// </summary>
        private void LoadRoleAtBoot()
        {
            const int tries = 5;
            for (int i = 0; i < tries; i++)
            {
                if (_roleKnown) return;
                try { LoadRole(); }
                catch { }
                if (_roleKnown) return;
                try { Thread.Sleep(100); }
                catch { }
            }
            try { BootLog.Mark("[host] role file not readable at boot, role=booting until read"); }
            catch { }
        }

        private string HubKindPublic()
        {
            if (!_roleKnown) return "booting";
            return HubKind();
        }

        /// <summary>
        /// The stored role "host" is reported as "hub"; only "slave", compared case-insensitively,
        /// is reported as slave.
        /// </summary>
        private string HubKind()
        {
            return string.Equals(_hubRole, "slave", StringComparison.OrdinalIgnoreCase) ? "slave" : "hub";
        }

        /// <summary>
        /// Each entry is [ip, port, deviceId, kind, tick]; the port is written unquoted because
        /// RememberLanHub stores it as digits. Pruning first keeps expired hubs out of the array.
        /// </summary>
        private string LanHubsJson()
        {
            PruneLanHubs();
            StringBuilder sb = new StringBuilder("[");
            lock (_lanLock)
            {
                for (int i = 0; i < _lanHubs.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    string[] e = _lanHubs[i];
                    sb.Append("{\"ip\":").Append(JsonQuote(e[0]));
                    sb.Append(",\"port\":").Append(e[1]);
                    sb.Append(",\"deviceId\":").Append(JsonQuote(e[2]));
                    sb.Append(",\"kind\":").Append(JsonQuote(e[3]));
                    sb.Append('}');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Removes hubs not heard for more than 15 s. Beacons arrive every 4 s, so a hub drops out
        /// after missing about three. The loop walks backwards so RemoveAt does not skip the next
        /// entry. An unparsable tick or a wrapped, negative age counts as expired.
        /// </summary>
        private void PruneLanHubs()
        {
            int now = Environment.TickCount;
            lock (_lanLock)
            {
                for (int i = _lanHubs.Count - 1; i >= 0; i--)
                {
                    int at;
                    if (!int.TryParse(_lanHubs[i][4], out at)) { _lanHubs.RemoveAt(i); continue; }
                    int age = now - at;
                    if (age < 0) age = 20000;
                    if (age > 15000) _lanHubs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Depends on the cached addresses, so it recognises only addresses seen by the last
        /// RefreshIpCache, plus the two loopback literals.
        /// </summary>
        private bool IsOwnLanIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            if (ip == "127.0.0.1" || ip == "::1") return true;
            lock (_ipLock)
            {
                if (_cachedLan.Contains(ip)) return true;
                if (_cachedOther.Contains(ip)) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only beacons from another host: the port is within 18765–18769, the source is not
        /// one of this host's addresses, the device id differs from ours, and the source is a
        /// private IPv4. Kinds slave and phone are ignored, and any kind other than hub is stored
        /// as "pc".
        /// </summary>
        private void RememberLanHub(string ip, int port, string deviceId, string kind)
        {
            if (string.IsNullOrEmpty(ip) || port < 18765 || port > 18769) return;
            if (IsOwnLanIp(ip)) return;
            if (!string.IsNullOrEmpty(deviceId) && deviceId == _deviceId) return;
            IPAddress addr;
            if (!IPAddress.TryParse(ip, out addr) || !IsLanIp(addr)) return;
            string k = kind == null ? "" : kind.Trim().ToLowerInvariant();
            if (k == "slave" || k == "phone") return;
            if (k != "hub") k = "pc";
            string now = Environment.TickCount.ToString();
            lock (_lanLock)
            {
                for (int i = 0; i < _lanHubs.Count; i++)
                {
                    // A repeat beacon from the same ip and port refreshes the entry in place. A
                    // null device id keeps the previous one.
                    if (_lanHubs[i][0] == ip && _lanHubs[i][1] == port.ToString())
                    {
                        _lanHubs[i][2] = deviceId == null ? _lanHubs[i][2] : deviceId;
                        _lanHubs[i][3] = k;
                        _lanHubs[i][4] = now;
                        return;
                    }
                }
                // The list holds at most 8 hubs and evicts from the front. Refreshed entries keep
                // their position, so the earliest-added entry is dropped, not the stalest one.
                _lanHubs.Add(new string[] { ip, port.ToString(), deviceId == null ? "" : deviceId, k, now });
                while (_lanHubs.Count > 8) _lanHubs.RemoveAt(0);
            }
        }

        /// <summary>
        /// Binds UdpPort with ReuseAddress, so other sockets can share it, and broadcast enabled.
        /// The 1500 ms receive timeout makes Receive return periodically so the listen loop can see
        /// _udpRun go false. If binding fails, an unbound client is used instead. If that also
        /// fails, no threads start and discovery stays off.
        /// </summary>
        private void StartUdp()
        {
            try
            {
                UdpClient cli = new UdpClient();
                NoInherit(cli.Client);
                cli.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                cli.EnableBroadcast = true;
                cli.Client.ReceiveTimeout = 1500;
                cli.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
                _udp = cli;
            }
            catch
            {
                try
                {
                    UdpClient cli2 = new UdpClient(AddressFamily.InterNetwork);
                    NoInherit(cli2.Client);
                    cli2.EnableBroadcast = true;
                    cli2.Client.ReceiveTimeout = 1500;
                    _udp = cli2;
                }
                catch { return; }
            }
            _udpRun = true;
            _udpBeacon = new Thread(UdpBeaconLoop) { IsBackground = true, Name = "TORRELOR-UDP-TX" };
            _udpBeacon.Start();
            _udpListen = new Thread(UdpListenLoop) { IsBackground = true, Name = "TORRELOR-UDP-RX" };
            _udpListen.Start();
        }

        /// <summary>
        /// Receive timeouts surface as SocketException and are swallowed, so the loop only ends
        /// when _udpRun is cleared or _udp is null.
        /// </summary>
        private void UdpListenLoop()
        {
            while (_udpRun && _udp != null)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref from);
                    HandleBeacon(from, data);
                }
                catch (SocketException) { }
                catch { }
            }
        }

        /// <summary>
        /// The sender's address is taken from the packet source, not the payload. p[1] is the
        /// device id, p[2] the port and p[4] the kind. Payloads under 8 bytes, without the prefix
        /// or with fewer than five fields are dropped.
        /// </summary>
        private void HandleBeacon(IPEndPoint ep, byte[] data)
        {
            if (ep == null || data == null || data.Length < 8) return;
            string s;
            try { s = Encoding.UTF8.GetString(data); }
            catch { return; }
            // Format: TORRELOR1|deviceId|port|codeHash|kind. The code hash in p[3] is not checked
            // here.
            if (s == null || !s.StartsWith("TORRELOR1|", StringComparison.Ordinal)) return;
            string[] p = s.Split('|');
            if (p.Length < 5) return;
            int port;
            if (!int.TryParse(p[2], out port)) return;
            RememberLanHub(ep.Address.ToString(), port, p[1], p[4]);
            try { NoteBeaconForBind(ep.Address.ToString(), port, p[1], p[4]); }
            catch { }
        }

        /// <summary>
        /// Sends a beacon every 4 s; an interrupt during the sleep ends the loop.
        /// </summary>
        private void UdpBeaconLoop()
        {
            while (_udpRun)
            {
                try { SendBeacon(); }
                catch { }
                try { Thread.Sleep(4000); }
                catch { break; }
            }
        }

        /// <summary>
        /// Sends nothing until the port and role are known. The message matches what HandleBeacon
        /// parses, with the role mapped to hub or slave. Destinations are the limited broadcast
        /// address, one directed broadcast per LAN address and a unicast to each peer and pending
        /// IP. The cache is copied under _ipLock so sends do not hold the lock.
        /// </summary>
        private void SendBeacon()
        {
            if (_udp == null || Port <= 0) return;
            if (!_roleKnown) return;
            RefreshIpCache();
            string msg = "TORRELOR1|" + (_deviceId == null ? "" : _deviceId) + "|" + Port + "|" + CodeHash() + "|" + HubKind();
            byte[] buf = Encoding.UTF8.GetBytes(msg);
            List<IPEndPoint> dests = new List<IPEndPoint>();
            dests.Add(new IPEndPoint(IPAddress.Broadcast, UdpPort));
            List<string> lanSnap;
            lock (_ipLock) lanSnap = new List<string>(_cachedLan);
            for (int i = 0; i < lanSnap.Count; i++)
            {
                int dot = lanSnap[i].LastIndexOf('.');
                if (dot <= 0) continue;
                try { dests.Add(new IPEndPoint(IPAddress.Parse(lanSnap[i].Substring(0, dot + 1) + "255"), UdpPort)); }
                catch { }
            }
            lock (_peerLock)
            {
                // Index 0 of each peer and pending entry is taken as its IP; AddUdpDest skips
                // entries that do not parse.
                for (int pi = 0; pi < _peers.Count; pi++) AddUdpDest(dests, _peers[pi][0]);
                for (int qi = 0; qi < _pending.Count; qi++) AddUdpDest(dests, _pending[qi][0]);
            }
            for (int j = 0; j < dests.Count; j++)
            {
                try { _udp.Send(buf, buf.Length, dests[j]); }
                catch { }
            }
        }

        private void AddUdpDest(List<IPEndPoint> dests, string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            try
            {
                IPAddress a;
                if (!IPAddress.TryParse(ip, out a)) return;
                dests.Add(new IPEndPoint(a, UdpPort));
            }
            catch { }
        }


        private string BindFile() { return Path.Combine(_dataDir, "master-bind.txt"); }

        private static string NormHostPort(string host)
        {
            string h = (host ?? "").Trim();
            h = h.Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            if (h.Length == 0) return "";
            int colon = h.LastIndexOf(':');
            if (colon < 0) return h + ":18765";
            return h;
        }

        /// <summary>
        /// Accepts only an IPv4 literal; host names fail TryParse. The port must fall in
        /// 18765–18769 unless TestMode.PeerPortOk allows it. On failure ip may be null and port may
        /// hold a parsed value, so callers must check the return value.
        /// </summary>
        private static bool SplitHostPort(string hp, out IPAddress ip, out int port)
        {
            ip = null;
            port = 18765;
            hp = NormHostPort(hp);
            if (hp.Length == 0) return false;
            int colon = hp.LastIndexOf(':');
            string hostPart = colon > 0 ? hp.Substring(0, colon) : hp;
            if (colon > 0 && !int.TryParse(hp.Substring(colon + 1), out port)) return false;
            if ((port < 18765 || port > 18769) && !TestMode.PeerPortOk(port)) return false;
            if (!IPAddress.TryParse(hostPart, out ip)) return false;
            return ip.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Parses key=value lines; unknown keys and lines without a key are ignored. Without a dev
        /// line nothing is loaded. A missing or invalid "at" falls back to the file's creation time
        /// in Unix milliseconds. Addresses are normalised and de-duplicated. A relay shop is kept
        /// only if it is exactly 8 characters.
        /// </summary>
        private void LoadMasterBind()
        {
            try
            {
                string f = BindFile();
                if (!File.Exists(f)) return;
                string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                string dev = "", shop = "", relayShop = "", relayBase = "";
                long at = 0;
                List<string> addrs = new List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    string row = (lines[i] ?? "").Trim();
                    int eq = row.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = row.Substring(0, eq).Trim();
                    string v = row.Substring(eq + 1).Trim();
                    if (k == "dev") dev = v;
                    else if (k == "shop") shop = v;
                    else if (k == "at") long.TryParse(v, out at);
                    else if (k == "relay") relayShop = v;
                    else if (k == "relaybase") relayBase = v;
                    else if (k == "addr")
                    {
                        IPAddress ip;
                        int p;
                        if (SplitHostPort(v, out ip, out p) && !addrs.Contains(ip + ":" + p)) addrs.Add(ip + ":" + p);
                    }
                }
                if (dev.Length == 0) return;
                if (at <= 0)
                {
                    try
                    {
                        at = (long)(File.GetCreationTimeUtc(f) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    }
                    catch { at = 0; }
                }
                lock (_bindLock)
                {
                    _bindDev = dev;
                    _bindShop = shop;
                    _bindAt = at > 0 ? at : 0;
                    _bindAddrs.Clear();
                    _bindAddrs.AddRange(addrs);
                    _bindRelayShop = relayShop.Length == 8 ? relayShop : "";
                    _bindRelayBase = relayBase;
                }
            }
            catch { }
        }

        /// <summary>
        /// Callers must hold _bindLock. An empty _bindDev deletes the file, which unbinds across
        /// restarts. Otherwise the file is written in the format LoadMasterBind reads, to a .tmp
        /// file first, then swapped in with File.Replace or File.Move, so a crash leaves the old or
        /// the new file whole.
        /// </summary>
        private void SaveMasterBindLocked()
        {
            try
            {
                string f = BindFile();
                if (_bindDev.Length == 0)
                {
                    if (File.Exists(f)) File.Delete(f);
                    return;
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("dev=").Append(_bindDev).Append("\r\n");
                if (_bindShop.Length > 0) sb.Append("shop=").Append(_bindShop).Append("\r\n");
                if (_bindAt > 0) sb.Append("at=").Append(_bindAt).Append("\r\n");
                if (_bindRelayShop.Length == 8) sb.Append("relay=").Append(_bindRelayShop).Append("\r\n");
                if (_bindRelayBase.Length > 0) sb.Append("relaybase=").Append(_bindRelayBase).Append("\r\n");
                for (int i = 0; i < _bindAddrs.Count; i++) sb.Append("addr=").Append(_bindAddrs[i]).Append("\r\n");
                string tmp = f + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch { }
        }

        /// <summary>
        /// Callers must hold _bindLock. Only private LAN addresses are kept. An address already
        /// first is left alone. An existing address moves to the front only when front is set. The
        /// list is capped at 12 by dropping from the tail. Example: with [A, B, C], front=true on C
        /// gives [C, A, B].
        /// </summary>
        private void RememberBindAddrLocked(string hp, bool front)
        {
            IPAddress ip;
            int port;
            if (!SplitHostPort(hp, out ip, out port)) return;
            if (!IsLanIp(ip)) return;
            string k = ip + ":" + port;
            int at = _bindAddrs.IndexOf(k);
            if (at == 0) return;
            if (at > 0)
            {
                if (!front) return;
                _bindAddrs.RemoveAt(at);
            }
            if (front) _bindAddrs.Insert(0, k);
            else _bindAddrs.Add(k);
            while (_bindAddrs.Count > 12) _bindAddrs.RemoveAt(_bindAddrs.Count - 1);
            SaveMasterBindLocked();
        }

        /// <summary>
        /// Returns 0 unless this hub is a slave with a bound device.
        /// </summary>
        public long BindAtMs()
        {
            if (HubKind() != "slave") return 0;
            bool lockTaken = false;
            long at;
            try
            {
                Monitor.Enter(_bindLock, ref lockTaken);
                at = _bindDev.Length > 0 ? _bindAt : 0;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_bindLock);
            }
            return at;
        }

        /// <summary>
        /// The bound fields are copied under _bindLock, while _bindOk, _bindSearching, _viaRelay
        /// and _masterHost are read without it. ok, searching and via "relay" are reported only
        /// while a device is bound.
        /// </summary>
        public string MasterBindJson()
        {
            string dev, shop;
            List<string> addrs;
            int seq;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_bindLock, ref lockTaken);
                dev = _bindDev;
                shop = _bindShop;
                addrs = new List<string>(_bindAddrs);
                seq = _bindSeq;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_bindLock);
            }
            string h = NormHostPort(_masterHost);
            return "{\"deviceId\":" + JsonQuote(dev) +
                   ",\"shop\":" + JsonQuote(shop) +
                   ",\"host\":" + JsonQuote(h) +
                   ",\"ok\":" + (dev.Length > 0 && _bindOk ? "true" : "false") +
                   ",\"searching\":" + (dev.Length > 0 && _bindSearching ? "true" : "false") +
                   ",\"seq\":" + seq +
                   ",\"via\":" + JsonQuote((dev.Length > 0 && _bindOk && _viaRelay) ? "relay" : "") +
                   ",\"addrs\":" + JsonStrArray(addrs) +
                   "}";
        }

        /// <summary>
        /// Resets the binding under _bindLock and increments _bindSeq, so MasterBindJson readers
        /// can see the change. The save deletes the file because dev is now empty. The pinned
        /// master host is then cleared, and the wrong and ok hub sets are emptied under the
        /// _wrongHubs lock, which also guards _okHubs.
        /// </summary>
        public void ClearMasterBind()
        {
            bool lockTaken;
            lockTaken = false;
            try
            {
                Monitor.Enter(_bindLock, ref lockTaken);
                _bindDev = "";
                _bindShop = "";
                _bindAt = 0;
                _bindAddrs.Clear();
                _bindOk = false;
                _bindSearching = false;
                _bindFails = 0;
                _bindSeq++;
                SaveMasterBindLocked();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_bindLock);
            }
            SetMasterHostRaw("");
            lockTaken = false;
            try
            {
                Monitor.Enter(_wrongHubs, ref lockTaken);
                _wrongHubs.Clear();
                _okHubs.Clear();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_wrongHubs);
            }
            BootLog.Mark("master-bind cleared");
        }

        private string BoundDev()
        {
            bool lockTaken = false;
            string dev;
            try
            {
                Monitor.Enter(_bindLock, ref lockTaken);
                dev = _bindDev;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_bindLock);
            }
            return dev;
        }

        /// <summary>
        /// Any host is accepted when nothing is bound or this hub is not a slave. A bound slave
        /// accepts the pinned host, and any non-empty host while no connection is confirmed and
        /// nothing is pinned. Otherwise it probes the host's id. A match is accepted, and a
        /// different non-empty id marks the host wrong. Until _bindOk is set, even a mismatching
        /// host is accepted, though it is still marked wrong.
        /// </summary>
        private bool AcceptMasterHost(string host)
        {
            string bound = BoundDev();
            if (bound.Length == 0) return true;
            if (HubKind() != "slave") return true;
            string h = NormHostPort(host);
            string pinned = NormHostPort(_masterHost);
            if (h == pinned) return true;
            if (h.Length == 0) return false;
            if (!_bindOk && pinned.Length == 0) return true;
            string id = ProbeHubId(h, 1200, false);
            if (id == bound) return true;
            if (id != null && id.Length > 0) MarkWrongHub(h);
            return !_bindOk;
        }

        /// <summary>
        /// Uses the normalised ip:port as the key, so entries match what IsWrongHub builds, and
        /// takes the host out of the ok set.
        /// </summary>
        private void MarkWrongHub(string hp)
        {
            IPAddress ip;
            int port;
            if (!SplitHostPort(hp, out ip, out port)) return;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_wrongHubs, ref lockTaken);
                _wrongHubs[ip + ":" + port] = Environment.TickCount;
                _okHubs.Remove(ip + ":" + port);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_wrongHubs);
            }
        }

        /// <summary>
        /// Applies only to a bound slave. A mark lasts 120 s and is removed lazily at the next
        /// lookup once it expires or the tick count wraps.
        /// </summary>
        private bool IsWrongHub(IPAddress ip, int port)
        {
            if (ip == null) return false;
            if (HubKind() != "slave") return false;
            if (BoundDev().Length == 0) return false;
            string key = ip + ":" + port;
            bool lockTaken = false;
            bool wrong = false;
            try
            {
                Monitor.Enter(_wrongHubs, ref lockTaken);
                int at;
                if (_wrongHubs.TryGetValue(key, out at))
                {
                    int e = Environment.TickCount - at;
                    if (e < 0 || e > 120000) _wrongHubs.Remove(key);
                    else wrong = true;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_wrongHubs);
            }
            return wrong;
        }
    }
}

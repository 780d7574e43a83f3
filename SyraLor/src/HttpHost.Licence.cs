using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        private readonly object _licRemoteLock = new object();
        /// <summary>The pulled pack code waiting for the page to apply it ("" for none).</summary>
        private string _licRemoteLastCode = "";
        /// <summary>Time of the last good /pull; -1 until read from lic-remote.json.</summary>
        private long _licRemotePullAt = -1;
        /// <summary>The poll gap last written to the boot log.</summary>
        private long _licRemotePlanLog;
        private readonly object _licDevLock = new object();
        private string _licDevMachine;
        private readonly object _licDirLock = new object();
        /// <summary>Codes offered by the cloud for this till and not applied yet.</summary>
        private List<string> _licDirPending = new List<string>();

        /// <summary>
        /// Set by TamperGuard when the program files are no longer the ones the release signed.
        /// While tripped every licensed route answers "tampered".
        /// </summary>
        internal static class TamperState
        {
            public static volatile bool Tripped;
            public static string Reason = "";
        }

        /// <summary>
        /// This till's own licence. The code the page keeps in kv.json ("torrelor_license") is
        /// taken over into hub_license.json once it verifies for this machine; from then on that
        /// file is the authority, and every read verifies its codes again, so editing the file
        /// gains nothing. A slave's own licence is a "slave" code (term or pack item) kept there
        /// too. The industry comes from the main licence; without one it is retail.
        /// </summary>
        internal static class HostLicense
        {
            internal sealed class State
            {
                /// <summary>A main licence code is on record for this till.</summary>
                public bool Known;
                /// <summary>That code verifies for this machine and has not expired.</summary>
                public bool Ok;
                /// <summary>hub_license.json is there but cannot be read.</summary>
                public bool Unread;
                /// <summary>A valid master licence: never expires, covers a slave too.</summary>
                public bool Master;
                public string Reason = "";
                public string ExpiresAt = "";
                /// <summary>The slave licence: none, ok, expired or bad.</summary>
                public string Slave = "none";
                public string SlaveExpiresAt = "";
                /// <summary>The licence names the industry, so the wizard cannot change it.</summary>
                public bool IndLock;
                public string Industry = "retail";
                public string IndustrySub = "";
            }

            static readonly object Gate = new object();
            static State _cache;
            static string _cacheDir;
            static long _cacheAt;
            /// <summary>10 s: the gate asks on every request; a new code or a new day shows within that.</summary>
            const long CacheTicks = 10L * TimeSpan.TicksPerSecond;

            public static State Get(string dataDir)
            {
                long now = DateTime.UtcNow.Ticks;
                lock (Gate)
                {
                    if (_cache != null && _cacheDir == dataDir && now - _cacheAt >= 0 && now - _cacheAt < CacheTicks)
                        return _cache;
                }
                State s = Read(dataDir);
                lock (Gate)
                {
                    _cache = s;
                    _cacheDir = dataDir;
                    _cacheAt = now;
                }
                return s;
            }

            public static void Invalidate()
            {
                lock (Gate) { _cache = null; }
            }

            /// <summary>Why this till may not serve (null: it may).</summary>
            public static string BlockCode(string dataDir, bool slave)
            {
                return BlockCodeOf(Get(dataDir), slave, true);
            }

            /// <summary>
            /// A tampered install gives "tampered". A master licence serves everywhere. A slave
            /// needs its own slave licence when slaveReq ("license_slave", or
            /// "license_slave_expired"). A main till with no licence known yet serves, as
            /// retail; once a licence is known it must be valid ("license_expired",
            /// "license_bad"). An unreadable licence file gives "license_unread".
            /// </summary>
            public static string BlockCodeOf(State s, bool slave, bool slaveReq)
            {
                if (TamperState.Tripped) return "tampered";
                if (s == null || s.Unread) return "license_unread";
                if (s.Master) return null;
                if (slave)
                {
                    if (!slaveReq || s.Slave == "ok") return null;
                    return s.Slave == "expired" ? "license_slave_expired" : "license_slave";
                }
                if (!s.Known || s.Ok) return null;
                return s.Reason == "expired" ? "license_expired" : "license_bad";
            }

            public static string Industry(string dataDir)
            {
                return Get(dataDir).Industry;
            }

            public static string IndustrySub(string dataDir)
            {
                return Get(dataDir).IndustrySub;
            }

            public static bool IsWholesale(string dataDir)
            {
                return Industry(dataDir) == "wholesale";
            }

            static State Read(string dataDir)
            {
                State s = new State();
                string file = Path.Combine(dataDir ?? "", "hub_license.json");
                string code = "", slaveCode = "";
                try
                {
                    byte[] raw = StoreFile.ReadBytes(file);
                    if (raw != null)
                    {
                        Dictionary<string, object> o = MiniJson.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
                        if (o == null) throw new FormatException("hub_license");
                        code = MiniJson.Str(o, "code");
                        slaveCode = MiniJson.Str(o, "slave");
                    }
                }
                catch
                {
                    s.Unread = true;
                    s.Reason = "unread";
                    return s;
                }
                string kvText = KvText(dataDir);
                string machine = MachineOf(dataDir, kvText);
                if (TakeFromKv(kvText, machine, ref code, ref slaveCode))
                {
                    try
                    {
                        string json = "{\"v\":1,\"code\":" + JsonQuote(code) + ",\"slave\":" + JsonQuote(slaveCode)
                            + ",\"machine\":" + JsonQuote(machine)
                            + ",\"at\":" + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "}\n";
                        string tmp = file + ".tmp";
                        File.WriteAllText(tmp, json, new UTF8Encoding(false));
                        if (File.Exists(file)) File.Replace(tmp, file, file + ".bak");
                        else File.Move(tmp, file);
                        BootLog.Mark("[license] hub_license.json updated");
                    }
                    catch { }
                }
                if (code.Length > 0)
                {
                    s.Known = true;
                    LicenseHit m = MainOf(code, machine);
                    s.Ok = m.Ok;
                    s.Master = m.Ok && m.Kind == "master";
                    s.ExpiresAt = m.ExpiresAt ?? "";
                    s.Reason = m.Ok ? "" : (m.Reason.Length > 0 ? m.Reason : "bad");
                    if (m.Ok)
                    {
                        string ind = (m.Industry ?? "").Trim().ToLowerInvariant();
                        if (Array.IndexOf(IndDefaults.Cols, ind) >= 0)
                        {
                            s.Industry = ind;
                            s.IndLock = true;
                        }
                        s.IndustrySub = (m.IndustrySub ?? "").Trim().ToLowerInvariant();
                    }
                }
                if (slaveCode.Length > 0)
                {
                    LicenseHit sl = LicenseCrypto.ParseFor(slaveCode, machine, "slave");
                    s.Slave = sl.Ok ? "ok" : sl.Reason == "expired" ? "expired" : "bad";
                    s.SlaveExpiresAt = sl.ExpiresAt ?? "";
                }
                return s;
            }

            /// <summary>The main licence of a code: a master code, or its "open" purpose.</summary>
            static LicenseHit MainOf(string code, string machine)
            {
                LicenseHit h = LicenseCrypto.Parse(code, machine);
                if (h.Kind == "master") return h;
                return LicenseCrypto.ParseFor(code, machine, "open");
            }

            /// <summary>
            /// Takes the page's licence code over when it verifies for this machine (expired
            /// counts: it is still this till's licence) and runs at least as long as the one on
            /// record. Returns whether the record changed.
            /// </summary>
            static bool TakeFromKv(string kvText, string machine, ref string code, ref string slaveCode)
            {
                string kv = KvCode(kvText);
                if (kv.Length == 0 || kv == code || kv == slaveCode || machine.Length != 8) return false;
                bool changed = false;
                LicenseHit m = MainOf(kv, machine);
                if (m.Ok || m.Reason == "expired")
                {
                    LicenseHit cur = code.Length > 0 ? MainOf(code, machine) : null;
                    if (cur == null || !(cur.Ok || cur.Reason == "expired") || Longer(m, cur))
                    {
                        code = kv;
                        changed = true;
                    }
                }
                LicenseHit sl = LicenseCrypto.ParseFor(kv, machine, "slave");
                if ((sl.Ok || sl.Reason == "expired") && sl.Kind != "master")
                {
                    LicenseHit cur = slaveCode.Length > 0 ? LicenseCrypto.ParseFor(slaveCode, machine, "slave") : null;
                    if (cur == null || !(cur.Ok || cur.Reason == "expired") || Longer(sl, cur))
                    {
                        slaveCode = kv;
                        changed = true;
                    }
                }
                return changed;
            }

            static bool Longer(LicenseHit a, LicenseHit b)
            {
                if (a.Kind == "master") return b.Kind != "master";
                if (b.Kind == "master") return false;
                // An empty expiry never ends.
                if ((a.ExpiresAt ?? "").Length == 0) return (b.ExpiresAt ?? "").Length > 0;
                if ((b.ExpiresAt ?? "").Length == 0) return false;
                return string.CompareOrdinal(a.ExpiresAt, b.ExpiresAt) >= 0;
            }

            /// <summary>kv.json torrelor_license.code (store copy first, like the other readers).</summary>
            static string KvCode(string txt)
            {
                if (txt.Length == 0) return "";
                string lic = PrinterBridge.JsonStr(txt, "torrelor_license") ?? "";
                return LicenseCrypto.Normalize(PrinterBridge.JsonStr(lic, "code") ?? "");
            }

            static string KvText(string dataDir)
            {
                try
                {
                    string p = Path.Combine(Path.Combine(dataDir ?? "", "store"), "kv.json");
                    if (!File.Exists(p)) p = Path.Combine(dataDir ?? "", "kv.json");
                    if (!File.Exists(p)) return "";
                    return StoreFile.ReadText(p) ?? "";
                }
                catch { return ""; }
            }

            /// <summary>
            /// The machine number licences are bound to, as WsLicMachine gives it: the 8 digits
            /// the page registered (torrelor_machine_req), else the hash of this till's id.
            /// </summary>
            static string MachineOf(string dataDir, string kvText)
            {
                string req = PrinterBridge.JsonStr(kvText, "torrelor_machine_req") ?? "";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < req.Length && sb.Length < 8; i++)
                    if (req[i] >= '0' && req[i] <= '9') sb.Append(req[i]);
                if (sb.Length == 8) return sb.ToString();
                string dev = "";
                try
                {
                    string f = Path.Combine(dataDir ?? "", "device-id.txt");
                    if (File.Exists(f)) dev = File.ReadAllText(f, Encoding.UTF8).Trim();
                }
                catch { dev = ""; }
                return WebPosMachineOf(dev.Length > 0 ? dev : "dev");
            }
        }
    }
}

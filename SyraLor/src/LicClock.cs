using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// The clock licence dates are judged by. It follows the system clock moved by the last
    /// verified cloud time, and it never goes back behind the latest time it has given: a PC date
    /// set back keeps counting on from there, so an expired licence does not come back. Its state
    /// and the sealed values (SealGet/SealPut, such as the cloud's "pullkey") are kept in
    /// lic-clock.bin in the data folder, protected with DPAPI for this machine.
    /// </summary>
    internal static class LicClock
    {
        static readonly object Gate = new object();
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("huasopos-licclock-v1");
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>The floor is written back at most every ten minutes (or on a cloud time).</summary>
        const long SaveEveryMs = 10L * 60 * 1000;

        static bool _loaded;
        static long _offsetMs;
        static long _floorMs;
        static long _floorTick;
        static long _serverAtMs;
        static long _savedAtMs;
        static readonly Dictionary<string, string> Sealed = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Loads the state on the boot thread, so the first licensed request does not.</summary>
        public static void Warm()
        {
            lock (Gate) LoadLocked();
        }

        public static long NowMs()
        {
            long now;
            bool save;
            lock (Gate)
            {
                LoadLocked();
                long sys = SysMs() + _offsetMs;
                // Time since the floor was taken, by the monotonic counter, so a clock set back
                // goes on counting from the floor instead of standing still.
                long mono = _floorMs + (Stopwatch.GetTimestamp() - _floorTick) * 1000L / Stopwatch.Frequency;
                now = Math.Max(sys, mono);
                _floorMs = now;
                _floorTick = Stopwatch.GetTimestamp();
                save = now - _savedAtMs >= SaveEveryMs;
                if (save) SaveLocked();
            }
            return now;
        }

        /// <summary>Today by the licence clock in local time, yyyy-MM-dd.</summary>
        public static string LocalYmd()
        {
            return Epoch.AddMilliseconds(NowMs()).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>A verified cloud time in microseconds since 1970: the clock takes it as the truth.</summary>
        public static void ApplyServer(long micros)
        {
            long ms = micros / 1000L;
            if (ms <= 0) return;
            lock (Gate)
            {
                LoadLocked();
                _offsetMs = ms - SysMs();
                _floorMs = ms;
                _floorTick = Stopwatch.GetTimestamp();
                _serverAtMs = ms;
                SaveLocked();
            }
        }

        public static string Json()
        {
            long now = NowMs();
            long off, srv;
            lock (Gate) { off = _offsetMs; srv = _serverAtMs; }
            return "{\"ok\":true,\"now\":" + now.ToString(CultureInfo.InvariantCulture)
                + ",\"ymd\":" + PrinterBridge.JsonQuote(Epoch.AddMilliseconds(now).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                + ",\"sys\":" + SysMs().ToString(CultureInfo.InvariantCulture)
                + ",\"offsetMs\":" + off.ToString(CultureInfo.InvariantCulture)
                + ",\"server\":" + (srv > 0 ? "true" : "false")
                + ",\"serverAt\":" + srv.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>A sealed value, "" when there is none.</summary>
        public static string SealGet(string name)
        {
            lock (Gate)
            {
                LoadLocked();
                string v;
                return Sealed.TryGetValue(name ?? "", out v) ? v : "";
            }
        }

        public static void SealPut(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (Gate)
            {
                LoadLocked();
                if (string.IsNullOrEmpty(value)) Sealed.Remove(name);
                else Sealed[name] = value;
                SaveLocked();
            }
        }

        static long SysMs()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        static string FilePath()
        {
            return Path.Combine(AppPaths.Data, "lic-clock.bin");
        }

        static void LoadLocked()
        {
            if (_loaded) return;
            _loaded = true;
            _floorTick = Stopwatch.GetTimestamp();
            try
            {
                string f = FilePath();
                if (!File.Exists(f)) return;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(f), Entropy, DataProtectionScope.LocalMachine);
                Dictionary<string, object> o = MiniJson.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
                if (o == null) return;
                _floorMs = MiniJson.Long(o, "floor");
                _offsetMs = MiniJson.Long(o, "offset");
                _serverAtMs = MiniJson.Long(o, "serverAt");
                _savedAtMs = _floorMs;
                Dictionary<string, object> s = MiniJson.Get(o, "seal") as Dictionary<string, object>;
                if (s != null)
                    foreach (KeyValuePair<string, object> kv in s)
                        if (kv.Value is string) Sealed[kv.Key] = (string)kv.Value;
            }
            catch
            {
                // An unreadable file (another machine's, or damaged) counts as no state.
            }
        }

        static void SaveLocked()
        {
            StringBuilder sb = new StringBuilder("{\"floor\":");
            sb.Append(_floorMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"offset\":").Append(_offsetMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"serverAt\":").Append(_serverAtMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"seal\":{");
            int n = 0;
            foreach (KeyValuePair<string, string> kv in Sealed)
            {
                if (n++ > 0) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(kv.Key)).Append(':').Append(PrinterBridge.JsonQuote(kv.Value));
            }
            sb.Append("}}");
            // A failed save is not retried on every call; the next is due ten minutes on.
            _savedAtMs = _floorMs;
            try
            {
                string f = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), Entropy, DataProtectionScope.LocalMachine);
                string tmp = f + ".tmp";
                File.WriteAllBytes(tmp, enc);
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch
            {
                // The values stay in memory; the next save tries again.
            }
        }
    }
}

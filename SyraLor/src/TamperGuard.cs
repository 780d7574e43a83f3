using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Holds the program files to the list the release signed: integrity.json beside the exe
    /// ({"files":{"SyraLor.exe":"sha256 hex", "remote/ZalviZoHost.exe":..., "www/...":...}})
    /// with integrity.sig, its ECDSA signature checked with the release key (ReleaseFeed.Verify).
    /// A list that fails its signature, or a listed file that is missing or changed, trips
    /// HttpHost.TamperState; the trip is recorded in tamper.json (data folder and install folder)
    /// for this device, so it holds after a restart. A build that ships no list is not judged.
    /// </summary>
    internal static class TamperGuard
    {
        const string ListName = "integrity.json";
        const string SigName = "integrity.sig";
        const string RecordName = "tamper.json";
        /// <summary>First check 30 s after start, then every 30 minutes.</summary>
        const int FirstMs = 30000, EveryMs = 30 * 60 * 1000;

        static readonly object Gate = new object();
        static Thread _agent;
        static long _touchAt;

        /// <summary>Whether rel (e.g. "remote/ZalviZoHost.exe") is in the signed list and unchanged.</summary>
        public static bool ProgramFileOk(string root, string rel)
        {
            try
            {
                bool listed;
                Dictionary<string, string> files = SignedList(root, out listed);
                if (files == null) return false;
                string key = RelKey(rel);
                string want;
                if (!files.TryGetValue(key, out want)) return false;
                return string.Equals(Sha256File(Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar))), want, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the check loop once. A fresh trip stops the program, but not while busy()
        /// says a sale is being rung up; after the restart the record keeps the till blocked.
        /// </summary>
        public static void StartAgent(string root, string www, string dataDir, string deviceId, Func<bool> busy)
        {
            lock (Gate)
            {
                if (_agent != null) return;
                _agent = new Thread(delegate () { Loop(root, www, dataDir, deviceId, busy); });
                _agent.IsBackground = true;
                _agent.Priority = ThreadPriority.BelowNormal;
                _agent.Name = "TORRELOR-TAMPER";
            }
            LoadRecord(root, dataDir, deviceId);
            _agent.Start();
        }

        /// <summary>Keeps the trip record of this device up to date (at most once a minute).</summary>
        public static void Touch(string root, string www, string dataDir, string deviceId)
        {
            if (!HttpHost.TamperState.Tripped) return;
            long now = DateTime.UtcNow.Ticks;
            lock (Gate)
            {
                if (now - _touchAt >= 0 && now - _touchAt < TimeSpan.TicksPerMinute) return;
                _touchAt = now;
            }
            string seen = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            string first = seen;
            Dictionary<string, object> old = ReadRecord(dataDir, deviceId) ?? ReadRecord(root, deviceId);
            if (old != null && MiniJson.Str(old, "at").Length > 0) first = MiniJson.Str(old, "at");
            string json = "{\"dev\":" + PrinterBridge.JsonQuote(deviceId ?? "")
                + ",\"reason\":" + PrinterBridge.JsonQuote(HttpHost.TamperState.Reason ?? "")
                + ",\"at\":" + PrinterBridge.JsonQuote(first)
                + ",\"seen\":" + PrinterBridge.JsonQuote(seen) + "}\n";
            WriteRecord(dataDir, json);
            WriteRecord(root, json);
        }

        static void Loop(string root, string www, string dataDir, string deviceId, Func<bool> busy)
        {
            int wait = FirstMs;
            while (true)
            {
                try { Thread.Sleep(wait); } catch { }
                wait = EveryMs;
                try
                {
                    if (HttpHost.TamperState.Tripped)
                    {
                        Touch(root, www, dataDir, deviceId);
                        continue;
                    }
                    // Hashing the program waits while the cashier is busy.
                    if (busy != null && busy()) { wait = 60000; continue; }
                    string why = Check(root, www);
                    if (why == null) continue;
                    HttpHost.TamperState.Reason = why;
                    HttpHost.TamperState.Tripped = true;
                    Touch(root, www, dataDir, deviceId);
                    try { BootLog.Mark("[tamper] " + why); } catch { }
                    while (busy != null && busy()) Thread.Sleep(5000);
                    Environment.Exit(1);
                }
                catch { }
            }
        }

        /// <summary>Why the install is not what the release signed, or null.</summary>
        static string Check(string root, string www)
        {
            bool listed;
            Dictionary<string, string> files = SignedList(root, out listed);
            if (!listed) return null;
            if (files == null) return "sig";
            foreach (KeyValuePair<string, string> kv in files)
            {
                string rel = kv.Key;
                string path = rel.StartsWith("www/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(www)
                    ? Path.Combine(www, rel.Substring(4).Replace('/', Path.DirectorySeparatorChar))
                    : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!string.Equals(Sha256File(path), kv.Value, StringComparison.OrdinalIgnoreCase))
                    return "file:" + rel;
            }
            return null;
        }

        /// <summary>
        /// The signed list (relative path → sha256), or null. listed says whether a list or
        /// signature is there at all.
        /// </summary>
        static Dictionary<string, string> SignedList(string root, out bool listed)
        {
            string lf = Path.Combine(root ?? "", ListName), sf = Path.Combine(root ?? "", SigName);
            listed = File.Exists(lf) || File.Exists(sf);
            if (!listed) return null;
            try
            {
                byte[] data = File.ReadAllBytes(lf);
                string sig = File.ReadAllText(sf, Encoding.ASCII);
                if (!ReleaseFeed.Verify(data, sig)) return null;
                Dictionary<string, object> o = MiniJson.Parse(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
                Dictionary<string, object> fo = o == null ? null : MiniJson.Get(o, "files") as Dictionary<string, object>;
                if (fo == null) return null;
                Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> kv in fo)
                {
                    string h = kv.Value as string;
                    if (h != null && h.Length == 64) files[RelKey(kv.Key)] = h;
                }
                return files;
            }
            catch { return null; }
        }

        static string RelKey(string rel)
        {
            return (rel ?? "").Replace('\\', '/').TrimStart('/');
        }

        static string Sha256File(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (SHA256 h = SHA256.Create())
                {
                    byte[] d = h.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    for (int i = 0; i < d.Length; i++) sb.Append(d[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        static void LoadRecord(string root, string dataDir, string deviceId)
        {
            Dictionary<string, object> rec = ReadRecord(dataDir, deviceId) ?? ReadRecord(root, deviceId);
            if (rec == null) return;
            HttpHost.TamperState.Reason = MiniJson.Str(rec, "reason");
            HttpHost.TamperState.Tripped = true;
        }

        // A record counts only for the device that wrote it, so a data folder copied from
        // another till does not carry its trip along.
        static Dictionary<string, object> ReadRecord(string dir, string deviceId)
        {
            try
            {
                string f = Path.Combine(dir ?? "", RecordName);
                if (string.IsNullOrEmpty(dir) || !File.Exists(f)) return null;
                Dictionary<string, object> o = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                if (o == null || MiniJson.Str(o, "dev") != (deviceId ?? "")) return null;
                return o;
            }
            catch { return null; }
        }

        static void WriteRecord(string dir, string json)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, RecordName), tmp = f + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(f)) File.Delete(f);
                File.Move(tmp, f);
            }
            catch { }
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraLor
{
    /// <summary>
    /// The two-process start. "SyraLor.exe --host" runs the HTTP host (RunHost). The cashier
    /// window finds the host through &lt;data&gt;\host.port, starts one when none answers
    /// (ConnectOrStartHost), and then watches it: when the host is gone it is started again and
    /// the client is pointed at its new port (StartHostWatch).
    /// </summary>
    public static class PosHost
    {
        /// <summary>
        /// A new host may wait 12 s for its main port (HttpHost.BindMainPort) before it falls
        /// back, so the UI waits longer than that.
        /// </summary>
        private const int StartWaitMs = 30000;
        private const int WatchEveryMs = 3000;
        /// <summary>The UI's notify poll runs every 0.4 s; 10 s without an answer wakes the watch.</summary>
        private const int StaleMs = 10000;
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly object WatchGate = new object();
        private static volatile bool s_watchRun;
        private static int s_watchGen;

        /// <summary>
        /// Body of the --host process. The upgrade guard counts the start first and, after three
        /// failed starts of a new version, puts the previous files back and hands over to the old
        /// host. Otherwise the host starts, the guard is confirmed after 20 s alive, and the
        /// process runs a message loop until Windows ends it; the host is stopped on exit.
        /// </summary>
        public static void RunHost()
        {
            try
            {
                if (UpgradeGuard.HostStarting())
                {
                    BootLog.Mark("host-upgrade-rolled-back");
                    UpgradeGuard.AfterHostRollback(!Environment.UserInteractive);
                    return;
                }
            }
            catch (Exception ex) { BootLog.Mark("host-upgrade-guard " + ex.Message); }

            HttpHost host;
            try
            {
                ShellText.SetDataDir(AppPaths.Data);
                host = new HttpHost(AppPaths.Www, AppPaths.Data);
                host.Start();
            }
            catch (Exception ex)
            {
                BootLog.Mark("host-start-failed " + ex.Message);
                Environment.ExitCode = 1;
                return;
            }
            try { UpgradeGuard.ArmHealthy(); } catch { }
            AppDomain.CurrentDomain.ProcessExit += delegate { try { host.Stop(); } catch { } };
            if (Type.GetType("Mono.Runtime") != null) ExitOnSignal();
            BootLog.Mark("host-running port=" + host.Port);
            Application.Run();
        }

        /// <summary>
        /// Under Mono a SIGTERM or SIGINT ends the process without ProcessExit, so the host would
        /// not stop: a thread waits for either and ends the process normally.
        /// </summary>
        private static void ExitOnSignal()
        {
            Thread t = new Thread(delegate ()
            {
                Mono.Unix.UnixSignal.WaitAny(new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT) });
                Environment.Exit(0);
            });
            t.IsBackground = true;
            t.Name = "TORRELOR-HOST-SIGNAL";
            t.Start();
        }

        /// <summary>
        /// Returns a client for the host named in host.port when it answers; otherwise starts a
        /// host and waits for it. Null when no host came up.
        /// </summary>
        public static PosClient ConnectOrStartHost()
        {
            int port = ReadPortFile();
            if (port <= 0 || !Alive(port, 2000))
            {
                BootLog.Mark("host-not-running, starting");
                if (!StartHostProcess()) return null;
                port = WaitForHost(StartWaitMs);
            }
            if (port <= 0)
            {
                BootLog.Mark("host-connect-failed");
                return null;
            }
            return new PosClient(port);
        }

        public static void StartHostWatch(PosClient client, Action<int, bool> onBack)
        {
            if (client == null) return;
            int gen;
            lock (WatchGate)
            {
                gen = ++s_watchGen;
                s_watchRun = true;
            }
            Thread t = new Thread(delegate () { WatchLoop(gen, client, onBack); });
            t.IsBackground = true;
            t.Name = "TORRELOR-HOST-WATCH";
            t.Start();
        }

        public static void StopHostWatch()
        {
            lock (WatchGate)
            {
                s_watchRun = false;
                s_watchGen++;
            }
        }

        /// <summary>The port in &lt;data&gt;\host.port, or 0 when it is missing or not one of this mode's ports.</summary>
        public static int ReadPortFile()
        {
            try
            {
                string f = Path.Combine(AppPaths.Data, "host.port");
                if (!File.Exists(f)) return 0;
                int p;
                if (int.TryParse(File.ReadAllText(f, Encoding.ASCII).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p)
                    && TestMode.LocalPortOk(p)) return p;
            }
            catch { }
            return 0;
        }

        /// <summary>Starts the cashier window at Windows sign-in (HKCU Run), or stops doing so.</summary>
        public static bool SetUiAutostart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (k == null) return false;
                    if (on) k.SetValue(AutostartName(), AutostartCommand());
                    else if (k.GetValue(AutostartName()) != null) k.DeleteValue(AutostartName(), false);
                }
                return UiAutostartOn() == on;
            }
            catch (Exception ex)
            {
                BootLog.Mark("ui-autostart " + ex.Message);
                return false;
            }
        }

        public static bool UiAutostartOn()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    string v = k == null ? null : k.GetValue(AutostartName()) as string;
                    return !string.IsNullOrEmpty(v);
                }
            }
            catch { return false; }
        }

        private static string AutostartName() { return "SYRALOR" + TestMode.Suffix; }

        private static string AutostartCommand()
        {
            return "\"" + ExePath() + "\"" + (TestMode.On ? " --test" : "");
        }

        private static string ExePath()
        {
            string exe = Path.Combine(AppPaths.Root, "SyraLor.exe");
            return File.Exists(exe) ? exe : Application.ExecutablePath;
        }

        /// <summary>
        /// Sleeps between checks; a check only acts once the notify poll has gone quiet. A host
        /// found on another port is adopted without a restart. A new host is started only when
        /// the old port refuses connections: a busy host still accepts them and is left alone.
        /// </summary>
        private static void WatchLoop(int gen, PosClient client, Action<int, bool> onBack)
        {
            while (true)
            {
                for (int i = 0; i < WatchEveryMs / 100; i++)
                {
                    if (!WatchOn(gen)) return;
                    Thread.Sleep(100);
                }
                try
                {
                    int age = Environment.TickCount - client.LastOkAt;
                    if (age >= 0 && age < StaleMs) continue;
                    int port = ReadPortFile();
                    if (port > 0 && port != client.Port && Alive(port, 2000))
                    {
                        client.Repoint(port);
                        BootLog.Mark("host-watch repoint port=" + port);
                        Back(onBack, port, false);
                        continue;
                    }
                    if (Listening(client.Port)) continue;
                    BootLog.Mark("host-watch host gone port=" + client.Port + ", starting");
                    if (!StartHostProcess()) continue;
                    int np = WaitForHost(StartWaitMs);
                    if (np <= 0 || !WatchOn(gen)) continue;
                    client.Repoint(np);
                    BootLog.Mark("host-watch host back port=" + np);
                    Back(onBack, np, true);
                }
                catch (Exception ex)
                {
                    try { BootLog.Mark("host-watch " + ex.Message); } catch { }
                }
            }
        }

        private static bool WatchOn(int gen)
        {
            return s_watchRun && gen == s_watchGen;
        }

        private static void Back(Action<int, bool> onBack, int port, bool relaunched)
        {
            if (onBack == null) return;
            try { onBack(port, relaunched); } catch { }
        }

        private static bool StartHostProcess()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ExePath(), TestMode.On ? "--host --test" : "--host");
                psi.WorkingDirectory = AppPaths.Root;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi)) { }
                return true;
            }
            catch (Exception ex)
            {
                BootLog.Mark("host-start " + ex.Message);
                return false;
            }
        }

        /// <summary>Waits for the new host to write host.port and answer on it; 0 on time-out.</summary>
        private static int WaitForHost(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                int p = ReadPortFile();
                if (p > 0 && Alive(p, 1500)) return p;
                Thread.Sleep(200);
            }
            return 0;
        }

        /// <summary>True when /api/health on the port answers as a SYRALOR host.</summary>
        private static bool Alive(int port, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                req.Proxy = null;
                req.KeepAlive = false;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return false;
                    return sr.ReadToEnd().IndexOf("\"SYRALOR\"", StringComparison.Ordinal) >= 0;
                }
            }
            catch { return false; }
        }

        private static bool Listening(int port)
        {
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(IPAddress.Loopback, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(2000)) return false;
                c.EndConnect(ar);
                return c.Connected;
            }
            catch { return false; }
            finally { try { c.Close(); } catch { } }
        }
    }
}

/*
 * Keeps a newly installed version on probation and copies the earlier program files back if it
 * keeps failing to start. A small key=value guard file in the program root records the watched
 * version, the previous version and a start count. The host bumps the count on each start, and a
 * background thread deletes the file once the process has run for 20 seconds. When three starts
 * are recorded without that confirmation and the prev folder has the exe, the host or the UI stops
 * processes under the root, copies prev over the root while skipping data, settings and license
 * files, checks the result, and logs the rollback so both sides relaunch the old build. A second
 * class works out license polling intervals from the days left before expiry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor
{
    // 升级后启动守卫：
    // 如果新版本3次启动都没到20秒，就把文件退回升级前。
    // 只改程序目录里的文件，数据和授权都不动。
    internal static class UpgradeGuard
    {
        /// <summary>
        /// The guard file exists only while the running version is unconfirmed; its lines are
        /// version=, prev= and tries=.
        /// </summary>
        private const string GuardName = "upgrade-guard.txt";
        /// <summary>
        /// Append-only log of rolled-back versions, read by WasRolledBack; SkipName excludes it
        /// from copies so it survives a rollback.
        /// </summary>
        internal const string RolledName = "upgrade-rolled-back.txt";
        /// <summary>
        /// Folder under the root holding the earlier program files; SkipName keeps it from being
        /// copied onto itself.
        /// </summary>
        private const string PrevDirName = "prev";
        /// <summary>
        /// HostStarting raises tries up to this value; the next start that finds tries at or above
        /// it rolls back.
        /// </summary>
        private const int MaxTries = 3;      // 最多退回试几次
        private const int HealthyMs = 20000; // 新版本跑满这么久 才算 OK

        // 测试用 不是正式代码
        internal static string RootOverride;

        // ---- writable Root ----
        private static string Root
        {
            get
            {
                // A non-empty override redirects every path here and also turns off process
                // killing and the incoming-folder cleanup.
                if (!string.IsNullOrEmpty(RootOverride)) return RootOverride;
                return AppPaths.Root;
            }
        }

        /// <summary>
        /// Both paths are rebuilt on each access, so a change to RootOverride takes effect at once.
        /// </summary>
        private static string GuardFile { get { return Path.Combine(Root, GuardName); } }
        private static string PrevDir { get { return Path.Combine(Root, PrevDirName); } }

        // ---- Win32 exe (no WMI) ----
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        // 安装升级和退回 不能同时动文件
        private static Mutex OpenGate()
        {
            try
            {
                bool createdNew;
                // Every process that opens this name gets the same mutex, so the host, the UI and
                // the health thread take turns changing files.
                Mutex g = new Mutex(false, "SYRALOR-UPGRADE-GUARD", out createdNew);
                // Waits at most 5 seconds; on timeout the caller goes on without owning the mutex,
                // and an abandoned mutex counts as acquired.
                try { g.WaitOne(5000); } catch (AbandonedMutexException) { }
                return g;
            }
            catch
            {
                // A null gate means the caller runs unlocked; CloseGate accepts null.
                return null;
            }
        }

        private static void CloseGate(Mutex g)
        {
            if (g == null) return;
            // ReleaseMutex throws when this thread does not own the mutex, as after a timeout; it
            // is swallowed so Close still runs.
            try { g.ReleaseMutex(); } catch { }
            try { g.Close(); } catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or has no version; unknown lines are
        /// ignored and an unparsable tries stays 0.
        /// </summary>
        private static State Read()
        {
            try
            {
                string f = GuardFile;
                if (!File.Exists(f)) return null;
                State s = new State();
                // Splitting on '\n' and trimming each line also handles CRLF files.
                string[] lines = File.ReadAllText(f, Encoding.UTF8).Split('\n');
                foreach (string raw in lines)
                {
                    string ln = raw.Trim();
                    // 8 is the length of "version=".
                    if (ln.StartsWith("version=", StringComparison.Ordinal)) s.Version = ln.Substring(8).Trim();
                    else if (ln.StartsWith("prev=", StringComparison.Ordinal))
                    {
                        // 5 is the length of "prev=".
                        s.Prev = ln.Substring(5).Trim();
                    }
                    else if (ln.StartsWith("tries=", StringComparison.Ordinal)) int.TryParse(ln.Substring(6).Trim(), out s.Tries);
                }
                // A file without a version line counts as no guard, so Pending, Due and
                // HostStarting treat it as absent.
                return (s.Version.Length > 0) ? s : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the whole file in the format Read parses; a failed write is ignored and leaves
        /// the old count on disk.
        /// </summary>
        private static void Write(State s)
        {
            try
            {
                File.WriteAllText(GuardFile,
                    "version=" + s.Version + "\n" +
                    "prev=" + s.Prev + "\n" +
                    "tries=" + s.Tries + "\n",
                    Encoding.UTF8);
            }
            catch { }
        }

        private static void DeleteGuard()
        {
            try { if (File.Exists(GuardFile)) File.Delete(GuardFile); } catch { }
        }

        private static void Log(string s)
        {
            try { UpdatePkg.Log("guard " + s); } catch { }
        }

        private static bool PrevUsable()
        {
            // Only the main exe is checked; other files in prev are not.
            try { return File.Exists(Path.Combine(PrevDir, "SyraLor.exe")); }
            catch { return false; }
        }

        // ---------- who starts ----------
        public static bool Pending()
        {
            // True while the guard watches the running version, meaning it has not yet run 20
            // seconds.
            State s = Read();
            return s != null && s.Version == AppVersion.Text;
        }

        // Host after 3 failed tries
        public static bool Due()
        {
            State s = Read();
            // Same rollback condition as HostStarting, so the UI can roll back when the host has
            // not.
            return s != null && s.Version == AppVersion.Text
                && s.Tries >= MaxTries && PrevUsable();
        }

        // UI only
        public static bool ExeReplaced()
        {
            // True when the running version is listed in the rolled-back log, meaning the files on
            // disk already belong to the older version.
            return WasRolledBack(AppVersion.Text);
        }

        // ---------- Host start ----------
        // 启动时先 tries+1。到 3 次还没转正 就退回。
        // 返回 true 表示已退回。调用方要按旧版重启。
        public static bool HostStarting()
        {
            bool rolled = false;
            Mutex gate = OpenGate();
            try
            {
                State s = Read();
                // No guard: a normal start with nothing to count.
                if (s == null) return false;
                if (s.Version != AppVersion.Text)
                {
                    // A guard naming a different version is stale and is deleted so it cannot
                    // trigger a rollback of this one.
                    DeleteGuard();
                    return false;
                }
                string prevOut, errOut;
                // Example: tries is 0 after install; starts one to three set it to 1, 2 and 3; the
                // fourth start sees 3 and rolls back. Without the prev exe it keeps counting and
                // never rolls back.
                if (s.Tries >= MaxTries && PrevUsable())
                {
                    // fromUi false, so only gateway processes are stopped and processes with the
                    // main exe name keep running.
                    rolled = RollbackLocked(s, false, out prevOut, out errOut);
                    return rolled;
                }
                // The count is saved before the host does any real work, so a crash later in
                // startup still counts as a try.
                s.Tries++;
                Write(s);
                Log("host start try=" + s.Tries + " ver=" + s.Version);
                return false;
            }
            finally
            {
                CloseGate(gate);
            }
        }

        // ---------- Host 20s 健康 ----------
        public static void ArmHealthy()
        {
            // With no guard there is nothing to confirm and no thread is started.
            if (!File.Exists(GuardFile)) return;
            Thread t = new Thread(delegate()
            {
                // The wait happens outside the lock; if the process ends first, the background
                // thread dies with it and the start stays counted as failed.
                try { System.Threading.Thread.Sleep(HealthyMs); } catch { return; }
                Mutex gate = OpenGate();
                try
                {
                    State s = Read();
                    // Checked again under the lock because a rollback or another install may have
                    // rewritten the guard during the wait.
                    if (s != null && s.Version == AppVersion.Text)
                    {
                        DeleteGuard();
                        Log("confirmed ver=" + s.Version + " tries=" + s.Tries);
                    }
                }
                finally
                {
                    CloseGate(gate);
                }
            });
            // A background thread does not keep the process alive when the app closes.
            t.IsBackground = true;
            t.Name = "TORRELOR-UPG-OK";
            t.Start();
        }

        /// <summary>
        /// Builds the notice in Chinese, Spanish and Catalan and hands all three to ShellText.Tr;
        /// bad is the failed version, prev the restored one.
        /// </summary>
        public static string NoticeText(string bad, string prev)
        {
            string zh = "新版本 " + bad + " 启动失败，已退回 " + prev + "。\r\n\r\n数据没有动。请联系 TORRELOR 处理新版本。";
            string es = "La nueva versión " + bad + " no ha podido iniciarse. Se ha vuelto a la versión " + prev + ".\r\n\r\nLos datos no se han tocado. Contacte con TORRELOR para revisar la nueva versión.";
            return ShellText.Tr(zh, es,
                "La nova versió " + bad + " no s'ha pogut iniciar. S'ha tornat a la versió " + prev + ".\r\n\r\nLes dades no s'han tocat. Contacteu amb TORRELOR per revisar la nova versió.");
        }

        public static string NoticeTitle()
        {
            return ShellText.Tr(
                ShellText.AppName + " 已退回旧版本",
                ShellText.AppName + " - Versión anterior restaurada",
                ShellText.AppName + " - Versió anterior restaurada");
        }

        // ---------- UI start ----------
        // true: exe 已换成退回版，这个进程要关掉等下次启动读新版。
        public static bool UiStartCheck()
        {
            try
            {
                // If this version was already rolled back, the exe on disk is the old one, so a
                // relaunch is scheduled and the caller must exit.
                if (ExeReplaced())
                {
                    RestartUiLater();
                    return true;
                }
                // Only rolls back under the same condition the host uses.
                if (!Due()) return false;
                return RollbackFromUi();
            }
            catch
            {
                // Any error lets the UI continue starting normally.
                return false;
            }
        }

        // Host 没动的时候点自动更新 也先试退回。
        public static bool RollbackFromUi()
        {
            // Captured before the rollback so the notice names the failed version.
            string bad = AppVersion.Text;
            string prevVer = "", err = "";
            bool rolled;
            Mutex gate = OpenGate();
            try
            {
                State s = Read();
                // Re-read under the gate, since another process may have confirmed or rolled back
                // in the meantime.
                if (s == null || s.Version != AppVersion.Text) rolled = false;
                else
                    rolled = RollbackLocked(s, true, out prevVer, out err);
            }
            finally
            {
                CloseGate(gate);
            }
            if (!rolled)
            {
                // Our rollback did not run, but the log shows another process already did it, so
                // this UI still restarts on the old exe.
                if (ExeReplaced()) { RestartUiLater(); return true; }
                return false;
            }
            try
            {
                // The box blocks, so the relaunch is scheduled only after the user dismisses it.
                MessageBox.Show(NoticeText(bad, prevVer), NoticeTitle(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
            RestartUiLater();
            return true;
        }

        // Host 进程替换后 用旧 exe 重开。
        public static void AfterHostRollback(bool serviceMode)
        {
            // Runs after the host's rollback succeeded, so version.txt in the root now holds the
            // restored version.
            string dir = Root;
            string exe = Path.Combine(dir, "SyraLor.exe");
            string prev = "";
            try { prev = File.ReadAllText(Path.Combine(dir, "version.txt")).Trim(); } catch { }
            if (serviceMode)
            {
                // Service mode restarts through the service controller after about five seconds of
                // ping delay and returns without showing the notice.
                StartCmd("ping -n 6 127.0.0.1 >nul & sc start SYRALOR");
                return;
            }
            else
            {
                try
                {
                    // Starts the restored exe in host mode with no window.
                    ProcessStartInfo psi = new ProcessStartInfo(exe, "--host");
                    psi.WorkingDirectory = dir;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    Process.Start(psi);
                }
                catch (Exception ex) { Log("start old host fail " + ex.Message); }
            }
            try
            {
                // AppVersion.Text is still the version of this running process, which is the
                // failed one.
                MessageBox.Show(NoticeText(AppVersion.Text, prev), NoticeTitle(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        private static void RestartUiLater()
        {
            string exe = Path.Combine(Root, "SyraLor.exe");
            // The ping gives about two seconds for this process to exit before the exe is launched
            // again.
            StartCmd("ping -n 3 127.0.0.1 >nul & start \"\" \"" + exe + "\"");
        }

        private static void StartCmd(string line)
        {
            try
            {
                // cmd /c runs the line on its own; nothing waits for it, and a launch failure is
                // only logged.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + line);
                psi.WorkingDirectory = Root;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch (Exception ex) { Log("cmd fail " + ex.Message); }
        }

        // 测试用 强制退回并返回 prevVer errOut
        internal static bool RollbackForTest(out string prevVer, out string err)
        {
            // Test path that skips the version and tries checks and rolls back whenever a guard
            // exists.
            Mutex gate = OpenGate();
            try
            {
                State s = Read();
                if (s == null) { prevVer = ""; err = "no guard"; return false; }
                return RollbackLocked(s, false, out prevVer, out err);
            }
            finally
            {
                CloseGate(gate);
            }
        }

        // 调用前已经拿了 gate
        private static bool RollbackLocked(State s, bool fromUi, out string prevVer, out string err)
        {
            // The out values are set first so every return path has them.
            prevVer = "";
            err = "";
            string dir = Root;
            string prev = PrevDir;
            try
            {
                // Checked again under the lock in case prev changed since Due or PrevUsable
                // looked.
                if (!File.Exists(Path.Combine(prev, "SyraLor.exe")))
                {
                    err = "no prev";
                    Log("rollback skipped: no prev");
                    return false;
                }
                // The restored version comes from prev/version.txt and falls back to the guard's
                // prev line when that file is missing or empty.
                try { prevVer = File.ReadAllText(Path.Combine(prev, "version.txt")).Trim(); }
                catch { prevVer = s.Prev; }
                if (prevVer.Length == 0) prevVer = s.Prev;

                Log("rollback start bad=" + s.Version + " tries=" + s.Tries +
                    " -> " + prevVer + " root=" + dir);

                // 先停掉同目录下占着文件的进程。
                StopOthersUnder(dir, fromUi);

                // One stamp names every file moved aside during this rollback.
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                // Exceptions from CopyOne reach the catch below, which returns false with the
                // message and leaves the guard in place.
                CopyProgramTree(prev, dir, stamp);

                string after = "";
                try { after = File.ReadAllText(Path.Combine(dir, "version.txt")).Trim(); }
                catch { }
                // Different defaults make a failure to read either length count as a mismatch.
                long oldLen = -1, newLen = -2;
                try
                {
                    oldLen = new FileInfo(Path.Combine(prev, "SyraLor.exe")).Length;
                    newLen = new FileInfo(Path.Combine(dir, "SyraLor.exe")).Length;
                }
                catch { }
                // Equal lengths of the prev and root exe are taken as proof that the exe was
                // replaced.
                if (oldLen != newLen)
                {
                    err = "exe not replaced";
                    Log("rollback FAIL " + err);
                    return false;
                }
                // Compared only when both versions are known; an empty value skips this check.
                if (after.Length > 0 && prevVer.Length > 0 && after != prevVer)
                {
                    err = "version.txt=" + after;
                    Log("rollback FAIL " + err);
                    return false;
                }
                // The guard is deleted only after both checks pass, so a failed rollback is
                // attempted again on the next host start.
                DeleteGuard();
                MarkRolledBack(s.Version, prevVer);
                Log("rollback OK now=" + prevVer);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Log("rollback error " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True for names a rollback must not overwrite: data, store, backups, webview2 and prev
        /// folders, .json and .json.bak files, the data-root and port files, both guard files and
        /// any name containing "license". Empty names are skipped.
        /// </summary>
        private static bool SkipName(string name, bool isDir)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (isDir)
                return name.Equals("data", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("store", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("backups", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("webview2", StringComparison.OrdinalIgnoreCase)
                    || name.Equals(PrevDirName, StringComparison.OrdinalIgnoreCase);
            // Lowercasing first lets the lowercase constants match in any case.
            string nl = name.ToLowerInvariant();
            if (nl.EndsWith(".json", StringComparison.Ordinal) || nl.EndsWith(".json.bak", StringComparison.Ordinal))
                return true;
            if (nl == "data.root" || nl == "data-root.txt" || nl == "host.port" ||
                nl == GuardName || nl == RolledName)
                return true;
            if (nl.IndexOf("license", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static void CopyProgramTree(string src, string dst, string stamp)
        {
            // The top level starts with prog false, so the skip rules apply there.
            CopyProgramTree(src, dst, stamp, false);
        }

        private static void CopyProgramTree(string src, string dst, string stamp, bool prog)
        {
            Directory.CreateDirectory(dst);
            // integrity.json and integrity.sig are always copied, even though the .json rule would
            // skip them.
            foreach (string f in Directory.GetFiles(src))
            {
                string n = Path.GetFileName(f);
                bool sig = n.Equals("integrity.json", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("integrity.sig", StringComparison.OrdinalIgnoreCase);
                if (!prog && !sig && SkipName(n, false)) continue;
                CopyOne(f, Path.Combine(dst, n), stamp);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                string n = Path.GetFileName(d);
                // Inside a program folder prog is already true, so nothing below it is skipped.
                if (!prog && SkipName(n, true)) continue;
                // Once a listed program folder is entered, prog stays true for all its
                // descendants.
                bool p2 = prog ||
                    n.Equals("www", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("verifactu", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("remote", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("WebView2Runtime", StringComparison.OrdinalIgnoreCase);
                CopyProgramTree(d, Path.Combine(dst, n), stamp, p2);
            }
        }

        private static void CopyOne(string src, string dst, string stamp)
        {
            Exception last = null;
            // Up to 6 attempts: a failure moves an existing destination aside and retries at once,
            // otherwise it sleeps 300 ms first.
            for (int tries = 0; tries < 6; tries++)
            {
                try
                {
                    if (File.Exists(dst))
                    {
                        // Clearing attributes lets a read-only destination be overwritten.
                        try { File.SetAttributes(dst, FileAttributes.Normal); } catch { }
                    }
                    File.Copy(src, dst, true);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    try
                    {
                        if (File.Exists(dst))
                        {
                            // First move gives name.rbold-stamp, later ones name.rbold-stamp-1 and
                            // so on, so backups never collide.
                            string bak = dst + ".rbold-" + stamp +
                                (tries > 0 ? ("-" + tries) : "");
                            File.Move(dst, bak);
                            continue;
                        }
                    }
                    catch { }
                    System.Threading.Thread.Sleep(300);
                }
            }
            // After six failures the last error is thrown and the whole rollback fails.
            throw last ?? new IOException("copy " + dst);
        }

        private static void MarkRolledBack(string bad, string prevVer)
        {
            try
            {
                // Tab-separated line; WasRolledBack looks for "version=" plus the version plus a
                // tab.
                string line = "version=" + bad + "\tprev=" + prevVer +
                    "\tat=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n";
                File.AppendAllText(Path.Combine(Root, RolledName), line, Encoding.UTF8);
            }
            catch { }
            // Under the test override the incoming folder is left alone.
            if (!string.IsNullOrEmpty(RootOverride)) return;
            try
            {
                string tmp = UpdatePkg.IncomingDir;
                if (Directory.Exists(tmp))
                {
                    foreach (string f in Directory.GetFiles(tmp))
                    {
                        string n = Path.GetFileName(f);
                        // Deletes files named desktop-* and pending.txt from the incoming folder,
                        // then records the failed version in last-fail.txt.
                        if (n.StartsWith("desktop-", StringComparison.OrdinalIgnoreCase) ||
                            n == "pending.txt")
                        {
                            try { File.Delete(f); } catch { }
                        }
                    }
                    File.WriteAllText(Path.Combine(tmp, "last-fail.txt"),
                        "version=" + bad + "\nreason=rolled back after " + MaxTries + " failed starts\n",
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        public static bool WasRolledBack(string version)
        {
            try
            {
                string f = Path.Combine(Root, RolledName);
                if (string.IsNullOrEmpty(version) || !File.Exists(f)) return false;
                // The trailing tab keeps "version=1.2" from matching a line for 1.2.3.
                return File.ReadAllText(f, Encoding.UTF8).IndexOf(
                    "version=" + version + "\t", StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }

        private static string ProcPath(int pid)
        {
            // Returns an empty path when the process cannot be opened.
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return "";
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // n goes in as the buffer capacity and comes back as the number of characters
                // written.
                int n = sb.Capacity;
                if (QueryFullProcessImageName(h, 0, sb, ref n))
                    return sb.ToString(0, n);
                return "";
            }
            finally
            {
                CloseHandle(h);
            }
        }

        private static void StopOthersUnder(string root, bool alsoPos)
        {
            // Under the test override no process is stopped.
            if (!string.IsNullOrEmpty(RootOverride)) return;
            int self = Process.GetCurrentProcess().Id;
            // The trailing backslash keeps a root like C:\App from matching processes under
            // C:\App2.
            string full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            // alsoPos adds the main exe name; this process is always excluded by its id.
            string[] names = alsoPos
                ? new string[] { "SyraLor", "VerifactuGateway" }
                : new string[] { "VerifactuGateway" };
            List<Process> killed = new List<Process>();
            foreach (string name in names)
            {
                Process[] all = null;
                try { all = Process.GetProcessesByName(name); }
                catch { all = null; }
                if (all == null) continue;
                foreach (Process p in all)
                {
                    try
                    {
                        // Processes whose path cannot be read or lies outside the root are left
                        // running.
                        if (p.Id == self || p.HasExited) continue;
                        string path = ProcPath(p.Id);
                        if (path.Length == 0) continue;
                        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        killed.Add(p);
                        Log("rollback kill pid=" + p.Id + " " + path);
                    }
                    catch { }
                }
            }
            // Waiting only after all kills lets them exit together, up to 3 s each; files still
            // locked later go through CopyOne's retries.
            foreach (Process p in killed)
            {
                try { p.WaitForExit(3000); } catch { }
            }
        }

        private sealed class State
        {
            /// <summary>
            /// Empty defaults let Read test Version.Length and write prev= even when no prev line
            /// was read.
            /// </summary>
            public string Version = "";
            public string Prev = "";
            public int Tries;
        }
    }

    // 授权续期快到期时用的检查间隔 纯逻辑 可以单独测
    internal static class LicPollPlan
    {
        /// <summary>
        /// Unknown days; GapMs treats it as at most 7 days and uses the base interval.
        /// </summary>
        public const int Urgent = int.MinValue;   // days_left 取不到
        public const int Forever = int.MaxValue;  // 永久
        public const long HourMs = 3600000L;
        public const long DayMs = 86400000L;
        public const long WeekMs = 7L * DayMs;

        /// <summary>
        /// Example: 5 days gives baseMs, 10 gives one hour, 200 one day, 400 or Forever one week.
        /// </summary>
        public static long GapMs(int days, long baseMs)
        {
            if (days <= 7) return baseMs;     // 用户基准
            if (days <= 30) return HourMs;    // 一小时
            if (days <= 365) return DayMs;    // 一天
            return WeekMs;                     // 一周
        }

        // 这里只管对比两个 yyyy-MM-dd
        public static int DaysLeft(string today, string exp)
        {
            DateTime a, b;
            if (!Ymd(today, out a) || !Ymd(exp, out b)) return Urgent;
            // Rounds to whole days; an expiry ten days after today gives 10, a past expiry a
            // negative number.
            return (int)Math.Round((b - a).TotalDays);
        }

        // 这次取来的天数 和 当前记下的 哪个更近
        public static int AddOn(int cur, int days)
        {
            // Keeps the nearer of the stored and fetched days. Example: cur 40 and days 12 gives
            // 12, days 90 keeps 40; starting from Forever any value from 0 up is taken.
            if (days == Urgent) return cur;        // 没取到 保持
            if (days < 0)  // 已到期或刚过
            {
                // From -1 to -30 days becomes Urgent; more than 30 days past is ignored and cur is
                // kept.
                if (days < -30) return cur;
                return Urgent;
            }
            if (days >= cur) return cur;  // 本次更远 保持
            return days;
        }

        private static bool Ymd(string s, out DateTime d)
        {
            s = (s ?? "").Trim();
            // Longer input is cut to 10 characters, so a time part after the date is ignored.
            if (s.Length > 10) s = s.Substring(0, 10);
            return DateTime.TryParseExact(s, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d);
        }
    }
}

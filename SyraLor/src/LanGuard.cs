/*
 * Manages the inbound firewall rules that let other machines on the LAN reach this program, and
 * reports whether inbound traffic is actually allowed. Rules are added and removed by running
 * netsh. OpenElevated relaunches the executable with --open-lan and an elevation prompt. ApplyNow
 * rebuilds the rules and writes a marker file next to the executable. A marker that is at most
 * seven days old and names the same executable lets the quiet path skip every netsh call.
 * InboundState instead inspects the live firewall policy through COM and caches its answer for
 * five minutes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyraLor
{
    /// <summary>入站防火墙规则操作（用 netsh 与防火墙 COM 接口，不调用 powershell）。</summary>
    public static class LanGuard
    {
        /// <summary>
        /// Guards only the cached state. The COM read itself runs outside this lock.
        /// </summary>
        static readonly object _fwLock = new object();
        /// <summary>
        /// Last InboundState result. An empty string means nothing has been cached yet.
        /// </summary>
        static string _fwState = "";
        /// <summary>
        /// Milliseconds derived from UTC ticks at the time _fwState was stored.
        /// </summary>
        static long _fwAt;

        public static void OpenQuiet(string exePath)
        {
            // This is the non-forced path. Exceptions are swallowed, so callers never learn
            // whether the rules were added.
            try { ApplyRules(exePath, false); } catch { }
        }

        /// <summary>只弹一次 UAC（不叠 Hidden 脚本窗口）。</summary>
        public static bool OpenElevated(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exePath;
                psi.Arguments = "--open-lan";
                psi.WorkingDirectory = Path.GetDirectoryName(exePath);
                // runas makes Windows ask for elevation. If the start fails, including a declined
                // prompt, the catch returns false.
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                if (p == null) return false;
                // Waits up to 25 seconds. On timeout the process is killed, and the answer depends
                // only on whether the program rule exists by then.
                if (!p.WaitForExit(25000))
                {
                    try { p.Kill(); } catch { }
                    return RuleExists();
                }
                // A nonzero exit code still counts as success if the SYRALOR rule is present.
                return p.ExitCode == 0 || RuleExists();
            }
            catch { return false; }
        }

        public static bool OpenWithPrompt(IWin32Window owner, string exePath)
        {
            string text = ShellText.Tr("副机要连主机，必须允许局域网。\r\n\r\n下一个窗口请点「是」。\r\n关掉的话，副机就找不到主机。",
                                   "Para que los auxiliares se conecten al servidor hay que permitir la red local.\r\n\r\nEn la siguiente ventana pulse «Sí».\r\nSi la cierra, los auxiliares no encontrarán el servidor.",
                                   "Perquè els auxiliars es connectin al servidor cal permetre la xarxa local.\r\n\r\nA la finestra següent premeu «Sí».\r\nSi la tanqueu, els auxiliars no trobaran el servidor.");
            string caption = ShellText.Tr(ShellText.AppName + " 允许副机连接", ShellText.AppName + " - Permitir auxiliares", ShellText.AppName + " - Permetre auxiliars");
            DialogResult ok;
            // With an owner, the box is tied to that window; without one, it is shown unowned.
            if (owner != null)
                ok = MessageBox.Show(owner, text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            else
                ok = MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            // Cancel, or closing the box, returns false before any elevated launch is attempted.
            if (ok != DialogResult.OK) return false;
            return OpenElevated(exePath);
        }

        public static int ApplyNow(string exePath)
        {
            // Forced rebuild. Returns 0, and refreshes the marker, only when the program rule
            // exists afterwards. Otherwise, or on any exception, it returns 1.
            try
            {
                ApplyRules(exePath, true);
                bool ok = RuleExists();
                if (ok) WriteMarker(exePath);
                return ok ? 0 : 1;
            }
            catch { return 1; }
        }

        public static bool RuleExists()
        {
            // Checks only the program-bound rule, not the two port rules.
            return HasRule("SYRALOR");
        }

        /// <summary>
        /// 入站是否被本机防火墙真正放行（COM API：HNetCfg.FwPolicy2）。
        /// 结果缓存 5 分钟；fresh 为 true 时重新读取。
        /// 返回 off / blocked / ok / missing / unknown。
        /// </summary>
        public static string InboundState(string exePath, bool fresh)
        {
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            lock (_fwLock)
            {
                // A fresh request, or an empty or expired cache, falls through to a live read.
                // Example: stored at t and queried at t+299999 ms returns the cache; at t+300000
                // it reads again.
                if (!fresh && _fwState.Length > 0 && now - _fwAt < 300000)
                    return _fwState;
            }
            // Concurrent callers may both query COM, and the later write wins. Every result is
            // cached, unknown included.
            string r = ReadInboundState(exePath);
            lock (_fwLock) { _fwState = r; _fwAt = now; }
            return r;
        }

        static object ComGet(object o, string name)
        {
            // Late-bound COM property read through reflection, so no interop assembly is needed.
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }

        /// <summary>
        /// Matches a firewall LocalPorts string. Empty or * matches any port; "80,18765" matches
        /// 18765; "18765-18769" matches 18767. Parts that are not numbers are skipped.
        /// </summary>
        static bool PortCovers(string ports, int port)
        {
            ports = (ports ?? "").Trim();
            if (ports.Length == 0 || ports == "*")
                return true;
            foreach (string part in ports.Split(','))
            {
                string p = part.Trim();
                int dash = p.IndexOf('-');
                int a, b;
                // A range needs at least one character before the dash and numbers on both sides.
                // Reversed bounds such as 18769-18765 never match.
                if (dash > 0 && int.TryParse(p.Substring(0, dash), out a)
                    && int.TryParse(p.Substring(dash + 1), out b))
                {
                    if (port >= a && port <= b) return true;
                    continue;
                }
                // A single port must equal the target exactly. A leading dash is not a range and
                // parses as a negative number, which never matches.
                if (int.TryParse(p, out a) && a == port)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns off when no active profile has the firewall enabled. It returns blocked when an
        /// enabled inbound block rule targets this program, and ok when an allow rule covers it.
        /// Otherwise it returns missing, and any COM failure gives unknown.
        /// </summary>
        static string ReadInboundState(string exePath)
        {
            try
            {
                Type pt = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (pt == null) return "unknown";
                object pol = Activator.CreateInstance(pt);
                // Bit mask of the profiles active right now.
                int prof = Convert.ToInt32(ComGet(pol, "CurrentProfileTypes"));
                bool fwOn = false;
                // Each single-bit profile value present in the mask is queried. The firewall
                // counts as on if any active profile has it enabled.
                foreach (int guess in new int[] { 1, 2, 4 })
                {
                    if ((prof & guess) == 0) continue;
                    object en = pol.GetType().InvokeMember("FirewallEnabled",
                        BindingFlags.GetProperty, null, pol, new object[] { guess });
                    if (Convert.ToBoolean(en)) fwOn = true;
                }
                if (!fwOn) return "off"; // 这些 profile 上的防火墙本来就没开

                string ex = "";
                // The path is normalized so it can be compared with rule paths; if normalization
                // throws, the raw path is used.
                try { ex = Path.GetFullPath(exePath ?? ""); } catch { ex = exePath ?? ""; }

                bool allowed = false, blocked = false;
                object rules = ComGet(pol, "Rules");
                foreach (object r in (System.Collections.IEnumerable)rules)
                {
                    try
                    {
                        if (!Convert.ToBoolean(ComGet(r, "Enabled"))) continue;
                        if (Convert.ToInt32(ComGet(r, "Direction")) != 1) continue; // 1=NET_FW_RULE_DIR_IN
                        // The rule must apply to at least one currently active profile.
                        if ((Convert.ToInt32(ComGet(r, "Profiles")) & prof) == 0) continue;

                        string app = Convert.ToString(ComGet(r, "ApplicationName")) ?? "";
                        // A program match requires an exact, case-insensitive comparison of the
                        // full paths.
                        bool hit = app.Length > 0
                            && string.Equals(app, ex, StringComparison.OrdinalIgnoreCase);
                        int proto = Convert.ToInt32(ComGet(r, "Protocol"));
                        bool tu = (proto == 6 || proto == 256); // TCP / ANY
                        // 18765 is the first port of the TCP range that ApplyRules opens. Only
                        // rules for TCP or any protocol are tested.
                        bool portHit = tu && PortCovers(Convert.ToString(ComGet(r, "LocalPorts")), 18765);
                        int act = Convert.ToInt32(ComGet(r, "Action"));
                        if (act == 0) // BLOCK：拦得了本程序，就是它
                        {
                            if (hit && tu) blocked = true;
                        }
                        else if (act == 1) // ALLOW：本程序放行，或端口放行且不绑定任何程序
                        {
                            if ((hit && tu) || (app.Length == 0 && portHit))
                                allowed = true;
                        }
                    }
                    finally
                    {
                        // Each rule's COM object is released even when a property read throws.
                        // That exception then ends the whole scan as unknown.
                        try { Marshal.ReleaseComObject(r); } catch { }
                    }
                }
                // A matching block rule outranks any allow rule.
                if (blocked) return "blocked";
                return allowed ? "ok" : "missing";
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Quiet mode adds the rules only when neither the marker nor the existing rules vouch for
        /// them. Force mode always deletes and re-adds. A missing executable is a no-op in both
        /// modes.
        /// </summary>
        static void ApplyRules(string exePath, bool force)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return;
            if (force)
            {
                // Force first removes every rule bound to this program path and the three named
                // rules, so re-adding does not stack duplicates.
                RunNetsh("advfirewall firewall delete rule name=all program=\"" + exePath + "\"");
                RunNetsh("advfirewall firewall delete rule name=\"SYRALOR\"");
                RunNetsh("advfirewall firewall delete rule name=\"SYRALOR TCP 18765-18769\"");
                RunNetsh("advfirewall firewall delete rule name=\"SYRALOR UDP 18771\"");
            }
            else
            {
                if (MarkerFresh(exePath)) return;
                // All three rules already present: refresh the marker so the next quiet run skips
                // even these netsh checks.
                if (HasRule("SYRALOR") && HasRule("SYRALOR TCP 18765-18769") && HasRule("SYRALOR UDP 18771"))
                {
                    WriteMarker(exePath);
                    return;
                }
            }
            // One program rule and two port rules, each for inbound traffic on every profile.
            RunNetsh("advfirewall firewall add rule name=\"SYRALOR\" dir=in action=allow program=\"" + exePath + "\" enable=yes profile=any");
            RunNetsh("advfirewall firewall add rule name=\"SYRALOR TCP 18765-18769\" dir=in action=allow protocol=TCP localport=18765-18769 enable=yes profile=any");
            RunNetsh("advfirewall firewall add rule name=\"SYRALOR UDP 18771\" dir=in action=allow protocol=UDP localport=18771 enable=yes profile=any");
            // Forced runs leave the marker to ApplyNow, which checks the rule afterwards.
            if (!force && RuleExists()) WriteMarker(exePath);
        }

        static string MarkerFile(string exePath)
        {
            // The marker sits beside the executable. An empty string means the path could not be
            // built, and callers then treat the marker as absent.
            try { return Path.Combine(Path.GetDirectoryName(exePath), "lan-guard.ok"); }
            catch { return ""; }
        }

        /// <summary>
        /// Fresh means written within the last seven days and naming the same executable path,
        /// compared case-insensitively. Example: a marker written eight days ago, or one naming an
        /// old location of the exe, forces a recheck.
        /// </summary>
        static bool MarkerFresh(string exePath)
        {
            try
            {
                string f = MarkerFile(exePath);
                if (f.Length == 0 || !File.Exists(f)) return false;
                TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(f);
                if (age.TotalDays > 7) return false;
                return string.Equals(File.ReadAllText(f).Trim(), exePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static void WriteMarker(string exePath)
        {
            try
            {
                string f = MarkerFile(exePath);
                // The marker text is the exe path that MarkerFresh compares against. Write
                // failures are ignored, so the next quiet run simply rechecks.
                if (f.Length > 0) File.WriteAllText(f, exePath);
            }
            catch { }
        }

        static bool HasRule(string name)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh";
                psi.Arguments = "advfirewall firewall show rule name=\"" + name + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process p = Process.Start(psi);
                if (p == null) return false;
                // Output is drained in the background while waiting, so a full pipe cannot stall
                // netsh and the wait can time out; exit code 0 means a rule with that name exists.
                p.StandardOutput.ReadToEndAsync();
                // A run longer than four seconds is killed and treated as no rule, as is a process
                // that could not be started.
                if (!p.WaitForExit(4000)) { try { p.Kill(); } catch { } return false; }
                return p.ExitCode == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The exit code is never checked, and a netsh still running after six seconds is left
        /// alone. Success is judged later through HasRule or RuleExists.
        /// </summary>
        static void RunNetsh(string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process p = Process.Start(psi);
                if (p == null) return;
                p.StandardOutput.ReadToEndAsync();
                p.WaitForExit(6000);
            }
            catch { }
        }
    }
}

/*
 * Starts the program in a mode chosen by command-line flags, and otherwise runs the single cashier
 * UI. The --open-lan and --upgrade-backup flags count only as the first argument, and the process
 * exits with the helper's return code. The --host flag may appear at any position and runs the
 * host. The UI path first takes a named mutex through UiSingleInstance, which may bring an
 * existing window forward or kill stale UI processes. It then runs an upgrade check and a www
 * folder check before showing MainForm, and keeps the mutex alive until Main returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor {
  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      try {
        int wt, pt;
        // Raises the thread pool minimums to at least 64 worker and 32 I/O threads and keeps any
        // higher existing value. For example, wt=8 and pt=100 become 64 and 100. Failures are
        // ignored so startup continues.
        ThreadPool.GetMinThreads(out wt, out pt);
        if (wt < 64 || pt < 32) ThreadPool.SetMinThreads(Math.Max(wt, 64), Math.Max(pt, 32));
      } catch { }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      if (args != null && args.Length > 0 && string.Equals(args[0], "--open-lan", StringComparison.OrdinalIgnoreCase)) {
        Environment.ExitCode = LanGuard.ApplyNow(Application.ExecutablePath);
        return;
      }
      if (args != null && args.Length > 0 && string.Equals(args[0], "--upgrade-backup", StringComparison.OrdinalIgnoreCase)) {
        Environment.ExitCode = HttpHost.RunUpgradeBackupCli(args);
        return;
      }
      // Unlike the two flags above, --host matches at any index, and the host runs without taking
      // the UI mutex.
      if (args != null) {
        for (int i = 0; i < args.Length; i++) {
          if (string.Equals(args[i], "--host", StringComparison.OrdinalIgnoreCase)) {
            BootLog.SetProc("host");
            BootLog.Mark("host-proc-start");
            PosHost.RunHost();
            return;
          }
        }
      }

      Mutex uiMutex;
      if (!UiSingleInstance.Acquire(out uiMutex)) return;

      try {
        // When the check returns true the UI exits early, with the mutex still kept alive up to
        // that return. Exceptions from the check are swallowed and startup goes on.
        if (!TestMode.On && UpgradeGuard.UiStartCheck()) {
          GC.KeepAlive(uiMutex);
          return;
        }
      } catch { }

      try {
        if (!Directory.Exists(AppPaths.Www)) {
          MessageBox.Show(ShellText.Tr(
            "找不到程序文件 www。请重新运行安装程序。",
            "No se encuentran los archivos del programa (www). Vuelva a ejecutar el instalador.",
            "No es troben els fitxers del programa (www). Torneu a executar l'instal·lador."),
            ShellText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        BootLog.Mark("ui-start");
        Application.Run(new MainForm());
      } catch (Exception ex) {
        MessageBox.Show(ex.Message, ShellText.Tr(ShellText.AppName + " 启动失败", ShellText.AppName + " - Error al iniciar", ShellText.AppName + " - Error en iniciar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      GC.KeepAlive(uiMutex);
    }
  }

  /// <summary>
  /// Keeps one UI process per mutex name, with TestMode.Suffix appended. If another process owns
  /// the mutex, it looks for that instance's main window to focus. Failing that, it kills old UI
  /// processes and tries the mutex again.
  /// </summary>
  internal static class UiSingleInstance {
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(IntPtr h, int cls, IntPtr buf, int len, out int retLen);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;

    public static bool Acquire(out Mutex mutex) {
      mutex = null;
      bool createdNew;
      var m = new Mutex(true, "SYRALOR-UI" + TestMode.Suffix, out createdNew);
      if (createdNew) { mutex = m; return true; }
      // A zero-timeout wait also succeeds when the previous owner exited without releasing the
      // mutex.
      if (TryTake(m, 0)) { mutex = m; return true; }
      try { m.Close(); } catch { }

      int self = Process.GetCurrentProcess().Id;
      var victims = new System.Collections.Generic.List<Process>();
      try {
        foreach (var p in Process.GetProcessesByName("SyraLor")) {
          if (p.Id == self) { p.Dispose(); continue; }
          victims.Add(p);
        }
      } catch { }

      try {
        var hwnd = IntPtr.Zero;
        // The first other SyraLor process with a matching window wins. That window is brought up,
        // and this launch returns false without taking the mutex.
        foreach (var p in victims) {
          var h = FindMainFormWindow(p.Id);
          if (h != IntPtr.Zero) { hwnd = h; break; }
        }
        if (hwnd != IntPtr.Zero) {
          BringUp(hwnd);
          return false;
        }
        bool killedSomething = false;
        bool hasZombieUi = false;
        foreach (var p in victims) {
          try {
            if (p.HasExited) continue;
            var cmd = CommandLine(p.Id);
            if (cmd == null) continue;
            // Host, network-access and upgrade-backup processes share the executable name but never
            // own the cashier window, so they are never killed here.
            if (cmd.IndexOf("--host", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (cmd.IndexOf("--open-lan", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (cmd.IndexOf("--upgrade-backup", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            // UI processes younger than 30 seconds are treated as still starting and are left
            // alone. A process started 12 s ago sets hasZombieUi and is skipped.
            double age = (DateTime.Now - p.StartTime).TotalSeconds;
            if (age < 30) { hasZombieUi = true; continue; }
            p.Kill();
            try { p.WaitForExit(3000); } catch { }
            killedSomething = true;
            BootLog.Mark("ui-single-kill pid=" + p.Id);
          } catch { }
        }
        // If only young UI processes were seen and none was killed, this launch gives up instead
        // of racing them for the mutex.
        if (hasZombieUi && !killedSomething) return false;
        var m2 = new Mutex(true, "SYRALOR-UI" + TestMode.Suffix, out createdNew);
        // Waits up to 3 seconds for a killed process's mutex to become free or abandoned.
        if (createdNew || TryTake(m2, 3000)) { mutex = m2; return true; }
        try { m2.Close(); } catch { }
        return false;
      } finally {
        // Disposes every collected Process on every exit path, including the early return after
        // BringUp.
        foreach (var p in victims) { try { p.Dispose(); } catch { } }
      }
    }

    private static bool TryTake(Mutex m, int ms) {
      // An abandoned mutex still passes ownership to the caller, so it counts as acquired. Any
      // other exception counts as not acquired.
      try { return m.WaitOne(ms); }
      catch (AbandonedMutexException) { return true; }
      catch { return false; }
    }

    /// <summary>
    /// Returns the first top-level window of pid that passes every filter, or IntPtr.Zero. The
    /// window must have a WinForms class name and a title that starts with one of two app prefixes,
    /// and GetWindow with 4 must return zero. Returning false from the callback stops the
    /// enumeration.
    /// </summary>
    private static IntPtr FindMainFormWindow(int pid) {
      var found = IntPtr.Zero;
      EnumWindows(delegate(IntPtr h, IntPtr l) {
        uint wpid; GetWindowThreadProcessId(h, out wpid);
        if ((int)wpid != pid) return true;
        if (GetWindow(h, 4) != IntPtr.Zero) return true;
        var cls = new StringBuilder(256); GetClassName(h, cls, 256);
        if (!cls.ToString().StartsWith("WindowsForms10.Window", StringComparison.Ordinal)) return true;
        var text = new StringBuilder(256); GetWindowText(h, text, 256);
        var t = text.ToString();
        if (!t.StartsWith("SYRALOR  ", StringComparison.Ordinal) &&
            !t.StartsWith("华速收银  ", StringComparison.Ordinal)) return true;
        found = h;
        return false;
      }, IntPtr.Zero);
      return found;
    }

    private static void BringUp(IntPtr h) {
      try {
        // Restores a minimized window, shows a hidden one, and then asks for foreground. Errors
        // are ignored.
        if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
        else if (!IsWindowVisible(h)) ShowWindow(h, SW_SHOW);
        SetForegroundWindow(h);
      } catch { }
    }

    /// <summary>
    /// Returns null when the process can't be opened or queried, and "" when the reported length or
    /// pointer is zero. Callers skip null, but "" passes every flag check.
    /// </summary>
    private static string CommandLine(int pid) {
      var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
      if (h == IntPtr.Zero) return null;
      IntPtr buf = IntPtr.Zero;
      try {
        int size = 8192;
        buf = Marshal.AllocHGlobal(size);
        int retLen;
        int st = NtQueryInformationProcess(h, 60, buf, size, out retLen);
        if (st != 0) return null;
        // Reads the buffer as a 16-bit byte length at offset 0 and a pointer at offset 8 on 64-bit
        // or 4 on 32-bit. The length is halved to get UTF-16 characters, so 40 bytes give 20
        // characters.
        int length = Marshal.ReadInt16(buf) & 0xFFFF;
        IntPtr txtPtr = Marshal.ReadIntPtr(buf, IntPtr.Size == 8 ? 8 : 4);
        if (length <= 0 || txtPtr == IntPtr.Zero) return "";
        return Marshal.PtrToStringUni(txtPtr, length / 2);
      } catch {
        return null;
      } finally {
        if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        // The process handle is closed on every path once OpenProcess has succeeded.
        CloseHandle(h);
      }
    }
  }
}

using System.Diagnostics;
using System.Text.Json;

namespace ZalviZo;

/// <summary>
/// 内嵌模式（--embed）：由 SyraLor 托管，没有托盘，也不落盘。
/// stdout: one JSON event a line (ready/info, pass, asking, denied, connected, disconnected, signal-lost,
/// signal-ok, lic, lic-invalid, lic-expired, exit). stdin: one command a line (stop, renew, kick, info,
/// lic TOKEN).
/// </summary>
internal static class Embed
{
    public static bool On;
    /// <summary>Expiry of the verified licence token, Unix seconds.</summary>
    public static long LicExp;
    static readonly object lk = new();
    static System.Threading.Timer? watch;

    public static void Emit(object ev)
    {
        if (!On) return;
        var s = JsonSerializer.Serialize(ev);
        lock (lk) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }

    /// <summary>"ready" once at start, "info" when asked.</summary>
    public static void Info(string ev) => Emit(new { ev, id = Program.DeviceId, pass = Program.Password, web = Program.Web, licExp = LicExp, state = Program.State });

    /// <returns>false for "stop"</returns>
    public static bool Command(string line)
    {
        int sp = line.IndexOf(' ');
        var cmd = sp < 0 ? line : line.Substring(0, sp);
        switch (cmd)
        {
            case "stop": return false;
            case "renew": Program.NewPassword(true); break;
            case "kick": Program.Kick(); break;
            case "info": Info("info"); break;
            case "lic":
                // A token that does not verify leaves the current one in force until it expires.
                if (RemoteLicense.Check(line.Substring(sp + 1).Trim(), out var exp, out var why)) { LicExp = exp; Emit(new { ev = "lic", licExp = exp }); }
                else Emit(new { ev = "lic-invalid", why });
                break;
        }
        return true;
    }

    /// <summary>Reads stdin until "stop" or its end, and watches the parent process; each ends the process.</summary>
    public static void Run(int parentPid)
    {
        new Thread(() => { string? l; while ((l = Console.ReadLine()) != null && Command(l.Trim())) { } Exit(0); }) { IsBackground = true, Name = "stdin" }.Start();
        if (parentPid > 0)
            watch = new System.Threading.Timer(_ =>
            {
                try { if (Process.GetProcessById(parentPid).HasExited) Exit(0); } catch (ArgumentException) { Exit(0); }
            }, null, 2000, 2000);
    }

    public static void Exit(int code)
    {
        Program.Kick();
        Emit(new { ev = "exit", code });
        Environment.Exit(code);
    }
}

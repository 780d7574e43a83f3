using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalviZo.Tests;

/// <summary>
/// One data folder, one UI thread and one main window for the whole run, set up the way Main sets them
/// up; stdout is captured so the embed events can be read.
/// </summary>
static class Host
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "zalvizo-tests-" + Process.GetCurrentProcess().Id);
    public static readonly Lines Events = new();
    public static HostUi Ui => Program.Ui!;

    static Host()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Data, true); } catch (IOException) { } };
        Console.SetOut(Events);
        Program.DeviceId = "123456789";
        L.Init("en");
        Program.NewPassword(false);
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => { Program.Ui = new HostUi(); Program.Ui.Show(); ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
    }

    /// <summary>Fresh settings and history, not embedded, English.</summary>
    public static void Reset()
    {
        Do(() => { Program.Cfg = new HostSettings(); Embed.On = false; L.Init("en"); });
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
    }

    public static T Do<T>(Func<T> f) => (T)Ui.Invoke(f);
    public static void Do(Action a) => Ui.Invoke(a);
    /// <summary>For clicks that open a modal dialog, which Invoke would wait on.</summary>
    public static void Post(Action a) => Ui.BeginInvoke(a);

    /// <summary>What a mouse click on the control raises.</summary>
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static T Open<T>(int ms = 10000) where T : Form
    {
        T? f = null;
        Until(() => (f = Do(() => Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible))) != null, ms);
        return f!;
    }

    public static PillButton Pill(Control parent, string text) => Do(() => parent.Controls.OfType<PillButton>().First(b => b.Text == text));

    public static void Until(Func<bool> cond, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { Assert.True(sw.ElapsedMilliseconds < ms, "timed out"); Thread.Sleep(50); }
    }
}

/// <summary>Collects lines (stdout of the program or of a process) and waits for JSON ones.</summary>
public sealed class Lines : TextWriter
{
    readonly BlockingCollection<string> q = new();
    readonly System.Text.StringBuilder part = new();
    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    public override void Write(char c) { if (c == '\n') { q.Add(part.ToString()); part.Clear(); } else if (c != '\r') part.Append(c); }
    public override void WriteLine(string? s) => q.Add(s ?? "");
    public void Add(string s) => q.Add(s);

    /// <summary>The next JSON line whose key k equals v; earlier lines are skipped.</summary>
    public JsonElement Next(string k, string v, int ms = 15000) => Next(e => e.TryGetProperty(k, out var x) && x.ToString() == v, ms);

    public JsonElement Next(Func<JsonElement, bool> match, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var left = ms - (int)sw.ElapsedMilliseconds;
            string? line = null;
            Assert.True(left > 0 && q.TryTake(out line, left), $"no matching line within {ms} ms");
            if (!line!.StartsWith("{")) continue;
            var e = JsonDocument.Parse(line).RootElement;
            if (match(e)) return e;
        }
    }

    public void Clear() { while (q.TryTake(out _)) { } }
}

/// <summary>A child process with its stdout lines collected.</summary>
public sealed class Proc : IDisposable
{
    public readonly Process P;
    public readonly Lines Out = new();

    public Proc(string file, string args, Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        foreach (var kv in env ?? new()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        P = Process.Start(psi)!;
        P.OutputDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
        P.ErrorDataReceived += (_, _) => { };
        P.BeginOutputReadLine(); P.BeginErrorReadLine();
    }

    public void Send(string line) { P.StandardInput.WriteLine(line); P.StandardInput.Flush(); }
    public void Dispose() { try { if (!P.HasExited) { P.Kill(); P.WaitForExit(5000); } } catch (InvalidOperationException) { } P.Dispose(); }

    /// <summary>The test build's folder, with ZalviZoHost.exe beside the tests.</summary>
    public static readonly string Bin = Path.GetDirectoryName(typeof(Proc).Assembly.Location)!;

    /// <summary>stubs/Signal in the checkout the tests were built from.</summary>
    public static string Stubs
    {
        get
        {
            var d = new DirectoryInfo(Bin);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "Signal", "relay.py"))) d = d.Parent;
            return Path.Combine(d!.FullName, "stubs", "Signal");
        }
    }
}

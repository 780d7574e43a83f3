/*
 * Runs a local VerifactuGateway.exe child process and forwards HTTP requests to it on 127.0.0.1.
 * Start reuses a gateway that already answers /health or holds the port, and otherwise launches
 * one. Launches are throttled and followed by a readiness wait. Proxy and ProxyCore start the
 * gateway if needed and skip the health wait when a reply arrived in the last 30 s. When Send
 * reports a refused connection, they restart and retry once. _gate guards _proc and _lastStartUtc,
 * while _lastOkTicks is shared through Interlocked. Failures reach callers as VerifactuHttpResult
 * JSON with a 5xx code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SyraLor
{
  /// <summary>
  /// Result handed back to the caller: the HTTP status, content type and raw body, filled either
  /// from the gateway's response by Read or from a locally built error by Json.
  /// </summary>
  public sealed class VerifactuHttpResult
  {
    public int Code;
    public string ContentType;
    public byte[] Body;
  }

  // Puente del host: arranca un unico VerifactuGateway.exe en 127.0.0.1
  // (18780 produccion / 18781 pruebas) y reenvia /api/verifactu/* por HTTP local.
  // Antes de arrancar un proceso nuevo se comprueba /health y el puerto, y si el
  // gateway cae se reintenta una vez tras rearrancarlo.
  public sealed class VerifactuBridge : IDisposable
  {
    public const int DefaultPort = 18780;
    public const int TestModePort = 18781;
    /// <summary>
    /// _gate protects _proc and _lastStartUtc. Health probes and readiness waits run outside it, so
    /// they don't block Stop or other callers.
    /// </summary>
    readonly object _gate = new object();
    readonly string _dataDir;
    readonly int _port;
    readonly bool _testMode;
    Process _proc;
    DateTime _lastStartUtc = DateTime.MinValue;
    /// <summary>
    /// UTC ticks of the last reply received from the gateway, with 0 meaning none. It is read and
    /// written through Interlocked because Proxy may run on ThreadPool threads.
    /// </summary>
    long _lastOkTicks;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OsVersionInfo { public int Size; public int Major; public int Minor; public int Build; public int Platform; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string CsdVersion; }
    [DllImport("ntdll.dll")] static extern int RtlGetVersion(ref OsVersionInfo info);
    /// <summary>
    /// RtlGetVersion is tried first because it reports the real kernel version, whereas
    /// Environment.OSVersion may report an older version to some processes. Environment.OSVersion
    /// is the fallback, and any failure yields false.
    /// </summary>
    public static bool CanRunOnThisOs()
    {
      try {
        // RtlGetVersion requires the Size field to hold the struct size before the call.
        OsVersionInfo i = new OsVersionInfo(); i.Size = Marshal.SizeOf(typeof(OsVersionInfo));
        if (RtlGetVersion(ref i) == 0) return i.Major >= 10;
      } catch { }
      try { return Environment.OSVersion.Version.Major >= 10; } catch { return false; }
    }

    public VerifactuBridge(string dataDir) : this(dataDir, DefaultPort, false) { }
    public VerifactuBridge(string dataDir, int port, bool testMode)
    {
      _dataDir = dataDir;
      // A non-positive port falls back to 18780. testMode alone does not switch to 18781; the
      // caller must pass TestModePort.
      _port = port > 0 ? port : DefaultPort;
      _testMode = testMode;
    }

    public int Port { get { return _port; } }

    string ExePath()
    {
      // The executable lives under AppPaths.Root\verifactu, independent of _dataDir, which only
      // holds the gateway's data.
      return Path.Combine(Path.Combine(AppPaths.Root, "verifactu"), "VerifactuGateway.exe");
    }

    /// <summary>
    /// This is the cheap path: if the tracked process is still alive, it returns without any
    /// network probe; otherwise Start does the full check.
    /// </summary>
    public void EnsureStarted()
    {
      if (!CanRunOnThisOs()) return;
      lock (_gate)
      {
        // The lock is released before Start, so two threads can both reach Start; Start repeats
        // this check under the lock before launching.
        if (_proc != null && !HasExited(_proc)) return;
      }
      Start();
    }

    public void Start()
    {
      if (!CanRunOnThisOs()) return;
      lock (_gate)
      {
        if (_proc != null && !HasExited(_proc)) return;
      }
      // A healthy gateway on the port, even one this bridge did not launch, is reused as is and is
      // not tracked in _proc.
      if (Healthy(2000)) return;
      // Something is listening but not yet healthy, so this waits up to 10 s instead of launching
      // a second process on a busy port. It returns whether or not the wait succeeds.
      if (PortOpen(500)) { WaitReady(10000); return; }
      lock (_gate)
      {
        // This is rechecked under the lock because another thread may have launched a gateway
        // meanwhile. An exited process is cleared so it is never treated as running.
        if (_proc != null && !HasExited(_proc)) return;
        _proc = null;
        // Evita rearranques seguidos: minimo 5 s entre intentos.
        if ((DateTime.UtcNow - _lastStartUtc).TotalSeconds < 5) return;
        // The timestamp is set before the exe check, so a missing exe or failed launch also counts
        // as an attempt. For example, a second call 3 s later returns without doing anything.
        _lastStartUtc = DateTime.UtcNow;
        string exe = ExePath();
        if (!File.Exists(exe)) return;
        try { Directory.CreateDirectory(Path.Combine(_dataDir, "verifactu")); } catch { }

        StringBuilder args = new StringBuilder();
        // The data path and version go through QuoteArg so paths with spaces or trailing
        // backslashes reach the gateway as single arguments.
        args.Append("--data ").Append(QuoteArg(_dataDir));
        args.Append(" --port ").Append(_port.ToString(CultureInfo.InvariantCulture));
        args.Append(" --version ").Append(QuoteArg("3.9.558.73"));
        if (_testMode) args.Append(" --test-mode");

        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = args.ToString();
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.ErrorDialog = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        try
        {
          Process np = Process.Start(psi);
          if (np != null)
          {
            // Output and errors are redirected and drained by empty handlers, so the child never
            // blocks on a full pipe, and nothing it prints is kept.
            np.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
            np.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { };
            np.BeginOutputReadLine();
            np.BeginErrorReadLine();
          }
          _proc = np;
        }
        catch { _proc = null; return; }
      }
      // The wait runs outside the lock, so Stop and other callers aren't held for up to 20 s. It
      // ends early if the new child exits.
      WaitReady(20000);
    }

    public void Stop()
    {
      Process p;
      // _proc is swapped out under the lock so only one caller ends up killing and disposing a
      // given process.
      lock (_gate) { p = _proc; _proc = null; }
      if (p == null) return;
      // Kill, then wait up to 3 s for exit. Errors such as the process exiting in between are
      // ignored.
      try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
      try { p.Dispose(); } catch { }
    }

    public void Dispose() { Stop(); }

    static bool HasExited(Process p)
    {
      // A process whose state can't be read counts as exited, so callers go on to start a new one.
      try { return p.HasExited; } catch { return true; }
    }

    /// <summary>
    /// Quotes a value for a Windows command line: backslashes are literal unless they precede a
    /// quote, so n backslashes before a quote become 2n+1, and trailing ones are doubled ahead of
    /// the closing quote. For example, C:\d\ becomes "C:\d\\" and a"b becomes "a\"b". Null is
    /// treated as an empty string.
    /// </summary>
    public static string QuoteArg(string s)
    {
      if (s == null) s = "";
      StringBuilder sb = new StringBuilder();
      sb.Append('"');
      int backslashes = 0;
      for (int i = 0; i < s.Length; i++)
      {
        char c = s[i];
        // Backslashes are only counted here; how many to write depends on the next character.
        if (c == '\\') { backslashes++; continue; }
        if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; continue; }
        sb.Append('\\', backslashes);
        sb.Append(c);
        backslashes = 0;
      }
      sb.Append('\\', backslashes * 2);
      sb.Append('"');
      return sb.ToString();
    }

    // Espera a que /health responda: sondeos de 1 s en adelante (tope 4 s) y pausas
    // de 200 ms en adelante (tope 1 s); abandona si el proceso hijo ha terminado.
    bool WaitReady(int ms)
    {
      DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
      int transport = 0;
      while (true)
      {
        TimeSpan left = until - DateTime.UtcNow;
        int ms2 = (int)left.TotalMilliseconds;
        if (ms2 <= 0) return false;
        // The probe timeout grows 1 s, 2 s, 3 s, then stays at 4 s. It is capped by the time left
        // but never drops below 300 ms. For example, with 150 ms left on the third try it is
        // min(3000, 300) = 300, so the last probe can overrun the deadline slightly.
        int probe = Math.Min(Math.Min(1000 + 1000 * transport, 4000), Math.Max(ms2, 300));
        if (Healthy(probe)) return true;
        Process pr;
        lock (_gate) { pr = _proc; }
        // Only a child launched by this bridge can cut the wait short; with an external gateway,
        // _proc is null and the full time is spent.
        if (pr != null && HasExited(pr)) return false;
        // Pauses grow 200, 400, 600, 800 ms, then stay at 1000 ms, clipped to the time remaining.
        int sleep = Math.Min(200 * (transport + 1), 1000);
        ms2 = (int)(until - DateTime.UtcNow).TotalMilliseconds;
        if (ms2 <= 0) return false;
        Thread.Sleep(Math.Min(sleep, ms2));
        transport++;
      }
    }

    bool PortOpen(int timeoutMs)
    {
      try
      {
        using (TcpClient c = new TcpClient())
        {
          IAsyncResult r = c.BeginConnect("127.0.0.1", _port, null, null);
          // A timeout returns false; disposing the client abandons the pending connect.
          if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
          // A refused connection makes EndConnect throw, which the catch turns into false.
          c.EndConnect(r);
          return c.Connected;
        }
      }
      catch { return false; }
    }

    bool RecentlyOk()
    {
      long t = Interlocked.Read(ref _lastOkTicks);
      if (t <= 0) return false;
      // A reply within the last 30 s lets ProxyCore skip the readiness wait.
      return (DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc)).TotalSeconds < 30;
    }

    void MarkOk() { Interlocked.Exchange(ref _lastOkTicks, DateTime.UtcNow.Ticks); }

    public bool Healthy(int timeoutMs)
    {
      try
      {
        // Requests go to the loopback port with no proxy and no keep-alive, so each probe uses a
        // fresh connection.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + "/health");
        req.Method = "GET";
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.KeepAlive = false;
        req.Proxy = null;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
          string t = sr.ReadToEnd();
          // Healthy requires status 200 and a body containing the marker text, so another service
          // answering 200 on the same port does not count.
          bool ok = resp.StatusCode == HttpStatusCode.OK && t.IndexOf("torrelor-verifactu-core", StringComparison.Ordinal) >= 0;
          if (ok) MarkOk();
          return ok;
        }
      }
      catch { return false; }
    }

    // Desde un hilo STA (el de la interfaz) la peticion se hace en el ThreadPool,
    // con una espera maxima de 125 s.
    public VerifactuHttpResult Proxy(string method, string path, byte[] body)
    {
      // On an STA thread the blocking work moves to the ThreadPool. If 125 s pass, 504 is
      // returned, and the pool work keeps running but its result is dropped.
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
      {
        VerifactuHttpResult result = null;
        ManualResetEvent done = new ManualResetEvent(false);
        ThreadPool.QueueUserWorkItem(delegate(object state)
        {
          try { result = ProxyCore(method, path, body); }
          catch { result = null; }
          finally { done.Set(); }
        });
        if (!done.WaitOne(125000))
          return Json(504, "{\"ok\":false,\"error\":\"verifactu_timeout\"}");
        // A null result, from an exception inside ProxyCore, becomes a 502.
        return result ?? Json(502, "{\"ok\":false,\"error\":\"verifactu_down\"}");
      }
      // Non-STA callers run the request inline on their own thread.
      return ProxyCore(method, path, body);
    }

    VerifactuHttpResult ProxyCore(string method, string path, byte[] body)
    {
      if (!CanRunOnThisOs())
        return Json(503, "{\"ok\":false,\"error\":\"verifactu_os_unsupported\",\"detail\":\"VeriFactu necesita Windows 10 u 11.\"}");
      // Startup errors are ignored here; whether the gateway answers /health decides the outcome.
      try { EnsureStarted(); } catch { }
      // Within 30 s of the last reply, the readiness wait is skipped; otherwise /health has up to
      // 10 s.
      if (!RecentlyOk() && !WaitReady(10000))
        return Json(503, "{\"ok\":false,\"error\":\"verifactu_host_missing\"}");
      VerifactuHttpResult r = Send(method, path, body);
      // Any non-null result, including gateway errors and local 504 or 502 results, is final. Only
      // null, meaning a refused connection, leads to the single restart and retry.
      if (r != null) return r;
      // Send has just cleared _lastOkTicks, so this wait really probes /health before the second
      // and last attempt.
      try { EnsureStarted(); } catch { }
      if (!WaitReady(10000))
        return Json(503, "{\"ok\":false,\"error\":\"verifactu_host_missing\"}");
      r = Send(method, path, body);
      return r ?? Json(502, "{\"ok\":false,\"error\":\"verifactu_down\"}");
    }

    VerifactuHttpResult Send(string method, string path, byte[] body)
    {
      // Examples: "/api/verifactu/invoices" becomes "/invoices"; "/api/verifactu" or "/" becomes
      // "/health"; "/api/verifactu?x=1" becomes "/health?x=1"; and "invoices" becomes "/invoices".
      // The prefix match ignores case.
      string p = path ?? "";
      if (p.StartsWith("/api/verifactu", StringComparison.OrdinalIgnoreCase))
        p = p.Substring("/api/verifactu".Length);
      if (p.Length == 0 || p == "/" || p.StartsWith("?"))
        p = "/health" + (p.StartsWith("?") ? p : "");
      if (!p.StartsWith("/")) p = "/" + p;
      string url = "http://127.0.0.1:" + _port + p;
      // The method is upper-cased, and a null or empty method means GET.
      string m = string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant();
      try
      {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = m;
        // Gateway calls may take up to 120 s for connecting and for each read or write.
        req.Timeout = 120000;
        req.ReadWriteTimeout = 120000;
        req.KeepAlive = false;
        req.Proxy = null;
        // A body is sent only for methods other than GET and HEAD, and it is always labelled UTF-8
        // JSON. POST and PUT without a body still send Content-Length 0.
        if (body != null && body.Length > 0 && m != "GET" && m != "HEAD")
        {
          req.ContentType = "application/json; charset=utf-8";
          req.ContentLength = body.Length;
          using (Stream rs = req.GetRequestStream())
            rs.Write(body, 0, body.Length);
        }
        else if (m == "POST" || m == "PUT")
          req.ContentLength = 0;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
          // Any HTTP response proves the gateway is up and refreshes the 30 s window.
          MarkOk();
          return Read(resp);
        }
      }
      catch (WebException wx)
      {
        // Error statuses arrive as a WebException carrying the response, which is passed through
        // with the gateway's own status and body.
        HttpWebResponse hresp = wx.Response as HttpWebResponse;
        if (hresp != null)
        {
          MarkOk();
          using (hresp) return Read(hresp);
        }
        if (wx.Status == WebExceptionStatus.ConnectFailure)
        {
          // Gateway caido: se olvida el ultimo OK para que el reintento pase por /health.
          Interlocked.Exchange(ref _lastOkTicks, 0);
          return null;
        }
        // A timeout becomes 504 and other transport errors become 502; neither of these is
        // retried.
        if (wx.Status == WebExceptionStatus.Timeout)
          return Json(504, "{\"ok\":false,\"error\":\"verifactu_timeout\"}");
        return Json(502, "{\"ok\":false,\"error\":\"verifactu_down\"}");
      }
      catch { return Json(502, "{\"ok\":false,\"error\":\"verifactu_down\"}"); }
    }

    static VerifactuHttpResult Read(HttpWebResponse resp)
    {
      VerifactuHttpResult r = new VerifactuHttpResult();
      r.Code = (int)resp.StatusCode;
      // A response without a content type is labelled as UTF-8 JSON.
      r.ContentType = string.IsNullOrEmpty(resp.ContentType)
        ? "application/json; charset=utf-8" : resp.ContentType;
      using (Stream s = resp.GetResponseStream())
      using (MemoryStream ms = new MemoryStream())
      {
        // The whole body is buffered in memory before returning.
        if (s != null) s.CopyTo(ms);
        r.Body = ms.ToArray();
      }
      return r;
    }

    static VerifactuHttpResult Json(int code, string json)
    {
      return new VerifactuHttpResult
      {
        Code = code,
        ContentType = "application/json; charset=utf-8",
        Body = Encoding.UTF8.GetBytes(json)
      };
    }
  }
}

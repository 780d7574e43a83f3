/*
 * Runs the gateway as a loopback HTTP service. It reads the command-line options, sets up a
 * size-capped log under the data directory, builds the runtime and the API over it, and records
 * the chosen port in port.txt. The background sender then runs alongside an accept loop that hands
 * each request to Handle on the thread pool. Ctrl+C or process exit cancels a shared token, which
 * ends both. The listener is then stopped and the sender gets up to three seconds to finish.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyneRo;

class Program
{
    static async Task Main(string[] args)
    {
        string dataDir = Arg(args, "--data") ?? Path.Combine(AppContext.BaseDirectory, "data");
        // The port is parsed with the invariant culture and must be 1 to 65535. Otherwise 18780 is
        // used, so "--port 0", "--port abc" or no flag all give 18780.
        int port = int.TryParse(Arg(args, "--port"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int p) && p > 0 && p < 65536 ? p : 18780;
        // When the flag is absent the version is an empty string, not null, so the log line and
        // the health and status replies still get a value.
        string version = (Arg(args, "--version") ?? "").Trim();

        Directory.CreateDirectory(dataDir);
        string logPath = Path.Combine(dataDir, "verifactu", "gateway.log");
        // Requests run concurrently, so the lock keeps appends and the rotation check from
        // interleaving between threads.
        object logLock = new();
        void Log(string line)
        {
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                    var fi = new FileInfo(logPath);
                    // Past 2,000,000 bytes the log is moved to gateway.log.1, overwriting the
                    // previous one, so at most two log files exist at a time.
                    if (fi.Exists && fi.Length > 2_000_000) File.Move(logPath, logPath + ".1", true);
                    // Each line is prefixed with the UTC time in round-trip format and written as
                    // UTF-8 without a BOM.
                    File.AppendAllText(logPath, DateTime.UtcNow.ToString("o",
                        System.Globalization.CultureInfo.InvariantCulture) + " " + line + Environment.NewLine,
                        new UTF8Encoding(false));
                }
                catch (IOException) { }
            }
        }

        // This is a bare switch with no value, matched anywhere in the arguments and regardless of
        // case.
        bool testMode = Array.Exists(args, x => string.Equals(x, "--test-mode", StringComparison.OrdinalIgnoreCase));
        var rt = new GwRuntime(dataDir, port, version, testMode, Log);
        // This records the port actually in use, including the 18780 fallback, in the runtime's
        // verifactu directory.
        File.WriteAllText(Path.Combine(rt.VfDir, "port.txt"), port.ToString(
            System.Globalization.CultureInfo.InvariantCulture));

        var api = new GwApi(rt);
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the accept loop can exit and the shutdown
        // steps below can run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // ProcessExit can fire after Main has left its scope and disposed the source, so disposal
        // is tolerated here.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Log("start port=" + port + " version=" + version + " machine=" + rt.Machine + " testMode=" + testMode);
        Console.WriteLine("READY " + port);

        // The sender shares the cancellation token with the accept loop and stops with it.
        var sender = Task.Run(() => rt.Sender.RunAsync(cts.Token));

        while (!cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // WaitAsync lets cancellation end a pending accept that would otherwise wait for
                // the next request.
                ctx = await listener.GetContextAsync().WaitAsync(cts.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException)
            {
                // Listener errors during shutdown end the loop. Any other listener error only
                // skips that accept.
                if (cts.IsCancellationRequested) break;
                continue;
            }
            // The request is handled without being awaited. Handle catches its own exceptions, so
            // a failed request never ends the loop.
            _ = Task.Run(() => Handle(ctx, api, Log, cts.Token));
        }

        try { listener.Stop(); } catch (ObjectDisposedException) { }
        // A sender that is slow or faulted is ignored after three seconds, so shutdown cannot hang
        // on it.
        try { await sender.WaitAsync(TimeSpan.FromSeconds(3)); } catch (Exception) { }
    }

    private static async Task Handle(HttpListenerContext ctx, GwApi api, Action<string> log, CancellationToken ct)
    {
        var res = ctx.Response;
        try
        {
            // The method is upper-cased because GwApi matches methods as exact upper-case strings.
            string method = (ctx.Request.HttpMethod ?? "GET").ToUpperInvariant();
            string path = ctx.Request.Url?.AbsolutePath ?? "/";
            string query = ctx.Request.Url?.Query ?? "";
            string body = "";
            if (ctx.Request.HasEntityBody)
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
                body = await reader.ReadToEndAsync(ct);
            }
            GwApi.Reply r = await api.HandleAsync(method, path, query, body, ct);

            res.StatusCode = r.Code;
            res.Headers["Cache-Control"] = "no-store";
            // A 204 reply, which is the OPTIONS answer, closes with no content type or body.
            if (r.Code == 204) { res.Close(); return; }
            res.ContentType = r.ContentType;
            byte[] bytes = GwApi.Bytes(r);
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes, ct);
            res.Close();
        }
        catch (Exception ex)
        {
            // The log gets the full exception, while the client gets only its message,
            // JSON-escaped through the serializer.
            log("request error: " + ex);
            // Writing the 500 can itself fail, for example once headers were already sent, so that
            // failure is swallowed.
            try
            {
                res.StatusCode = 500;
                res.ContentType = "application/json; charset=utf-8";
                byte[] b = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"gateway_error\",\"detail\":" +
                    JsonSerializer.Serialize(ex.Message) + "}");
                res.ContentLength64 = b.Length;
                await res.OutputStream.WriteAsync(b, ct);
                res.Close();
            }
            catch (Exception) { }
        }
    }

    internal static string? Arg(string[] a, string name)
    {
        // The loop stops before the last element, so a flag with no value after it returns null,
        // and the first match wins. For example, ["--data","x","--port"] gives null for "--port".
        for (int i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return null;
    }
}

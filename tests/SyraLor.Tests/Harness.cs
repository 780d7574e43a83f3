/*
 * Runs the built program for tests in two ways. PosProc copies the build into a fresh temp folder,
 * optionally seeds its data folder, starts it under mono and, for host args, waits until it
 * answers HTTP. InProc builds HttpHost inside the test process and reaches its non-public members
 * through reflection. Both hand back Reply, which holds a status code, content type and body bytes
 * and has JSON helpers. SharedHost and HostCollection let xunit start one PosProc that every class
 * in the "host" collection shares, disposed after them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The host processes share the test ports (28765-28769): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyraLor.Tests
{
    /// <summary>
    /// SyraLor.exe as the program runs itself: a copy of the build in its own folder (AppPaths.Root),
    /// its data in Root/data, started with mono on the test run's display (xvfb-run).
    /// </summary>
    public sealed class PosProc : IDisposable
    {
        public readonly string Root, Data;
        public int Port;
        public Process Proc;
        readonly StringBuilder _out = new StringBuilder();

        /// <param name="seed">writes files into Data before the start (shop.json, store/kv.json …)</param>
        public PosProc(string args = "--host --test", Action<string> seed = null, IDictionary<string, string> env = null, bool start = true)
        {
            // Ten hex characters of a new Guid keep each run's folder apart, and Dispose deletes
            // the whole Root afterwards.
            Root = Path.Combine(Path.GetTempPath(), "syralor-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Data = Path.Combine(Root, "data");
            CopyBuild(Root);
            Directory.CreateDirectory(Data);
            // Seeding runs after the data folder exists and before the start, so the program finds
            // the seeded files on its first run.
            seed?.Invoke(Data);
            // With start false the folder is only prepared; RunOnce relies on this to launch the
            // process itself with its own output buffer.
            if (!start) return;
            Proc = Start(Root, args, env, _out);
            // Only host-mode args wait for the port and health; other args return as soon as the
            // process is launched.
            if (args.Contains("--host")) WaitHost();
        }

        /// <summary>
        /// Locks the same builder that the output handlers append to, because those handlers run on
        /// other threads.
        /// </summary>
        public string Output { get { lock (_out) return _out.ToString(); } }

        static void CopyBuild(string root)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(root);
            // Any of these files missing from the build is skipped, but the www and remote folders
            // must exist, since GetFiles throws for a missing directory.
            foreach (string f in new[] { "SyraLor.exe", "SyraLor.exe.config", "Microsoft.Web.WebView2.WinForms.dll", "ExcelDataReader.dll" })
                if (File.Exists(Path.Combine(bin, f))) File.Copy(Path.Combine(bin, f), Path.Combine(root, f));
            foreach (string sub in new[] { "www", "remote" })
            {
                Directory.CreateDirectory(Path.Combine(root, sub));
                foreach (string f in Directory.GetFiles(Path.Combine(bin, sub)))
                    File.Copy(f, Path.Combine(root, sub, Path.GetFileName(f)));
            }
        }

        public static Process Start(string root, string args, IDictionary<string, string> env, StringBuilder output)
        {
            // --debug goes to mono, ahead of the program, and the caller's args follow the program
            // name.
            var psi = new ProcessStartInfo("mono", "--debug SyraLor.exe " + args)
            {
                WorkingDirectory = root, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            // Set before the caller's env entries, so env can replace this value.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = new Process { StartInfo = psi };
            // A null Data marks the end of a stream and is dropped; stdout and stderr lines go
            // into one buffer in the order they arrive.
            DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += h;
            p.ErrorDataReceived += h;
            p.Start();
            // Asynchronous reading can only begin after Start.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>Runs SyraLor.exe once in a fresh copy (e.g. --upgrade-backup) and returns its exit code.</summary>
        public static int RunOnce(string args, Action<string> seed, out string root, int timeoutMs = 120000)
        {
            // Prepares and seeds the copy without starting it; the Process created below runs the
            // program instead.
            var p = new PosProc(args, seed, null, start: false);
            root = p.Root;
            var output = new StringBuilder();
            using (Process proc = Start(p.Root, args, null, output))
            {
                // On timeout the process is killed, with kill errors ignored, and the output
                // gathered so far becomes the exception message.
                if (!proc.WaitForExit(timeoutMs)) { try { proc.Kill(); } catch { } throw new TimeoutException(output.ToString()); }
                // The wait without a timeout also lets the asynchronous output handlers finish
                // before the exit code is read.
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        /// <summary>Waits for &lt;data&gt;/host.port and a live /api/health.</summary>
        public void WaitHost(int timeoutMs = 90000)
        {
            var sw = Stopwatch.StartNew();
            string pf = Path.Combine(Data, "host.port");
            // Polls every 200 ms; with the default 90000 ms that is about 450 rounds at most.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // A host that has died is reported at once, with its exit code and output, instead
                // of waiting out the timeout.
                if (Proc.HasExited) throw new InvalidOperationException("host exited " + Proc.ExitCode + ": " + Output);
                int port;
                // The port file may be missing or unreadable while the host writes it; SafeRead
                // turns a failed read into an empty string, which fails the parse, so the loop
                // tries again.
                if (File.Exists(pf) && int.TryParse(SafeRead(pf).Trim(), out port) && port > 0)
                {
                    Port = port;
                    // Any failure of the health call, a refused connection included, just leads to
                    // another round.
                    try { if (Get("/api/health").Code == 200) return; } catch { }
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("host did not answer: " + Output);
        }

        static string SafeRead(string f) { try { return File.ReadAllText(f); } catch { return ""; } }

        public Reply Get(string path, IDictionary<string, string> headers = null) { return Send("GET", path, null, headers); }
        public Reply Post(string path, object body, IDictionary<string, string> headers = null) { return Send("POST", path, body, headers); }

        /// <summary>One HTTP call to the host on 127.0.0.1 (no Origin/Referer: a tool, not a browser page).</summary>
        public Reply Send(string method, string path, object body = null, IDictionary<string, string> headers = null)
        {
            return Http("http://127.0.0.1:" + Port + path, method, body, headers);
        }

        public static Reply Http(string url, string method, object body = null, IDictionary<string, string> headers = null)
        {
            // Sends the body together with the headers instead of first waiting for a 100 Continue
            // reply.
            ServicePointManager.Expect100Continue = false;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            // Each call closes its connection, and with Proxy null the request goes straight to
            // the host.
            req.KeepAlive = false;
            req.Proxy = null;
            if (headers != null) foreach (var kv in headers) req.Headers[kv.Key] = kv.Value;
            if (body != null)
            {
                // Bytes are sent as they are, a string is UTF-8 encoded, and any other object is
                // serialized to JSON first; all three are labelled application/json.
                byte[] b = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? Json.Serialize(body));
                req.ContentType = "application/json";
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return new Reply((int)resp.StatusCode, resp.ContentType, ms.ToArray());
            }
        }

        /// <summary>
        /// The length limit is raised to int.MaxValue so large bodies are not refused by the
        /// serializer's default limit.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public void Dispose()
        {
            // Errors from killing the process and deleting the folder are swallowed, so Dispose
            // never throws; the wait gives the process time to exit before its folder is deleted.
            try { if (Proc != null && !Proc.HasExited) { Proc.Kill(); Proc.WaitForExit(10000); } } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// HttpHost in this process, for the code behind a gate (licence, industry, tamper): the gate is
    /// shown refusing over HTTP, then the handler it protects is called here by name.
    /// </summary>
    public sealed class InProc : IDisposable
    {
        public readonly string Data;
        public readonly HttpHost Host;

        public InProc(Action<string> seed = null)
        {
            // Only a data folder is created here; the www folder is taken straight from the test
            // build directory.
            Data = Path.Combine(Path.GetTempPath(), "syralor-in-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(Data);
            seed?.Invoke(Data);
            Host = new HttpHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"), Data);
        }

        /// <summary>Calls a private member of HttpHost (instance or static) by name.</summary>
        public object Call(string method, params object[] args)
        {
            // Returns from the first method whose name and parameter count match; argument types
            // are not compared.
            foreach (var m in typeof(HttpHost).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (m.Name == method && m.GetParameters().Length == args.Length)
                    return m.Invoke(m.IsStatic ? null : Host, args);
            throw new MissingMethodException("HttpHost", method);
        }

        /// <summary>A request the way Handle sees one from this machine (loopback).</summary>
        public object Req(string method, string path, string body = null)
        {
            // HttpReq is a non-public nested type. Only Method, Path, Body and RemoteIp are set,
            // with loopback as the caller and an empty array for a null body.
            Type t = typeof(HttpHost).GetNestedType("HttpReq", System.Reflection.BindingFlags.NonPublic);
            object r = Activator.CreateInstance(t);
            t.GetField("Method").SetValue(r, method);
            t.GetField("Path").SetValue(r, path);
            t.GetField("Body").SetValue(r, body == null ? new byte[0] : Encoding.UTF8.GetBytes(body));
            t.GetField("RemoteIp").SetValue(r, IPAddress.Loopback);
            return r;
        }

        /// <summary>Code and body of an HttpRes returned by a handler.</summary>
        public static Reply Res(object res)
        {
            Type t = res.GetType();
            // A null body becomes an empty array, so Text and J never decode null.
            return new Reply((int)t.GetField("Code").GetValue(res), (string)t.GetField("ContentType").GetValue(res),
                (byte[])t.GetField("Body").GetValue(res) ?? new byte[0]);
        }

        public Reply Local(string method, string path, string body = null)
        {
            // Unlike Req, a null body stays null here; the remaining arguments are passed to
            // ServeLocal as they stand.
            HttpHost.LocalHttp r = Host.ServeLocal(method, path, body == null ? null : Encoding.UTF8.GetBytes(body), "", "", "pc", "");
            return new Reply(r.Code, r.ContentType, r.Body);
        }

        public void Dispose() { try { Directory.Delete(Data, true); } catch { } }
    }

    public sealed class Reply
    {
        public readonly int Code;
        public readonly string ContentType;
        public readonly byte[] Bytes;
        public Reply(int code, string ct, byte[] bytes) { Code = code; ContentType = ct; Bytes = bytes; }
        /// <summary>
        /// Decoded on every read, so J, O and the indexer parse the body again each time they are
        /// used.
        /// </summary>
        public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
        /// <summary>The body as JSON: Dictionary&lt;string, object&gt;, object[] or a value.</summary>
        public object J { get { return PosProc.Json.DeserializeObject(Text); } }
        /// <summary>The body as a JSON object (null when it is not one).</summary>
        public Dictionary<string, object> O { get { return J as Dictionary<string, object>; } }
        /// <summary>A top-level field of a JSON object body ("" when absent).</summary>
        public object this[string key]
        {
            get
            {
                var d = O;
                object v;
                // A missing key and a body that is not a JSON object both give an empty string;
                // for example, [1] and {"a":1} both yield "" for key "b".
                return d != null && d.TryGetValue(key, out v) ? v : "";
            }
        }
        public override string ToString() { return Code + " " + Text; }
    }

    /// <summary>One test host shared by the classes of the "host" collection.</summary>
    public sealed class SharedHost : IDisposable
    {
        /// <summary>
        /// Built when xunit creates the fixture, so the host starts once and all classes in the
        /// collection share its port and data.
        /// </summary>
        public readonly PosProc P = new PosProc();
        public void Dispose() { P.Dispose(); }
    }

    /// <summary>
    /// The name ties this fixture to the classes marked [Collection("host")].
    /// </summary>
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<SharedHost> { }
}

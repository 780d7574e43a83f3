using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// A test host and the real VerifactuGateway (built beside it in VerifactuGateway) on a test
    /// port, the gateway on the host's own data folder as the program runs it. SyraLor never starts
    /// the gateway here (VerifactuBridge.CanRunOnThisOs is false under Mono): the test does, and
    /// points the host at it with TORRELOR_TEST_VF_GW / TORRELOR_TEST_VF_PORT.
    /// </summary>
    public sealed class VfHost : IDisposable
    {
        public readonly PosProc P;
        public readonly Process Gw;
        public readonly int GwPort;

        public VfHost()
        {
            // The host takes a test gateway port in 18781-19900 only.
            for (GwPort = 18782; GwPort < 19900; GwPort++)
            {
                var t = new TcpListener(IPAddress.Loopback, GwPort);
                try { t.Start(); t.Stop(); break; } catch (SocketException) { }
            }
            var env = new Dictionary<string, string>
            {
                { "TORRELOR_TEST_VF_GW", "http://127.0.0.1:" + GwPort },
                { "TORRELOR_TEST_VF_PORT", GwPort.ToString() },
            };
            P = new PosProc("--host --test", null, env, start: false);
            Gw = Process.Start(new ProcessStartInfo("dotnet", "\"" + GatewayDll() + "\" --data \"" + P.Data + "\" --port " + GwPort + " --test-mode")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("READY " + GwPort, Gw.StandardOutput.ReadLine());
            P.Proc = PosProc.Start(P.Root, "--host --test", env, new StringBuilder());
            P.WaitHost();
        }

        static string GatewayDll()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                foreach (string cfg in new[] { "Debug", "Release" })
                {
                    string f = Path.Combine(d.FullName, "VerifactuGateway", "bin", cfg, "net10.0", "VerifactuGateway.dll");
                    if (File.Exists(f)) return f;
                }
            throw new FileNotFoundException("VerifactuGateway.dll (build VerifactuGateway first)");
        }

        public void Dispose()
        {
            try { if (!Gw.HasExited) { Gw.Kill(); Gw.WaitForExit(5000); } } catch { }
            P.Dispose();
        }
    }

    public class VerifactuProxyTests : IClassFixture<VfHost>
    {
        readonly VfHost _f;
        readonly PosProc _h;

        public VerifactuProxyTests(VfHost f) { _f = f; _h = f.P; }

        static string Err(Reply r) { return Convert.ToString(r["error"]); }

        // The start page chooses sandbox and starts (a test till never writes production); the
        // gateway reads the start.json the host wrote. The host's proxy and probe stop at the OS check (Windows 10/11); behind it the bridge
        // reaches the gateway.
        [Fact]
        public void Verifactu_start_status_and_proxy_to_the_gateway()
        {
            Reply st = _h.Get("/api/vf-start?alive=1&local=2&ln=F-1");
            Assert.Equal(false, st["started"]);
            Assert.Equal("bad_kind", Err(_h.Post("/api/vf-start", new { op = "kind", kind = "zz" })));
            Assert.Equal("bad_op", Err(_h.Post("/api/vf-start", new { op = "nope" })));
            Assert.Equal(405, _h.Send("PUT", "/api/vf-start").Code);
            var box = (Dictionary<string, object>)_h.Post("/api/vf-start", new { op = "sandbox", on = true })["state"];
            Assert.Equal("SANDBOX", box["env"]);
            var started = (Dictionary<string, object>)_h.Post("/api/vf-start", new { op = "start", user = "ana" })["state"];
            Assert.Equal(true, started["started"]);
            Assert.Equal("manual", started["startedBy"]);
            Assert.Equal("SANDBOX", started["env"]);
            Reply again = _h.Post("/api/vf-start", new { op = "sandbox", on = false });
            Assert.Equal(409, again.Code);
            Assert.Equal("started", Err(again));

            Reply proxy = _h.Get("/api/verifactu/stats");
            Assert.Equal(503, proxy.Code);
            Assert.Equal("verifactu_os_unsupported", Err(proxy));
            Reply s = null;
            for (int i = 0; i < 50; i++, Thread.Sleep(200))
                if (Convert.ToString((s = _h.Get("/api/vf-status"))["gw"]) == "down") break;
            Assert.Equal("down", s["gw"]);
            Assert.Equal(true, s["started"]);

            var bridge = new VerifactuBridge(_h.Data, _f.GwPort, true);
            Assert.True(bridge.Healthy(5000));
            MethodInfo send = typeof(VerifactuBridge).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
            var stats = (VerifactuHttpResult)send.Invoke(bridge, new object[] { "GET", "/api/verifactu/stats", null });
            Assert.Equal(200, stats.Code);
            string body = Encoding.UTF8.GetString(stats.Body);
            Assert.Contains("\"verifactuEnabled\":true", body);
            Assert.Contains("\"environment\":\"SANDBOX\"", body);
            var enq = (VerifactuHttpResult)send.Invoke(bridge, new object[] { "POST", "/api/verifactu/enqueue", Encoding.UTF8.GetBytes("{}") });
            Assert.Contains("missing_issuer_nif", Encoding.UTF8.GetString(enq.Body));
        }
    }
}

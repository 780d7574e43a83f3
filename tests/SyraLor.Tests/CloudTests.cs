using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// Where an outside cloud would be (relay, office, yun submit, a web shop): a port on this
    /// machine that notes each request and answers 503, so a run goes up to that host and no further.
    /// </summary>
    public sealed class CloudSink : IDisposable
    {
        readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
        readonly List<string> _hits = new List<string>();
        public readonly string Url;

        public CloudSink()
        {
            _l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_l.LocalEndpoint).Port;
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>"METHOD /path" of each request so far.</summary>
        public List<string> Hits { get { lock (_hits) return new List<string>(_hits); } }

        public bool Saw(string prefix, int waitMs = 0)
        {
            for (int t = 0; ; t += 200)
            {
                foreach (string h in Hits) if (h.StartsWith(prefix, StringComparison.Ordinal)) return true;
                if (t >= waitMs) return false;
                Thread.Sleep(200);
            }
        }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = _l.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        using (c)
                        {
                            NetworkStream s = c.GetStream();
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                            {
                                int b = s.ReadByte();
                                if (b < 0) break;
                                head.Append((char)b);
                            }
                            string[] first = head.ToString().Split('\n')[0].Split(' ');
                            if (first.Length > 1) lock (_hits) _hits.Add(first[0] + " " + first[1]);
                            foreach (string line in head.ToString().Split('\n'))
                                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                    for (int n = int.Parse(line.Substring(15).Trim()); n > 0 && s.ReadByte() >= 0; n--) { }
                            byte[] body = Encoding.ASCII.GetBytes("{\"ok\":false,\"error\":\"down\"}");
                            byte[] res = Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Type: application/json\r\nContent-Length: "
                                + body.Length + "\r\nConnection: close\r\n\r\n");
                            s.Write(res, 0, res.Length);
                            s.Write(body, 0, body.Length);
                        }
                    }
                    catch { }
                });
            }
        }

        public void Dispose() { try { _l.Stop(); } catch { } }
    }

    /// <summary>A test host whose relay, web shops, office and yun-submit settings point at the sink.</summary>
    public sealed class CloudHost : IDisposable
    {
        public const string OwnerPass = "4321";
        public readonly CloudSink Sink = new CloudSink();
        public readonly PosProc P;

        public CloudHost()
        {
            P = new PosProc("--host --test", d =>
                {
                    File.WriteAllText(Path.Combine(d, "users.json"),
                        "{\"users\":[{\"username\":\"owner\",\"password\":\"" + OwnerPass + "\",\"owner\":true}]}");
                    File.WriteAllText(Path.Combine(d, "shop.json"),
                        "{\"products\":[{\"id\":1,\"barcode\":\"8400000009001\",\"name\":\"Cloud test\",\"price\":1}],\"sales\":[]}");
                },
                new Dictionary<string, string>
                {
                    { "TORRELOR_TEST_RELAY_URL", Sink.Url + "/relay/" },
                    { "TORRELOR_TEST_WEBSHOP", "1" },
                    { "TORRELOR_TEST_OFFICE_URL", Sink.Url + "/office" },
                    { "TORRELOR_YUN_SUBMIT_URL", Sink.Url + "/yun" },
                });
        }

        public void Dispose() { P.Dispose(); Sink.Dispose(); }
    }

    [Collection("host")]
    public class CloudTests : IClassFixture<CloudHost>
    {
        readonly PosProc _plain, _h;
        readonly CloudSink _sink;

        public CloudTests(SharedHost plain, CloudHost c) { _plain = plain.P; _h = c.P; _sink = c.Sink; }

        static string Err(Reply r) { return Convert.ToString(r["error"]); }

        // Test mode keeps every cloud route shut unless the test lets that cloud in through its setting.
        [Fact]
        public void Test_mode_shuts_the_cloud_routes()
        {
            foreach (string p in new[] { "/api/relay-status", "/api/webshop", "/api/chain", "/api/office-pos", "/api/yun-all", "/api/update/info" })
            {
                Reply r = _plain.Get(p);
                Assert.True(r.Code == 403 && Err(r) == "test_mode", p + " " + r);
            }
            Assert.Equal(403, _h.Get("/api/yun-all").Code);
        }

        // The chain page runs on this till; creating a group needs the chain licence, and the
        // relay the group lives on is reached only behind it.
        [Fact]
        public void Chain_runs_up_to_its_licence_and_the_relay()
        {
            Reply st = _h.Get("/api/chain");
            Assert.Equal(false, st["licOk"]);
            Assert.Equal("none", st["licWhy"]);
            Assert.Equal(true, _h.Post("/api/chain", new { op = "enable", on = true })["on"]);
            Reply create = _h.Post("/api/chain", new { op = "create", password = CloudHost.OwnerPass });
            Assert.Equal(402, create.Code);
            Assert.Equal("chain_license", Err(create));
            Reply lic = _h.Post("/api/chain", new { op = "license", code = "NOT-A-CODE" });
            Assert.Equal("lic_bad", Err(lic));
            Assert.Equal("bad_password", Err(_h.Post("/api/chain", new { op = "kick", shop = "12345678", password = "nope" })));
            Assert.Equal("bad_json", Err(_h.Post("/api/chain", "[1]")));
            Assert.Equal(true, _h.Get("/api/chain-sync")["ok"]);
            Assert.Equal("no_chain", Err(_h.Get("/api/chain-tr")));
            Assert.Equal("not_hq", Err(_h.Get("/api/chain-hub")));

            // Behind the licence: the chain's signed call goes to the relay it is set to, which is down.
            string relayWas = Environment.GetEnvironmentVariable("TORRELOR_RELAY_URL");
            Environment.SetEnvironmentVariable("TORRELOR_RELAY_URL", _sink.Url + "/relay/");
            try
            {
                using (var ip = new InProc())
                {
                    object[] a = { "g/create", Encoding.UTF8.GetBytes("{\"gid\":\"ABCDEFGH\"}"), null, "12345678", new string('a', 64), 5000, 0, null };
                    typeof(HttpHost).GetMethod("RelaySigned", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ip.Host, a);
                    Assert.Equal(503, (int)a[6]);
                }
            }
            finally { Environment.SetEnvironmentVariable("TORRELOR_RELAY_URL", relayWas); }
            Assert.True(_sink.Saw("POST /relay/g/create"));
        }

        // Relay status and the web-join window; the relay agent stops at the missing licence.
        [Fact]
        public void Relay_status_and_web_join_window()
        {
            Reply closed = _h.Get("/api/relay-webjoin");
            Assert.Equal(0, closed["leftSec"]);
            Assert.Equal("", closed["code"]);
            Reply open = _h.Post("/api/relay-webjoin", new { min = 5 });
            Assert.InRange(Convert.ToInt32(open["leftSec"]), 290, 300);
            Assert.Equal(_h.Get("/api/info")["joinCode"], open["code"]);
            Assert.Equal(0, _h.Post("/api/relay-webjoin", new { min = 0 })["leftSec"]);

            Reply s = null;
            for (int i = 0; i < 100; i++)
            {
                s = _h.Get("/api/relay-status");
                if (Convert.ToString(s["state"]) == "nolic") break;
                Thread.Sleep(200);
            }
            Assert.Equal("nolic", s["state"]);
            Assert.Equal("machine", s["error"]);
            Assert.False(_sink.Saw("POST /relay/h/register"));

            // A web join arriving through the relay needs ECDH P-256, which Mono lacks: the envelope
            // is refused as "bad", the way the code answers an envelope it cannot open.
            using (var ip = new InProc())
            {
                byte[] env = new byte[4 + 65 + 16 + 32 + 32];
                env[4] = 4;
                object[] a = { env, null };
                Assert.Null(typeof(HttpHost).GetMethod("RelayWebJoin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ip.Host, a));
                Assert.Equal("bad", a[1]);
            }
        }

        // Yun images need a real yun code; the submit agent needs an owner's consent, then the licence.
        [Fact]
        public void Yun_images_and_submit()
        {
            Reply auth = _h.Post("/api/yun-img", new { code = "HSU1.short", machine = "12345678" });
            Assert.Equal(400, auth.Code);
            Assert.Equal("auth", Err(auth));
            Reply a = _h.Get("/api/yun-img?auth=1");
            Assert.Equal(false, a["on"]);
            Assert.Equal("", a["code"]);
            Assert.Equal(404, _h.Get("/api/yun-img?sync=old").Code);

            Assert.Equal(false, _h.Get("/api/yun-submit?action=status")["on"]);
            Assert.Equal("off", Err(_h.Post("/api/yun-submit?action=run", new { })));
            Assert.Equal("agree", Err(_h.Post("/api/yun-submit?action=set", new { on = true })));
            Assert.Equal("auth", Err(_h.Post("/api/yun-submit?action=set", new { on = true, agree = true, pass = "nope" })));
            Reply on = _h.Post("/api/yun-submit?action=set", new { on = true, agree = true, pass = CloudHost.OwnerPass });
            Assert.Equal(true, on["on"]);
            // A run waits for the product index, then stops at the missing licence before the cloud.
            string run = "";
            for (int i = 0; i < 50 && (run == "" || run == "index"); i++, Thread.Sleep(100))
                run = Convert.ToString(_h.Post("/api/yun-submit?action=run", new { })["run"]);
            Assert.Equal("lic", run);
            Assert.False(_sink.Saw("POST /yun"));
            Assert.Equal(true, _h.Post("/api/yun-submit?action=set", new { on = false })["ok"]);
        }

        // A web shop's keys are saved, the sync is switched on only with the webshop licence, and
        // the connection test reaches the shop's URL, which is down.
        [Fact]
        public void Web_shop_settings_licence_and_test()
        {
            Assert.Equal("body", Err(_h.Post("/api/webshop", "")));
            Assert.Equal("plat", Err(_h.Post("/api/webshop", new { plat = "amazon" })));
            Assert.Equal("lic_bad", Err(_h.Post("/api/webshop", new { action = "license", code = "NOT-A-CODE" })));
            string url = _sink.Url + "/woo";
            Reply saved = _h.Post("/api/webshop", new { plat = "woo", url, key = "ck_test", secret = "cs_test" });
            var woo = (Dictionary<string, object>)((Dictionary<string, object>)saved["shops"])["woo"];
            Assert.Equal(true, woo["hasKey"]);
            Assert.Equal(false, woo["keyBad"]);
            Assert.Equal("lic", Err(_h.Post("/api/webshop", new { plat = "woo", enabled = true })));
            Reply t = _h.Post("/api/webshop", new { plat = "woo", action = "test" });
            Assert.Equal(false, t["ok"]);
            Assert.True(_sink.Saw("GET /woo/"), string.Join(",", _sink.Hits));
            Assert.Equal(true, _h.Post("/api/webshop/hook?plat=woo", new { })["ok"]);
            Assert.Equal(405, _h.Get("/api/webshop/hook").Code);
        }

        // Office-POS link and close time; linking asks the office cloud, which is down; the inbox
        // answers from this till.
        [Fact]
        public void Office_pos_and_inbox()
        {
            Assert.Equal("", _h.Get("/api/office-pos")["code"]);
            Assert.Equal("bad_close_at", Err(_h.Post("/api/office-pos", new { closeAt = "25:99" })));
            Assert.Equal("22:30", _h.Post("/api/office-pos", new { closeAt = "22:30" })["closeAt"]);
            Assert.Equal("need_pos_code", Err(_h.Post("/api/office-pos", new { code = "ABC123" })));
            Reply link = _h.Post("/api/office-pos", new { code = "ABC123", posCode = "123456" });
            Assert.Equal(false, link["ok"]);
            Assert.True(_sink.Saw("GET /office/info"), string.Join(",", _sink.Hits));
            Assert.Equal("", _h.Get("/api/office-pos")["code"]);

            Reply inbox = _h.Get("/api/office-inbox");
            Assert.Equal(true, inbox["ok"]);
            Assert.Empty((object[])inbox["items"]);
            Assert.Equal("bad", Err(_h.Post("/api/office-inbox/claim", "")));
            Assert.Equal(405, _h.Get("/api/office-inbox/claim").Code);
        }
    }

    // The chain hub on a till of its own (a second host beside the shared ones waits for its port): a
    // chain.json set to on/hq by hand does not open the head-office board or its refresh; without
    // the chain licence the hub refuses, as the other chain routes do.
    public class ChainHubTests
    {
        [Fact]
        public void Chain_hub_needs_the_chain_licence()
        {
            using (var p = new PosProc(seed: d =>
                {
                    Directory.CreateDirectory(Path.Combine(d, "store"));
                    File.WriteAllText(Path.Combine(d, "store", "chain.json"), "{\"on\":true,\"role\":\"hq\"}");
                }))
            {
                Assert.Equal("chain_license", p.Get("/api/chain-hub")["error"]);
                Assert.Equal("chain_license", p.Post("/api/chain-hub", new { op = "refresh" })["error"]);
            }
        }
    }
}

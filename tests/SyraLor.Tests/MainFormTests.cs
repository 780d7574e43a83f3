using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// "SyraLor.exe --test" as the program opens its window: MainForm under Xvfb with the WebView2
    /// stand-in, which finds no host and starts one (--host --test). The test acts as the page
    /// through the browser's debugging port (TORRELOR_TEST_CDP_PORT, the program's test hook).
    /// </summary>
    public sealed class UiTill : IDisposable
    {
        public readonly PosProc P;
        readonly string _cdp;

        public UiTill()
        {
            int cdp = FreePort();
            _cdp = "http://127.0.0.1:" + cdp;
            P = new PosProc("--test", d =>
            {
                File.WriteAllText(Path.Combine(d, "users.json"), "{\"users\":[{\"username\":\"jefe\",\"password\":\"pw1\",\"owner\":true}]}");
                File.WriteAllText(Path.Combine(d, "shop.json"), StartsTests.Shop);
            }, new Dictionary<string, string> { { "TORRELOR_TEST_CDP_PORT", cdp.ToString() } });
            var sw = Stopwatch.StartNew();
            string pf = Path.Combine(P.Data, "host.port");
            while (true)
            {
                if (P.Proc.HasExited) throw new InvalidOperationException("UI exited " + P.Proc.ExitCode + ": " + P.Output);
                try
                {
                    if (File.Exists(pf) && File.ReadAllText(Path.Combine(P.Data, "boot-log.txt")).Contains("ui host-connected"))
                    {
                        P.Port = int.Parse(File.ReadAllText(pf).Trim());
                        if (((object[])State()["navigations"]).Length > 0 && P.Get("/api/health").Code == 200) return;
                    }
                }
                catch { }
                if (sw.ElapsedMilliseconds > 90000) throw new TimeoutException("UI did not start: " + P.Output);
                Thread.Sleep(300);
            }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public Dictionary<string, object> State() { return PosProc.Http(_cdp + "/state", "GET").O; }

        /// <summary>As chrome.webview.postMessage(text) in the page.</summary>
        public void Page(string message) { PosProc.Http(_cdp + "/message", "POST", message); }

        /// <summary>As a fetch from the page (intercepted by MainForm when it is https://app.torrelor/api/*).</summary>
        public Dictionary<string, object> Fetch(string method, string uri)
        {
            return PosProc.Http(_cdp + "/request?method=" + method + "&uri=" + Uri.EscapeDataString(uri), "POST", "").O;
        }

        /// <summary>The text after prefix of the first message MainForm posted to the page with it.</summary>
        public string Posted(string prefix, int timeoutMs = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                foreach (string m in ((object[])State()["posted"]).Cast<string>())
                    if (m.StartsWith(prefix, StringComparison.Ordinal)) return m.Substring(prefix.Length);
                Thread.Sleep(150);
            }
            throw new TimeoutException("no message " + prefix.Replace("\n", "\\n"));
        }

        /// <summary>A torrelor-rpc call as the page makes it; the reply's JSON.</summary>
        public Reply Rpc(string op, string body = "{}")
        {
            string id = Guid.NewGuid().ToString("N");
            Page("torrelor-rpc\n" + id + "\n" + op + "\n" + body);
            return new Reply(200, "application/json", Encoding.UTF8.GetBytes(Posted("torrelor-rpc\n" + id + "\n")));
        }

        public static string WaitFile(string path, string needle, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try { string t = File.ReadAllText(path); if (t.Contains(needle)) return t; } catch { }
                Thread.Sleep(150);
            }
            throw new TimeoutException(path + " lacks " + needle);
        }

        public void Dispose()
        {
            // The host the window started runs in the same folder: a normal end stops it.
            string sh = "for p in /proc/[0-9]*; do [ \"$(readlink $p/cwd)\" = \"" + P.Root + "\" ] && kill -TERM ${p#/proc/}; done; sleep 2";
            try { using (Process k = Process.Start("sh", "-c '" + sh + "'")) k.WaitForExit(20000); } catch { }
            P.Dispose();
        }
    }

    public class MainFormTests : IClassFixture<UiTill>
    {
        readonly UiTill _ui;
        public MainFormTests(UiTill ui) { _ui = ui; }

        // Boot: the host was started by the window (host.port, live), the virtual host maps www, the
        // host objects and boot script are in place, the page is navigated, and the page's /api/*
        // requests reach the host (GET /api/db is answered from shop.json).
        [Fact]
        public void Window_starts_its_host_maps_the_page_and_proxies_its_api()
        {
            Dictionary<string, object> s = _ui.State();
            Assert.Equal("https://app.torrelor/index.html?desktop=1", s["source"]);
            Assert.Contains("app.torrelor=" + Path.Combine(_ui.P.Root, "www"), (object[])s["mappings"]);
            Assert.Equal(new[] { "TorrelorKvNative", "TorrelorLicenseNative", "TorrelorYunImg" }, ((object[])s["hostObjects"]).Cast<string>().OrderBy(o => o, StringComparer.Ordinal));
            string boot = ((object[])s["documentScripts"]).Cast<string>().Single(x => x.StartsWith("window.__TORRELOR_DESKTOP=true;"));
            Assert.Contains("window.__TORRELOR_HTTP=\"http://127.0.0.1:" + _ui.P.Port + "\"", boot);
            Assert.Contains("\"username\":\"jefe\"", boot);
            Assert.Contains("host-connected port=" + _ui.P.Port, File.ReadAllText(Path.Combine(_ui.P.Data, "boot-log.txt")));

            Dictionary<string, object> h = _ui.Fetch("GET", "https://app.torrelor/api/health");
            Assert.Equal(200, h["status"]);
            Assert.Contains("\"SYRALOR\"", (string)h["body"]);
            Dictionary<string, object> db = _ui.Fetch("GET", "https://app.torrelor/api/db");
            Assert.Contains("8400000000017", (string)db["body"]);
            Assert.Equal(false, _ui.Fetch("GET", "https://example.invalid/x")["handled"]);
        }

        // Web messages: store, users, a chunked shop upload, ticket layout, held tickets and a
        // boot-log line land through the host; a store message without a file name is dropped.
        [Fact]
        public void Web_messages_write_through_the_host()
        {
            _ui.Page("torrelor-store\nstarts-note.json\n{\"note\":\"mf-1\"}");
            _ui.Page("torrelor-store\n{\"note\":\"mf-dropped\"}");
            _ui.Page("torrelor-users\n{\"users\":[{\"username\":\"jefe\",\"password\":\"pw1\",\"owner\":true},{\"username\":\"mf-caja\",\"password\":\"c1\"}]}");
            _ui.Page("torrelor-shop-begin");
            _ui.Page("torrelor-shop-chunk\n{\"products\":[{\"id\":1,\"barcode\":\"8400000000017\",\"name\":\"Agua\",\"price\":1},");
            _ui.Page("torrelor-shop-chunk\n{\"id\":2,\"barcode\":\"8400000000024\",\"name\":\"mf-leche\",\"price\":2}],\"sales\":[]}");
            _ui.Page("torrelor-shop-end");
            _ui.Page("boot-log\nmf-mark");
            _ui.Page("torrelor-ticket-layout\n{\"header\":\"mf-layout\"}");
            _ui.Page("torrelor-held-tickets\n{\"tickets\":[{\"id\":\"mf-held\",\"items\":[]}]}");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "store", "starts-note.json"), "mf-1");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "users.json"), "mf-caja");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "shop.json"), "mf-leche");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "boot-log.txt"), "ui js mf-mark");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "store", "ticket-layout.json"), "mf-layout");
            UiTill.WaitFile(Path.Combine(_ui.P.Data, "store", "held-tickets.json"), "mf-held");
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_ui.P.Data, "store")), f => File.ReadAllText(f).Contains("mf-dropped"));
        }

        // RPC: print and drawer refuse in test mode, a message without an op line is a bad rpc, the
        // autostart goes to Mono's registry, and ops with no work anywhere answer unknown.
        [Fact]
        public void Rpc_ops_answer_and_printing_refuses_in_test_mode()
        {
            Assert.Equal("test_mode", _ui.Rpc("print", "{\"printer\":\"X\",\"text\":\"hola\"}")["error"]);
            Assert.Equal("test_mode", _ui.Rpc("drawer", "{\"printer\":\"X\"}")["error"]);
            _ui.Page("torrelor-rpc\nno-op-line");
            Assert.Contains("bad rpc", _ui.Posted("torrelor-rpc\n\n"));
            Assert.Equal(_ui.P.Port, _ui.Rpc("info")["port"]);
            Reply on = _ui.Rpc("ui-autostart", "{\"on\":\"1\"}");
            Assert.Equal(true, on["ok"]);
            Assert.Equal(true, on["on"]);
            Assert.Equal(false, _ui.Rpc("ui-autostart", "{\"on\":\"0\"}")["on"]);
            Assert.Equal("unknown", _ui.Rpc("export-products")["error"]);
        }

        // db hands the small shop file over whole; db-chunk slices it in base64 (size clamped up to
        // 80000, an offset past the end gives n=0).
        [Fact]
        public void Db_and_db_chunk_hand_over_the_shop_file()
        {
            Assert.Contains("8400000000017", _ui.Rpc("db").Text);
            Reply c = _ui.Rpc("db-chunk", "{\"offset\":0,\"size\":1}");
            byte[] shop = File.ReadAllBytes(Path.Combine(_ui.P.Data, "shop.json"));
            Assert.Equal(shop.Length, c["total"]);
            Assert.Equal(shop, Convert.FromBase64String((string)c["b64"]));
            Assert.Equal(0, _ui.Rpc("db-chunk", "{\"offset\":99999999}")["n"]);
        }

        // xlsx: a sheet uploaded in chunks comes back as CSV messages; an end for an id never begun
        // answers "empty"; the one-shot xlsx op refuses bad base64.
        [Fact]
        public void Xlsx_upload_comes_back_as_csv()
        {
            string b64 = Convert.ToBase64String(Xlsx());
            _ui.Page("torrelor-xlsx-begin\nmfx");
            _ui.Page("torrelor-xlsx-chunk\nmfx\n" + b64.Substring(0, 40));
            _ui.Page("torrelor-xlsx-chunk\nmfx\n" + b64.Substring(40));
            _ui.Page("torrelor-xlsx-end\nmfx");
            Assert.Equal("ok", _ui.Posted("torrelor-xlsx-out-end\nmfx\n"));
            string csv = _ui.Posted("torrelor-xlsx-out-chunk\nmfx\n");
            Assert.Contains("Codigo", csv);
            Assert.Contains("8400000000017", csv);
            _ui.Page("torrelor-xlsx-end\nmf-none");
            Assert.Equal("empty", _ui.Posted("torrelor-xlsx-out-end\nmf-none\n"));
            Assert.Contains("8400000000017", (string)_ui.Rpc("xlsx", "{\"b64\":\"" + b64 + "\"}")["csv"]);
            Assert.Equal("b64", _ui.Rpc("xlsx", "{\"b64\":\"***\"}")["error"]);
        }

        // backup-snapshot makes a shop zip in data/backups, backup-list shows it (the host's
        // system status), backup-restore takes it back by name; a name not there is "missing".
        [Fact]
        public void Backup_ops_snapshot_list_and_restore()
        {
            Reply snap = _ui.Rpc("backup-snapshot");
            Assert.Equal(true, snap["ok"]);
            string name = Path.GetFileName((string)snap["file"]);
            Assert.Equal(Path.Combine(_ui.P.Data, "backups"), Path.GetDirectoryName((string)snap["file"]));
            var backups = (Dictionary<string, object>)_ui.Rpc("backup-list")["backups"];
            Assert.Contains(((object[])backups["list"]).Cast<Dictionary<string, object>>(), b => (string)b["name"] == name);
            Reply back = _ui.Rpc("backup-restore", "{\"name\":\"" + name + "\"}");
            Assert.Equal(true, back["ok"]);
            Assert.Equal("missing", _ui.Rpc("backup-restore", "{\"name\":\"nope.zip\"}")["error"]);
            Assert.Contains(Directory.GetFiles(Path.Combine(_ui.P.Data, "backups")), f => Path.GetFileName(f).StartsWith("TORRELOR-before-restore-"));
        }

        // Remote assist from the window: the build puts the helper in remote/; it is not in the signed
        // program list, so the tamper gate refuses it before anything starts.
        [Fact]
        public void Remote_assist_finds_the_helper_and_stops_at_the_tamper_gate()
        {
            Assert.Equal(false, _ui.Rpc("ra-state")["on"]);
            Assert.Equal("tamper", _ui.Rpc("ra-start", "{\"user\":\"jefe\",\"lang\":\"es\"}")["error"]);
            Assert.Equal("cmd", _ui.Rpc("ra-cmd", "{\"cmd\":\"format\"}")["error"]);
        }

        /// <summary>A one-sheet xlsx: a header row and one product row, strings shared.</summary>
        internal static byte[] Xlsx()
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Put(z, "xl/sharedStrings.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Codigo</t></si><si><t>Nombre</t></si><si><t>Agua</t></si></sst>");
                    Put(z, "xl/worksheets/sheet1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                        + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>"
                        + "<row r=\"2\"><c r=\"A2\" t=\"str\"><v>8400000000017</v></c><c r=\"B2\" t=\"s\"><v>2</v></c></row></sheetData></worksheet>");
                }
                return ms.ToArray();
            }
        }

        static void Put(ZipArchive z, string name, string text)
        {
            using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
    }

    public class MainFormCloseTests
    {
        // Closing: the page's "exit" closes the window after the queued store writes are drained;
        // the host it started keeps running for the other devices.
        [Fact]
        public void Exit_drains_the_store_queue_and_leaves_the_host_running()
        {
            using (var ui = new UiTill())
            {
                ui.Page("torrelor-store\nclose-note.json\n{\"note\":\"close-1\"}");
                ui.Page("exit");
                Assert.True(ui.P.Proc.WaitForExit(30000), ui.P.Output);
                Assert.Contains("close-1", File.ReadAllText(Path.Combine(ui.P.Data, "store", "close-note.json")));
                Assert.Equal(200, ui.P.Get("/api/health").Code);
            }
        }
    }
}

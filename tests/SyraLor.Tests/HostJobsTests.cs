using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// A till of its own for the host jobs: an owner, a cashier without remote assist
    /// and one with it, a shop file, and the daily backup agent woken after 2 s with a 1 s idle
    /// window (TORRELOR_BK_*).
    /// </summary>
    public sealed class StartsHost : IDisposable
    {
        public const string Users = "{\"users\":[{\"username\":\"jefe\",\"password\":\"pw1\",\"owner\":true},"
            + "{\"username\":\"caja\",\"password\":\"pw2\",\"perms\":{\"pc\":{\"remoteAssist\":false}}},"
            + "{\"username\":\"ana\",\"password\":\"pw3\",\"perms\":{\"pc\":{\"remoteAssist\":true}}}]}";
        public readonly PosProc P = new PosProc(seed: d =>
        {
            File.WriteAllText(Path.Combine(d, "users.json"), Users);
            File.WriteAllText(Path.Combine(d, "shop.json"), StartsTests.Shop);
        }, env: new Dictionary<string, string> { { "TORRELOR_BK_FIRST_MS", "2000" }, { "TORRELOR_BK_IDLE_S", "1" } });
        public void Dispose() { P.Dispose(); }

        /// <summary>The request as Handle gets it from another machine on the LAN (unpaired).</summary>
        public static Reply Lan(InProc ip, string method, string path, string body = null, string user = null, string handler = "Handle")
        {
            object r = ip.Req(method, path, body);
            r.GetType().GetField("RemoteIp").SetValue(r, IPAddress.Parse("192.0.2.10"));
            r.GetType().GetField("Tcp").SetValue(r, true);
            r.GetType().GetField("UserName").SetValue(r, user);
            return InProc.Res(handler == "Handle" ? ip.Call("Handle", r) : ip.Call(handler, method, r));
        }
    }

    [CollectionDefinition("starts-host")]
    public sealed class StartsHostCollection : ICollectionFixture<StartsHost> { }

    [Collection("starts-host")]
    public class DiscoveryAndUiBridgeTests
    {
        readonly PosProc _h;
        public DiscoveryAndUiBridgeTests(StartsHost h) { _h = h.P; }

        // Loopback is the till itself (paired, with the join code); the peer check knows no
        // such key; a LAN stranger is told to pair and never sees the join code.
        [Fact]
        public void Info_and_peer_check_tell_the_till_from_a_stranger()
        {
            Reply info = _h.Get("/api/info");
            Assert.Equal(true, info["paired"]);
            Assert.Matches("^[0-9]{4}$", (string)info["joinCode"]);
            Assert.Equal(true, info["hasData"]);
            Assert.Equal(_h.Get("/api/health")["deviceId"], info["deviceId"]);
            Assert.Equal(false, _h.Get("/api/peer-check?dev=pc-x&pk=hk1.nothing")["paired"]);
            using (var ip = new InProc())
            {
                Reply lan = StartsHost.Lan(ip, "GET", "/api/info");
                Assert.DoesNotContain("joinCode", lan.Text);
                Assert.Equal("need access code", StartsHost.Lan(ip, "GET", "/api/peer-check?dev=pc-x&pk=hk1.nothing")["error"]);
            }
        }

        // The window's bridge: meta, users and notify for loopback, ui-rpc ops (a store write
        // read back through /api/store), and its refusals: no op, GET, an unknown op, a LAN caller.
        [Fact]
        public void Ui_bridge_serves_the_window_only()
        {
            Reply meta = _h.Get("/api/ui/meta");
            Assert.Equal(_h.Port, meta["port"]);
            Assert.Equal(_h.Get("/api/health")["deviceId"], meta["deviceId"]);
            Assert.Contains("\"jefe\"", _h.Get("/api/ui/users").Text);
            Assert.Matches("^[0-9]+\n[01]\n", _h.Get("/api/ui/notify").Text);
            Assert.Equal(true, _h.Post("/api/ui-rpc?op=write-store&name=bridge-note.json", "{\"n\":\"br-1\"}")["ok"]);
            Assert.Contains("br-1", _h.Get("/api/store?f=bridge-note.json").Text);
            Assert.Equal("hub", _h.Post("/api/ui-rpc?op=role-get", "")["role"]);
            Assert.Equal("op", _h.Post("/api/ui-rpc", "")["error"]);
            Assert.Equal(405, _h.Get("/api/ui-rpc?op=net").Code);
            Assert.Equal("unknown", _h.Post("/api/ui-rpc?op=backup-list", "")["error"]);
            using (var ip = new InProc())
                Assert.Equal("host_only", StartsHost.Lan(ip, "GET", "/api/ui/meta")["error"]);
        }
    }

    [Collection("starts-host")]
    public class UsersAndRightsTests
    {
        readonly PosProc _h;
        public UsersAndRightsTests(StartsHost h) { _h = h.P; }

        // The users file (passwords only for loopback), logins, and the refusals of the users
        // route: an empty body, a list without users (kept), users-admin from this PC.
        [Fact]
        public void Users_and_login_keep_their_rules()
        {
            Assert.Contains("\"pw1\"", _h.Get("/api/users").Text);
            Assert.Equal(true, _h.Post("/api/login", new { username = "caja", password = "pw2" })["ok"]);
            Reply bad = _h.Post("/api/login", new { username = "caja", password = "pw1" });
            Assert.Equal(401, bad.Code);
            Assert.Equal("bad login", bad["error"]);
            Assert.Equal("empty", _h.Post("/api/login", new { username = "caja" })["error"]);
            Assert.Equal("empty", _h.Post("/api/users", "")["error"]);
            Assert.Equal(true, _h.Post("/api/users", "{\"users\":[]}")["kept"]);
            Assert.Contains("\"caja\"", _h.Get("/api/users").Text);
            Assert.Equal("use_window", _h.Post("/api/users-admin", "{\"op\":\"perms\"}")["error"]);
            Assert.Equal(405, _h.Get("/api/users-admin").Code);
            using (var ip = new InProc(d => File.WriteAllText(Path.Combine(d, "users.json"), StartsHost.Users)))
            {
                Reply remote = StartsHost.Lan(ip, "GET", "/api/users", handler: "HandleUsers");
                Assert.Contains("\"caja\"", remote.Text);
                Assert.DoesNotContain("pw2", remote.Text);
                Assert.Equal("host_only", StartsHost.Lan(ip, "POST", "/api/users", StartsHost.Users, handler: "HandleUsers")["error"]);
                Assert.Equal("need_pair", InProc.Res(ip.Call("HandleUsersAdmin", LanReq(ip, "POST", "{\"op\":\"perms\"}"), "POST"))["error"]);
                Assert.Equal("need_pair", StartsHost.Lan(ip, "GET", "/api/users")["error"]);
            }
        }

        static object LanReq(InProc ip, string method, string body)
        {
            object r = ip.Req(method, "/api/users-admin", body);
            r.GetType().GetField("RemoteIp").SetValue(r, IPAddress.Parse("192.0.2.10"));
            return r;
        }

        // Per-user screen settings and device names, with their bad inputs.
        [Fact]
        public void User_ui_and_device_names_are_kept_per_user_and_device()
        {
            Assert.Equal(true, _h.Post("/api/user-ui", new { u = "caja", ui = new { theme = "dark", font = "xl" } })["ok"]);
            var ui = (Dictionary<string, object>)_h.Get("/api/user-ui?u=caja")["ui"];
            Assert.Equal("dark", ui["theme"]);
            Assert.Equal("xl", ui["font"]);
            Assert.Equal("user", _h.Get("/api/user-ui").O["error"]);
            Assert.Equal("ui", _h.Post("/api/user-ui", new { u = "caja" })["error"]);
            string dev = (string)_h.Get("/api/health")["deviceId"];
            Assert.Equal(true, _h.Post("/api/device-name", new { name = "Caja 1" })["ok"]);
            var names = (Dictionary<string, object>)_h.Get("/api/device-name")["names"];
            Assert.Equal("Caja 1", names[dev]);
            Assert.Equal("device", _h.Post("/api/device-name", "{\"deviceId\":\"a\\\"b\",\"name\":\"x\"}")["error"]);
        }

        // A voice settings change needs a confirm token bound to key and value; keys outside
        // the voice list, a wrong token, and a non-owner from the LAN are refused.
        [Fact]
        public void Settings_toggle_needs_a_confirmation_and_an_owner()
        {
            Reply ask = _h.Post("/api/settings-toggle", new { key = "autoClsEnabled", value = true });
            Assert.Equal("confirm", ask["need"]);
            Assert.Equal("token", _h.Post("/api/settings-toggle", new { key = "autoClsEnabled", value = false, confirmToken = ask["confirmToken"] })["error"]);
            Assert.Equal(true, _h.Post("/api/settings-toggle", new { key = "autoClsEnabled", value = true, confirmToken = ask["confirmToken"] })["done"]);
            Assert.Contains("\"autoClsEnabled\"", File.ReadAllText(Path.Combine(_h.Data, "store", "ind-toggle-log.jsonl")));
            Reply voiceOnly = _h.Post("/api/settings-toggle", new { key = "restockOn", value = true });
            Assert.Equal("go_settings", _h.Post("/api/settings-toggle", new { key = "restockOn", value = true, confirmToken = voiceOnly["confirmToken"] })["error"]);
            Assert.Equal("not_allowed", _h.Post("/api/settings-toggle", new { key = "shopName", value = "x" })["error"]);
            Assert.Equal(405, _h.Get("/api/settings-toggle").Code);
            Reply ind = _h.Get("/api/ind-defaults");
            Assert.Equal(true, ind["ok"]);
            Assert.Equal("retail", ind["ind"]);
            using (var ip = new InProc(d => File.WriteAllText(Path.Combine(d, "users.json"), StartsHost.Users)))
            {
                Assert.Equal("perm", StartsHost.Lan(ip, "POST", "/api/settings-toggle", "{\"key\":\"restockOn\",\"value\":true}", "caja")["error"]);
                Assert.Equal("host_only", StartsHost.Lan(ip, "GET", "/api/ind-defaults")["error"]);
            }
        }
    }

    [Collection("starts-host")]
    public class RemoteAssistTests
    {
        readonly PosProc _h;
        public RemoteAssistTests(StartsHost h) { _h = h.P; }

        static Dictionary<string, string> As(string user) { return new Dictionary<string, string> { { "X-Torrelor-User", user } }; }

        // Remote assist: who may ask (the owner, or a user whose pack allows remoteAssist), the device
        // number's shape, and the token: the till has no registration key, and the licence cloud it
        // would register with is never reached (test mode lets only a loopback cloud be called).
        [Fact]
        public void Remote_assist_token_stops_at_the_unreached_licence_cloud()
        {
            Assert.Equal(true, _h.Post("/api/remote-assist", new { op = "can" }, As("jefe"))["can"]);
            Assert.Equal(true, _h.Post("/api/remote-assist", new { op = "can" }, As("ana"))["can"]);
            Assert.Equal(false, _h.Post("/api/remote-assist", new { op = "can" }, As("caja"))["can"]);
            Assert.Equal("perm", _h.Post("/api/remote-assist", new { op = "token", rdev = "123456789" }, As("caja"))["error"]);
            Assert.Equal("rdev", _h.Post("/api/remote-assist", new { op = "token", rdev = "012345678" }, As("jefe"))["error"]);
            Assert.Equal("no_reg", _h.Post("/api/remote-assist", new { op = "token", rdev = "123456789" }, As("jefe"))["error"]);
            Assert.Equal("op", _h.Post("/api/remote-assist", new { op = "start" }, As("jefe"))["error"]);
            Assert.Equal(405, _h.Get("/api/remote-assist").Code);
            using (var ip = new InProc())
                Assert.Equal("host_only", StartsHost.Lan(ip, "POST", "/api/remote-assist", "{\"op\":\"can\"}")["error"]);
        }
    }

    [Collection("starts-host")]
    public class BackupTests
    {
        readonly PosProc _h;
        public BackupTests(StartsHost h) { _h = h.P; }

        // The daily agent writes today's shop zip (shop, store modules, device id); the ui-rpc
        // export writes a zip where asked (zip only), and the zip import restores from it after a
        // before-restore copy; a missing file is refused.
        [Fact]
        public void Daily_agent_and_zip_export_and_import()
        {
            string daily = Path.Combine(_h.Data, "backups", "TORRELOR-shop-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip");
            UiTill.WaitFile(daily, "shop.json", 60000);
            using (ZipArchive z = ZipFile.OpenRead(daily))
            {
                string[] names = z.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("shop.json", names);
                Assert.Contains("store/sales.json", names);
                Assert.Contains("store/invoices.json", names);
                Assert.Contains("users.json", names);
                Assert.Contains("device-id.txt", names);
            }
            // The Verifactu settings the gateway and the host write go with the zip.
            string vf = Path.Combine(_h.Data, "verifactu");
            string[] vfNames = { "config.json", "cert.pfx", "start.json" };
            Directory.CreateDirectory(vf);
            foreach (string f in vfNames) File.WriteAllText(Path.Combine(vf, f), "{}");
            string dest = Path.Combine(_h.Root, "out", "export.zip");
            Reply ex = _h.Post("/api/ui-rpc?op=export-shop", dest);
            Assert.Equal(true, ex["ok"]);
            using (ZipArchive z = ZipFile.OpenRead(dest))
                foreach (string f in vfNames) Assert.Contains("verifactu/" + f, z.Entries.Select(e => e.FullName));
            Directory.Delete(vf, true);
            Assert.Equal("zip only", _h.Post("/api/ui-rpc?op=export-shop", Path.Combine(_h.Root, "out", "x.json"))["error"]);
            Assert.Equal("missing", _h.Post("/api/ui-rpc?op=import-shop", Path.Combine(_h.Root, "out", "none.zip"))["error"]);
            Assert.Equal(true, _h.Post("/api/ui-rpc?op=import-shop-zipdev", dest)["ok"]);
            Assert.Contains(Directory.GetFiles(Path.Combine(_h.Data, "backups")), f => Path.GetFileName(f).StartsWith("TORRELOR-before-restore-"));
            Assert.True(File.Exists(Path.Combine(_h.Data, "restore-mark.json")));
            foreach (string f in vfNames) Assert.True(File.Exists(Path.Combine(vf, f)), f);
        }
    }
}

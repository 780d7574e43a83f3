/*
 * Checks the update and licence routes of a till in test mode, and of a till whose licence code
 * does not verify. UpdateTests and LicenceTests share the "host" collection's process through _h.
 * The update test also starts an InProc host and calls its handlers inside the process, reading
 * reply fields by reflection. It removes UpdatePkg.Root when it ends. LicenceGateTests starts its
 * own PosProc, seeds it with a licence file and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SyraLor.Tests
{
    [Collection("host")]
    public class UpdateTests
    {
        readonly PosProc _h;
        public UpdateTests(SharedHost h) { _h = h.P; }

        // A test till takes no updates: every /api/update/* route answers test_mode.
        // Behind that stop, in this process, the package folder serves what it holds.
        [Fact]
        public void Test_till_refuses_updates_and_the_package_folder_serves_behind_it()
        {
            // The GET routes refuse in the JSON error field, while feed-check and approve refuse
            // with HTTP 403.
            foreach (string p in new[] { "/api/update/info", "/api/update/file?kind=phone", "/api/update/feed" })
                Assert.Equal("test_mode", _h.Get(p)["error"]);
            foreach (string p in new[] { "/api/update/feed-check", "/api/update/approve" })
                Assert.Equal(403, _h.Post(p, "{}").Code);

            // The folder is taken before the import so the finally block can delete whatever was
            // written there, even after a failed assert.
            string root = UpdatePkg.Root;
            try
            {
                using (var h = new InProc())
                {
                    Assert.Equal("no_package", h.Local("GET", "/api/update/file?kind=phone")["error"]);
                    // Random(7) gives the same 4096 bytes on every run, which fixes the range sums
                    // below.
                    byte[] apk = new byte[4096];
                    new Random(7).NextBytes(apk);
                    string f = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".apk");
                    File.WriteAllBytes(f, apk);
                    string err;
                    // Imports the file as a phone package with version code 210. A null result
                    // would mean refusal, with the reason in err.
                    Assert.NotNull(UpdatePkg.ImportVerified(f, "phone", "2.1.0", 210, "", "", "", "", "", "import", out err));

                    var phone = (Dictionary<string, object>)((Dictionary<string, object>)h.Local("GET", "/api/update/info")["items"])["phone"];
                    Assert.Equal(210, phone["versionCode"]);
                    Assert.Equal(Hex(SHA256.Create().ComputeHash(apk)), phone["sha256"]);
                    // The file goes out from disk (the TCP writer streams FilePath): whole, or from a range.
                    object whole = FileOf(h, null);
                    Assert.Equal(apk, File.ReadAllBytes((string)Field(whole, "FilePath")));
                    Assert.Equal(4096L, Field(whole, "FileCount"));
                    // bytes=4000- gives code 206, offset 4000 and count 4096−4000 = 96.
                    object tail = FileOf(h, "bytes=4000-");
                    Assert.Equal(206, Field(tail, "Code"));
                    Assert.Equal(4000L, Field(tail, "FileOffset"));
                    Assert.Equal(96L, Field(tail, "FileCount"));
                    // A start of 5000 lies past the 4096-byte file, so the reply is 416.
                    Assert.Equal(416, Field(FileOf(h, "bytes=5000-"), "Code"));
                    Assert.Equal("no_package", h.Local("GET", "/api/update/file?kind=s60")["error"]);
                    Assert.Equal("kind", h.Local("GET", "/api/update/file?kind=nope")["error"]);
                    Assert.Equal(405, h.Local("POST", "/api/update/info", "{}").Code);

                    File.WriteAllBytes(f, apk);
                    // An app import needs a version code; the feed has no newer desktop setup to approve.
                    Assert.Null(UpdatePkg.ImportVerified(f, "v3", "1.0", 0, "", "", "", "", "", "import", out err));
                    Assert.Equal("version", err);
                    File.Delete(f);
                    Assert.Equal("3.9.558.73", h.Local("GET", "/api/update/feed")["current"]);
                    Assert.Equal("hub", h.Local("POST", "/api/update/feed-check", "{}")["role"]);
                    Assert.Equal("no_update", h.Local("POST", "/api/update/approve", "{}")["error"]);
                }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }

        /// <summary>
        /// Builds the request and sets its Range field by reflection. It then calls UpdateFileRes
        /// directly so the reply's FilePath, offset and count can be read. A null range asks for
        /// the whole file.
        /// </summary>
        static object FileOf(InProc h, string range)
        {
            object req = h.Req("GET", "/api/update/file?kind=phone");
            req.GetType().GetField("Range").SetValue(req, range);
            return h.Call("UpdateFileRes", req);
        }

        /// <summary>
        /// Reads a public field and falls back to a property of the same name.
        /// </summary>
        static object Field(object o, string name)
        {
            var t = o.GetType();
            var f = t.GetField(name);
            return f != null ? f.GetValue(o) : t.GetProperty(name).GetValue(o);
        }

        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    }

    [Collection("host")]
    public class LicenceTests
    {
        readonly PosProc _h;
        public LicenceTests(SharedHost h) { _h = h.P; }

        // A code that cannot be verified is no licence; issuing is never done here; the
        // clock, the refresh and the remote-days routes answer a till without a licence.
        [Fact]
        public void Licence_routes_refuse_what_cannot_be_verified()
        {
            // A code that fails verification answers ok false with the reason "bad" instead of an
            // HTTP error; a GET on parse gets 405.
            Reply p = _h.Post("/api/license/parse", new { code = "ABCD-EFGH-IJKL", machine = "12345678" });
            Assert.Equal(false, p["ok"]);
            Assert.Equal("bad", p["reason"]);
            Assert.Equal(405, _h.Get("/api/license/parse").Code);

            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), _h.Get("/api/license/clock")["ymd"]);
            Reply rf = _h.Get("/api/license/refresh");
            Assert.Equal(false, rf["known"]);
            Assert.Equal(false, rf["licOk"]);
            Assert.Equal("test_mode", _h.Get("/api/license/remote")["error"]);
            Assert.Equal("use_issuer_apk", _h.Get("/api/license/issue")["error"]);
            // Issuing is refused both ways: the GET names use_issuer_apk, and the POST gets 403.
            Assert.Equal(403, _h.Post("/api/license/issue", new { machine = "12345678" }).Code);
        }

        [Fact]
        public void Phone_licence_codes_need_a_machine_number()
        {
            // Without m the reply is the error "m". With m=12345678 there are no codes, and the
            // machine comes back as 8 characters.
            Assert.Equal("m", _h.Get("/api/phone-lic")["error"]);
            Reply r = _h.Get("/api/phone-lic?m=12345678");
            Assert.Empty((object[])r["codes"]);
            Assert.Equal(8, ((string)r["machine"]).Length);
            Assert.Equal("host", _h.Get("/api/phone-lic?list=1")["role"]);
            Assert.Equal("bad", _h.Post("/api/phone-lic", new { code = "x" })["error"]);
        }
    }

    /// <summary>
    /// A till whose licence file holds a code that does not verify: the licence gate refuses every
    /// licensed route (license_bad), while health, info and the licence routes still answer.
    /// </summary>
    public class LicenceGateTests
    {
        [Fact]
        public void Unverifiable_licence_closes_the_licensed_routes()
        {
            // The seed callback writes hub_license.json into the host's data folder before the
            // host answers requests.
            using (var p = new PosProc(seed: d => File.WriteAllText(Path.Combine(d, "hub_license.json"),
                "{\"v\":1,\"code\":\"ABCD-EFGH-IJKL-MNOP\",\"slave\":\"\"}")))
            {
                Reply rf = p.Get("/api/license/refresh");
                // known is true because a licence file exists; licOk stays false because its code
                // does not verify.
                Assert.Equal(true, rf["known"]);
                Assert.Equal(false, rf["licOk"]);
                Assert.Equal("license_bad", ((Dictionary<string, object>)p.Get("/api/info")["hostLicense"])["gate"]);
                Assert.Equal(200, p.Get("/api/health").Code);

                Assert.Equal("license_bad", p.Post("/api/print-label", new { product = new { name = "Pan" } })["error"]);
                Assert.Equal("license_bad", p.Post("/api/print-ticket", PrintTests.Ticket)["error"]);
                Assert.Equal("license_bad", p.Get("/api/report-stats")["error"]);
                Assert.Equal("license_bad", p.Get("/api/food/state")["error"]);
                // Routes that check the gate themselves: member codes and product codes.
                Assert.Equal("license_bad", p.Get("/api/ycode")["error"]);
                Assert.Equal("license_bad", p.Post("/api/product-codes", new { id = 1 })["error"]);
                // This licensed route refuses with HTTP 403 instead of the license_bad error.
                Assert.Equal(403, p.Get("/api/recent-sales").Code);
                // Outside the licensed routes: printers list and the AI settings.
                Assert.Equal(200, p.Get("/api/printers").Code);
                Assert.Equal(200, p.Get("/api/torrelor-ai?kind=status").Code);
            }
        }
    }
}

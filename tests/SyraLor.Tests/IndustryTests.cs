using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// Jobs behind the licence's industry (supermarket merma and config, claw machines, wholesale)
    /// and behind the import package's signature: the host refuses them, then the code behind the
    /// gate runs in this process on the same shop data.
    /// </summary>
    [Collection("stock")]
    public class IndustryTests
    {
        readonly PosProc _h;
        public IndustryTests(StockHost h) { _h = h.P; }

        static Dictionary<string, object> Parse(InProc ip, string json) { return (Dictionary<string, object>)ip.Call("WsParse", json); }
        static Reply Res(object r) { return InProc.Res(r); }

        // Merma: a till whose licence on record does not verify is refused before anything
        // else, a retail till by its industry; behind the gate a write-off takes stock off once,
        // shows in today's list, and is undone.
        [Fact]
        public void Merma_refused_then_write_off_and_undo()
        {
            using (var bad = new InProc(d => File.WriteAllText(Path.Combine(d, "hub_license.json"), "{\"code\":\"NOT-A-LICENCE\"}")))
            {
                Reply r = bad.Local("GET", "/api/merma?op=cfg");
                Assert.Equal(403, r.Code);
                Assert.Equal("license_bad", r["error"]);
            }
            Assert.Equal("not_supermarket", _h.Get("/api/merma?op=cfg")["error"]);
            Assert.Equal(404, _h.Post("/api/merma", "{\"op\":\"add\"}").Code);
            using (var ip = new InProc(StockHost.Seed))
            {
                object who = ip.Call("MermaWhoOf", ip.Req("GET", "/api/merma"), true, "", "pc", "");
                string add = "{\"uid\":\"mm-t0001\",\"barcode\":\"8410000000062\",\"qty\":3,\"reason\":\"exp\"}";
                Reply a = Stk.Ok(Res(ip.Call("MermaAdd", Parse(ip, add), who)));
                var rec = Stk.O(a["rec"]);
                Assert.Equal(8.0, Stk.D(rec["before"]));
                Assert.Equal(5.0, Stk.D(rec["after"]));
                Assert.Equal(true, Res(ip.Call("MermaAdd", Parse(ip, add), who))["dup"]);
                Assert.Equal("reason", Res(ip.Call("MermaAdd", Parse(ip, add.Replace("exp", "x").Replace("t0001", "t0002")), who))["error"]);
                Assert.Equal("qty_int", Res(ip.Call("MermaAdd", Parse(ip, add.Replace("3", "1.5").Replace("t0001", "t0003")), who))["error"]);
                Assert.Contains(Stk.A(Res(ip.Call("MermaToday", ip.Req("GET", "/api/merma?op=today"), who))["rows"]),
                    o => (string)Stk.O(o)["uid"] == "mm-t0001");
                Stk.Ok(Res(ip.Call("MermaUndo", Parse(ip, "{\"uid\":\"mm-t0001\"}"), who)));
                Assert.Equal(8.0, Stk.D(Stk.O(Res(ip.Call("MermaProd", ip.Req("GET", "/api/merma?op=prod&barcode=8410000000062"), who))["p"])["stock"]));
            }
        }

        // The supermarket config is refused on a retail till; behind the gate it is saved
        // under a rev, a write from an older rev is refused, and a read with the current rev is "same".
        [Fact]
        public void Supermarket_config_refused_then_saved_by_rev()
        {
            Assert.Equal("not_supermarket", _h.Get("/api/sm-config")["error"]);
            using (var ip = new InProc())
            {
                Reply g = Res(ip.Call("SmCfgGet", ip.Req("GET", "/api/sm-config")));
                Assert.Equal(0, g["rev"]);
                Reply p = Res(ip.Call("SmCfgPost", ip.Req("POST", "/api/sm-config", "{\"rev\":0,\"cfg\":{\"scale\":{\"prefix\":\"21\"}}}")));
                Assert.Equal(1, Stk.Ok(p)["rev"]);
                Reply stale = Res(ip.Call("SmCfgPost", ip.Req("POST", "/api/sm-config", "{\"rev\":0,\"cfg\":{\"scale\":{}}}")));
                Assert.Equal(409, stale.Code);
                Assert.Equal("21", Stk.O(Stk.O(stale["cfg"])["scale"])["prefix"]);
                Assert.Equal(true, Res(ip.Call("SmCfgGet", ip.Req("GET", "/api/sm-config?rev=1")))["same"]);
                Assert.Equal("bad_body", Res(ip.Call("SmCfgPost", ip.Req("POST", "/api/sm-config", "[1]")))["error"]);
            }
        }

        // Claw machines are refused on a retail till; behind the gate a machine is made,
        // stocked from the shop, a prize leaves it (shop stock down), and coins bought on an
        // account can be taken up to the balance.
        [Fact]
        public void Claw_refused_then_machine_stock_prize_and_coins()
        {
            Assert.Equal("not_claw", _h.Get("/api/claw/state")["error"]);
            Assert.Equal(404, _h.Post("/api/claw/machine", "{\"m\":{}}").Code);
            using (var ip = new InProc(StockHost.Seed))
            {
                Func<string, Dictionary<string, object>> P = j => (Dictionary<string, object>)typeof(HttpHost).Assembly
                    .GetType("SyraLor.MiniJson").GetMethod("Parse").Invoke(null, new object[] { j });
                Assert.Equal(true, ip.Call("ClawLoadLocked"));
                Reply m = Stk.Ok(Res(ip.Call("ClawMachinePostLocked", P("{\"uid\":\"cm-1\",\"m\":{\"no\":\"1\",\"name\":\"Osos\"}}"))));
                Assert.Equal("M01", Stk.O(m["m"])["id"]);
                Assert.Equal("dup_no", Res(ip.Call("ClawMachinePostLocked", P("{\"m\":{\"no\":\"1\",\"name\":\"Otra\"}}")))["error"]);
                Stk.Ok(Res(ip.Call("ClawTrLocked", P("{\"uid\":\"ctr-1\",\"from\":\"WH\",\"to\":\"M01\",\"lines\":[{\"pid\":\"7\",\"qty\":3}]}"))));
                Assert.Equal("short", Res(ip.Call("ClawTrLocked", P("{\"uid\":\"ctr-2\",\"from\":\"WH\",\"to\":\"M01\",\"lines\":[{\"pid\":\"7\",\"qty\":10}]}")))["error"]);
                Stk.Ok(Res(ip.Call("ClawPrizeLocked", P("{\"uid\":\"cjp-1\",\"mid\":\"M01\",\"pid\":\"7\",\"qty\":1}"))));
                Assert.Equal(11.0, Stk.D(Stk.O(Stk.A(ip.Local("GET", "/api/products?q=8410000000079")["products"])[0])["stockShop"]));
                Stk.Ok(Res(ip.Call("ClawCoinSaleLocked", P("{\"uid\":\"ccs-1\",\"eur\":10,\"coins\":10,\"cust\":\"C1\",\"give\":\"acct\"}"))));
                Assert.Equal("short_coin", Res(ip.Call("ClawTakeLocked", P("{\"uid\":\"cct-1\",\"cust\":\"C1\",\"qty\":15}")))["error"]);
                Assert.Equal(6.0, Stk.D(Stk.Ok(Res(ip.Call("ClawTakeLocked", P("{\"uid\":\"cct-2\",\"cust\":\"C1\",\"qty\":4}"))))["coins"]));
                Reply st = Stk.Ok(Res(ip.Call("ClawStateLocked")));
                Assert.Contains("\"M01\"", st.Text);
            }
        }

        // Wholesale: behind IsWholesale, a quote gets a PR number that a resend keeps, a shared
        // delivery note is stored and listed, and the debt list answers.
        [Fact]
        public void Wholesale_quotes_shares_and_debt_behind_the_gate()
        {
            Assert.Equal(404, _h.Post("/api/wh-quotes", "{\"uid\":\"q1\"}").Code);
            using (var ip = new InProc(StockHost.Seed))
            {
                string q = "{\"uid\":\"wq-t1\",\"updMs\":1,\"items\":[{\"barcode\":\"8410000000031\",\"qty\":10,\"price\":0.8}]}";
                Reply a = Stk.Ok(Res(ip.Call("WhQuotesPost", ip.Req("POST", "/api/wh-quotes", q))));
                string no = (string)Stk.O(Stk.A(a["items"])[0])["no"];
                Assert.StartsWith("PR", no);
                Reply again = Stk.Ok(Res(ip.Call("WhQuotesPost", ip.Req("POST", "/api/wh-quotes", q.Replace("\"updMs\":1", "\"updMs\":2")))));
                Assert.Equal(no, Stk.O(Stk.A(again["items"])[0])["no"]);
                Assert.Equal("empty", Res(ip.Call("WhQuotesPost", ip.Req("POST", "/api/wh-quotes", "{}")))["error"]);
                Assert.Equal(true, Res(ip.Call("WhQuotesGet", ip.Req("GET", "/api/wh-quotes?rev=2")))["same"]);

                Stk.Ok(Res(ip.Call("WhSharePost", ip.Req("POST", "/api/wh-share", "{\"uid\":\"ws-t1\",\"ticket\":\"AL-000001\",\"sale\":{}}"))));
                Assert.Equal("uid", Res(ip.Call("WhSharePost", ip.Req("POST", "/api/wh-share", "{\"ticket\":\"x\"}")))["error"]);
                Assert.Equal("ws-t1", Stk.O(Stk.Ok(Res(ip.Call("WhShareGet", ip.Req("GET", "/api/wh-share?uid=ws-t1"))))["share"])["uid"]);

                ip.Call("WhDebtWarm");
                Stk.Ok(Res(ip.Call("HandleWhDebt", "GET", ip.Req("GET", "/api/wh-debt?op=list"))));
                Assert.Equal("op", Res(ip.Call("HandleWhDebt", "GET", ip.Req("GET", "/api/wh-debt?op=x")))["error"]);
            }
        }

        // Behind the signature: the package's plan (what an import would do) is worked out
        // from its files: one supplier known by name, one new; one new product, one already in the
        // shop (to update), one without a barcode (skipped), one extra code already taken.
        [Fact]
        public void Bohao_package_plan_behind_the_signature()
        {
            using (var ip = new InProc(StockHost.Seed))
            {
                string f = Path.Combine(ip.Data, "pkg.zip");
                File.WriteAllBytes(f, BohaoPkg.Package("phone"));
                Type pkgT = typeof(HttpHost).Assembly.GetType("SyraLor.BhPkg");
                object pk = pkgT.GetMethod("Open").Invoke(null, new object[] { f, new byte[0], null });
                Assert.Equal("sig", pkgT.GetField("Error").GetValue(pk));
                string planText = (string)ip.Call("BhPlan", pk);
                var plan = Stk.O(PosProc.Json.DeserializeObject(planText));
                Assert.Equal(1, Stk.O(plan["sup"])["new"]);
                Assert.Equal(1, Stk.O(plan["sup"])["existing"]);
                var prod = Stk.O(plan["prod"]);
                Assert.Equal(3, prod["total"]);
                Assert.Equal(1, prod["new"]);
                Assert.True(1 == (int)prod["existing"] && 1 == (int)prod["skip"], planText);
                Assert.Equal(1, prod["codeTaken"]);
            }
        }

        // Industry settings: the industry on record (supermarket) is no longer the licence's
        // (it does not verify: retail), so the settings the supermarket gave are frozen and the
        // state shows the values in force.
        [Fact]
        public void Industry_change_freezes_the_settings_it_gave()
        {
            using (var ip = new InProc(d =>
            {
                File.WriteAllText(Path.Combine(d, "hub_license.json"), "{\"code\":\"NOT-A-LICENCE\"}");
                Directory.CreateDirectory(Path.Combine(d, "store"));
                File.WriteAllText(Path.Combine(d, "store", "ind-defaults.json"), "{\"v\":1,\"mode\":\"new\",\"ind\":\"supermarket\",\"wizardDone\":true}");
            }))
            {
                Reply st = ip.Local("GET", "/api/ind-defaults");
                Assert.Equal("retail", st["ind"]);
                Assert.Equal(9, Stk.O(st["fixed"])["priceTail"]);
                Assert.Equal(true, Stk.O(st["fixed"])["palOn"]);
                Assert.Equal(9, Stk.O(st["eff"])["priceTail"]);
                Assert.Equal(true, Stk.O(st["eff"])["palOn"]);
            }
        }

        // Before any user is set up, a paired till (not this machine) may use the outbound and
        // merma screens as owner.
        [Fact]
        public void Paired_till_before_users_exist_counts_as_owner()
        {
            using (var ip = new InProc(d => { StockHost.Seed(d); File.Delete(Path.Combine(d, "users.json")); }))
            {
                object req = ip.Req("GET", "/api/outbound");
                Stk.Ok(Res(ip.Call("TryOutboundRoute", req, "/api/outbound", "GET", false, "dev-t1", "", "phone")));
                object who = ip.Call("MermaWhoOf", req, false, "", "phone", "dev-t1");
                Assert.Equal(true, who.GetType().GetField("All").GetValue(who));
            }
        }
    }
}

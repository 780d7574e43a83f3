using System;
using System.Linq;
using Xunit;

namespace SyraLor.Tests
{
    // Loyalty points, member balance, credit and reservations, member codes, memos, layout.
    [Collection("sales-shop")]
    public class LoyaltyTests
    {
        readonly PosProc _h;
        public LoyaltyTests(SalesShopHost h) { _h = h.P; }

        void Sell(string uid, int cid, double total, string pay)
        {
            _h.Post("/api/ingest", new { sales = new[] { new { uid, ticket_number = uid.ToUpperInvariant(), created_at = Sj.Now(), total, payment_method = pay, customer_id = cid,
                items = new[] { new { product_id = 30, barcode = "8440000000030", quantity = 1, price = total, subtotal = total } } } } });
        }

        static object Cust(Reply state, int cid)
        {
            return Sj.A(state["customers"]).Select(Sj.D).FirstOrDefault(c => (int)c["id"] == cid);
        }

        [Fact]
        public void Points_earned_by_a_customer_sale_are_redeemed_once_per_request()
        {
            Reply on = _h.Post("/api/loyalty", new { op = "settings", settings = new { on = true, eurPerPt = 1, redeemPts = 10, redeemEur = 1, minPts = 10 } });
            Assert.Equal(true, Sj.D(on["settings"])["on"]);
            Sell("loy-u1", 501, 25, "Efectivo");
            Reply st = Sj.Until(() => _h.Get("/api/loyalty"), r => Cust(r, 501) != null);
            Assert.Equal(25, Sj.D(Cust(st, 501))["points"]);

            Reply red = _h.Post("/api/loyalty", new { op = "redeem", cid = 501, units = 2, req = "loy-req-01" });
            Assert.Equal(20, red["pts"]);
            Assert.Equal(5, red["bal"]);
            Assert.Equal(red.Text, _h.Post("/api/loyalty", new { op = "redeem", cid = 501, units = 2, req = "loy-req-01" }).Text);
            Assert.Equal("points", _h.Post("/api/loyalty", new { op = "redeem", cid = 501, units = 1 })["error"]);
            Assert.Contains(Sj.A(_h.Get("/api/loyalty?op=log&cid=501")["log"]), l => (string)Sj.D(l)["kind"] == "redeem");
            Assert.Equal("op", _h.Post("/api/loyalty", new { op = "nope" })["error"]);
            Assert.Equal("args", _h.Post("/api/loyalty", new { op = "redeem", cid = 0, units = 1 })["error"]);
        }

        [Fact]
        public void Member_balance_needs_the_owner_and_grows_with_sales()
        {
            var set = new { balOn = true, rate = 5, agree = true, rsvDays = 3 };
            Assert.Equal("owner", _h.Post("/api/memweb", new { op = "settings", user = "dueno", pass = "bad", set })["error"]);
            Assert.Equal(true, Sj.D(_h.Post("/api/memweb", new { op = "settings", user = "dueno", pass = "1234", set })["set"])["balOn"]);
            Sell("mw-u1", 502, 40, "Efectivo");
            Reply c = Sj.Until(() => _h.Get("/api/memweb?op=cust&cid=502"), r => Sj.N(r["bal"]) > 0);
            Assert.Equal(2.0, Sj.N(c["bal"]));
            // Low margin below the rate asked for, a percent: 5 % is under 10 %, 20 % only under 25 %.
            _h.Post("/api/product-add", new { barcode = "8460000000051", name = "Margen Cinco", price = 10, cost = 9.5 });
            _h.Post("/api/product-add", new { barcode = "8460000000202", name = "Margen Veinte", price = 10, cost = 8 });
            Func<int, string[]> low = rate => Sj.A(_h.Get("/api/memweb?op=lowmargin&rate=" + rate)["list"]).Select(p => (string)Sj.D(p)["bc"]).ToArray();
            Assert.Contains("8460000000051", low(10));
            Assert.DoesNotContain("8460000000202", low(10));
            Assert.Contains("8460000000202", low(25));
            Assert.Equal("json", _h.Post("/api/memweb", "not json")["error"]);
            Assert.Equal("op", _h.Post("/api/memweb", new { op = "nope" })["error"]);
        }

        [Fact]
        public void Credit_debt_is_paid_without_overpaying_and_a_reservation_closes_once()
        {
            Assert.Equal(true, _h.Post("/api/rsv-credit", new { op = "sw", on = true })["on"]);
            Sell("cr-u1", 503, 30, "Credito");
            Sj.Until(() => _h.Get("/api/rsv-credit"), r => Sj.A(r["crs"]).Any(x => (string)Sj.D(x)["uid"] == "cr-u1"));
            Assert.Equal(20.0, Sj.N(_h.Post("/api/rsv-credit", new { op = "pay", uid = "cr-pay-01", cid = 503, amt = 10, method = "Efectivo" })["debt"]));
            Reply over = _h.Post("/api/rsv-credit", new { op = "pay", uid = "cr-pay-02", cid = 503, amt = 50, method = "Efectivo" });
            Assert.Equal("over", over["error"]);
            Assert.Equal("method", _h.Post("/api/rsv-credit", new { op = "pay", uid = "cr-pay-03", cid = 503, amt = 1, method = "Bitcoin" })["error"]);

            var items = new[] { new { pid = 30, bc = "8440000000030", nm = "Cafe Socio", q = 2, pr = 3.0 } };
            Assert.Equal("open", Sj.D(_h.Post("/api/rsv-credit", new { op = "rsvAdd", uid = "cr-rsv-01", cid = 503, items })["rsv"])["st"]);
            Assert.Equal("cancel", Sj.D(_h.Post("/api/rsv-credit", new { op = "rsvCancel", uid = "cr-rsv-01" })["rsv"])["st"]);
            Assert.Equal("cancel", _h.Post("/api/rsv-credit", new { op = "rsvTake", uid = "cr-rsv-01" })["error"]);
            Assert.Equal("items", _h.Post("/api/rsv-credit", new { op = "rsvAdd", uid = "cr-rsv-02", cid = 503, items = new object[0] })["error"]);
        }

        // The member-code cloud is not reachable here: codes are checked for form and age, a
        // number that is a product's barcode is refused, and a join is kept locally, unlinked.
        [Fact]
        public void Member_codes_are_checked_locally_and_a_join_waits_for_the_cloud()
        {
            Assert.Equal(true, _h.Get("/api/ycode")["ok"]);
            Assert.Equal("format", _h.Post("/api/ycode", new { op = "who", code = "YC2SHORT" })["error"]);
            Assert.Equal("expired", _h.Post("/api/ycode", new { op = "who", code = "YC2" + new string('A', 26) + "000001" + new string('A', 103) })["error"]);
            Assert.Equal("nformat", _h.Post("/api/ycode", new { op = "num", num = "12a456" })["error"]);
            Assert.Equal("product", _h.Post("/api/ycode", new { op = "num", num = "654 321" })["error"]);
            Assert.Equal("net", _h.Post("/api/ycode", new { op = "num", num = "111222" })["error"]);
            Reply join = _h.Post("/api/ycode", new { op = "join", yid = new string('B', 26), jt = "jt-1", name = "Socia Nueva" });
            Assert.Equal(false, join["linked"]);
            Assert.Equal("net", join["error"]);
            Assert.True((int)join["cid"] > 0);
            Assert.Equal("yid", _h.Post("/api/ycode", new { op = "join", yid = "short", jt = "x" })["error"]);
        }

        [Fact]
        public void Memos_merge_by_time_and_a_deletion_outlives_an_older_copy()
        {
            var n = Sj.D(Sj.A(_h.Post("/api/memos", new { notes = new[] { new { id = "memo-1", text = "Pedir pan" } } })["notes"]).Single(x => (string)Sj.D(x)["id"] == "memo-1"));
            Assert.Equal("Pedir pan", n["text"]);
            _h.Post("/api/memos", new { gone = new[] { new { id = "memo-1" } } });
            Reply back = _h.Post("/api/memos", new { notes = new[] { new { id = "memo-1", text = "copia vieja", ts = 1000 } } });
            Assert.DoesNotContain(Sj.A(back["notes"]), x => (string)Sj.D(x)["id"] == "memo-1");
            Assert.Equal(true, _h.Get("/api/memos?rev=" + back["rev"])["unchanged"]);
            Assert.Equal("bad json", _h.Post("/api/memos", "[1,")["error"]);
        }

        [Fact]
        public void Yigo_layout_is_stored_and_answered_by_revision()
        {
            string rev = (string)_h.Post("/api/yigo-layout", new { layout = new { cols = 3, items = new[] { 30, 31 } } })["rev"];
            Reply got = _h.Get("/api/yigo-layout");
            Assert.Equal(rev, got["rev"]);
            Assert.Equal(3, Sj.D(got["layout"])["cols"]);
            Assert.Equal(true, _h.Get("/api/yigo-layout?rev=" + rev)["same"]);
            Assert.Equal("empty", _h.Post("/api/yigo-layout", new byte[0])["error"]);
        }
    }
}

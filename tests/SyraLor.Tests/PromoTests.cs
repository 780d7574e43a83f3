/*
 * Exercises promotion price sheets, their coupon slips, gift-voucher tiers and price alerts on the
 * host shared by the "sales-shop" collection. Sheets, slips and alert entries made by one test
 * stay on that host for the others. Each test therefore uses its own barcodes, product ids and
 * sale names. Later lookups find rows by sheet code or alert key.
 */
using System.Linq;
using Xunit;

namespace SyraLor.Tests
{
    // Promotions, coupons, gift vouchers and price alerts.
    [Collection("sales-shop")]
    public class PromoTests
    {
        readonly PosProc _h;
        public PromoTests(SalesShopHost h) { _h = h.P; }

        [Fact]
        public void Promo_sheet_prices_its_items_and_its_coupon_is_used_once()
        {
            Reply made = _h.Post("/api/promo-prices", new { @new = true, items = new[] { new { barcode = "8430000000020", price = 0.45 } } });
            // The newest sheet is taken as the last one listed. Its code is how the later posts
            // reach it.
            var sheet = Sj.A(made["sheets"]).Select(Sj.D).Last();
            string code = (string)sheet["code"];
            var item = Sj.D(Sj.A(sheet["items"]).Single());
            Assert.Equal("Agua Promo", item["name"]);
            // Name and retail come from the catalogue row for the barcode, since the post gave
            // only the promotion price of 0.45.
            Assert.Equal(0.6, Sj.N(item["retail"]));

            Reply upd = _h.Post("/api/promo-prices", new { code, on = true, items = new[] { new { barcode = "8430000000020", price = 0.4 }, new { barcode = "8430000000021", price = 1.0 } } });
            var after = Sj.A(upd["sheets"]).Select(Sj.D).Single(s => (string)s["code"] == code);
            Assert.Equal(true, after["on"]);
            // Posting by code replaces the sheet's items. Barcode …20 at its new 0.4 plus …21
            // gives n = 2, not three.
            Assert.Equal(2, after["n"]);

            var slip = Sj.D(_h.Post("/api/promo-slips", new { issue = true, sheet = code, sale = "PR-T0001" })["slip"]);
            string sc = (string)slip["code"];
            Assert.Equal(false, slip["used"]);
            Assert.Equal(true, Sj.D(_h.Post("/api/promo-slips", new { use = true, code = sc })["slip"])["used"]);
            // Using a slip a second time is not refused; it answers with the slip still marked
            // used.
            Assert.Equal(true, Sj.D(_h.Post("/api/promo-slips", new { use = true, code = sc })["slip"])["used"]);
            Assert.Equal(sc, Sj.D(Sj.A(_h.Get("/api/promo-slips?sale=PR-T0001")["slips"]).Single())["code"]);
        }

        [Fact]
        public void Promo_posts_without_items_a_sheet_or_an_action_are_refused()
        {
            // The checks run in order. Without items the answer is items even for an unknown code;
            // with an empty items list the unknown code answers code.
            Assert.Equal("items", _h.Post("/api/promo-prices", new { code = "NOPE" })["error"]);
            Assert.Equal("code", _h.Post("/api/promo-prices", new { code = "NOPE", items = new object[0] })["error"]);
            Assert.Equal("empty", _h.Post("/api/promo-prices", new byte[0])["error"]);
            Assert.Equal("body", _h.Post("/api/promo-slips", new { x = 1 })["error"]);
            Assert.Equal("code", _h.Post("/api/promo-slips", new { use = true, code = "ZZZ" })["error"]);
            Assert.Equal("code", _h.Post("/api/promo-slips", new { issue = true, sheet = "X" })["error"]);
            Assert.Equal(405, _h.Send("PUT", "/api/vale-gift", new { on = true }).Code);
        }

        [Fact]
        public void Gift_voucher_tiers_are_kept_in_order_and_a_post_without_on_changes_nothing()
        {
            Reply set = _h.Post("/api/vale-gift", new { on = true, tiers = new[] { new { min = 100, amount = 12 }, new { min = 50, amount = 5 } } });
            // Tiers posted as 100 then 50 come back sorted by min ascending. The top-level amount
            // is the lowest tier's 5.
            Assert.Equal(new[] { 50.0, 100.0 }, Sj.A(set["tiers"]).Select(t => Sj.N(Sj.D(t)["min"])).ToArray());
            Assert.Equal(5.0, Sj.N(set["amount"]));
            // A post without on leaves the switch on and does not take min: the GET below still
            // reads the lowest tier's 50.
            Assert.Equal(true, _h.Post("/api/vale-gift", new { min = 1 })["on"]);
            Assert.Equal(50.0, Sj.N(_h.Get("/api/vale-gift")["min"]));
            Assert.Equal("empty", _h.Post("/api/vale-gift", new byte[0])["error"]);
        }

        [Fact]
        public void A_cost_rise_on_a_marked_up_product_sets_its_price_and_raises_a_label_alert()
        {
            Assert.Equal(true, _h.Post("/api/price-alerts", new { op = "palon", on = true })["palOn"]);
            // A markup of 50 is refused. A markup of 1.5 is taken and read back by mk=21.
            Assert.Equal("markup", _h.Post("/api/price-alerts", new { op = "markup", id = "21", markup = 50 })["error"]);
            _h.Post("/api/price-alerts", new { op = "markup", id = "21", markup = 1.5 });
            Assert.Equal(1.5, Sj.N(_h.Get("/api/price-alerts?mk=21")["markup"]));

            Reply ing = _h.Post("/api/ingest", new { products = new[] { new { id = 21, barcode = "8430000000021", name = "Pan Promo", cost = 1.2 } } });
            // At markup 1.5 the cost of 1.2 gives 1.80, yet the price set is 1.85. The product
            // read back carries the same 1.85.
            Assert.Equal(1.85, Sj.N(Sj.D(Sj.A(ing["markupRows"]).Single())["price"]));
            var alert = Sj.D(Sj.A(_h.Get("/api/price-alerts")["items"]).Single(i => (string)Sj.D(i)["key"] == "L:21"));
            Assert.Equal("up", alert["kind"]);
            Assert.Equal(1.85, Sj.N(_h.Get("/api/product?barcode=8430000000021")["price"]));
            Assert.Equal("tail", _h.Post("/api/price-alerts", new { op = "tail", tail = 7 })["error"]);

            // A cost fall queues a drop suggestion; a price edit with a cost rise keeps it.
            _h.Post("/api/ingest", new { products = new[] { new { id = 21, barcode = "8430000000021", name = "Pan Promo", cost = 1.0 } } });
            // After the cost falls to 1.0 a D:21 entry is listed.
            Assert.Contains(Sj.A(_h.Get("/api/price-alerts")["items"]), i => (string)Sj.D(i)["key"] == "D:21");
            _h.Post("/api/price-alerts", new { op = "markup", id = "21", markup = 1.5, oldPrice = 1.85, newPrice = 1.95, oldCost = 1.0, newCost = 1.3 });
            // The edit sent old and new price and cost with the cost rising, and D:21 is still
            // listed after it.
            Assert.Contains(Sj.A(_h.Get("/api/price-alerts")["items"]), i => (string)Sj.D(i)["key"] == "D:21");
        }

        [Fact]
        public void A_price_change_on_a_row_that_asks_for_no_alert_raises_none()
        {
            Assert.Equal(true, _h.Post("/api/price-alerts", new { op = "palon", on = true })["palOn"]);
            // With alerts on, a hand price marked noPal keeps 0.25 and adds no L:31 entry.
            _h.Post("/api/ingest", new { products = new[] { new { id = 31, barcode = "654321", name = "Chicle Suelto", price = 0.25, priceHand = true, noPal = true } } });
            Assert.Equal(0.25, Sj.N(_h.Get("/api/product?barcode=654321")["price"]));
            Assert.DoesNotContain(Sj.A(_h.Get("/api/price-alerts")["items"]), i => (string)Sj.D(i)["key"] == "L:31");
        }
    }
}

/*
 * Exercises the till's stock side over HTTP against one running host. StockHost starts that host
 * on seeded data files, and the "stock" collection hands the same host to every StockTests
 * instance, so all tests share its catalogue, suppliers, users and warehouse switch. Stk turns the
 * loosely typed JSON replies into numbers, dictionaries and arrays, checks ok replies and polls
 * endpoints whose answers are built in the background. Each test posts JSON bodies, then reads
 * products or lists back. Tests that move stock first read a baseline and compare against it,
 * because earlier tests may already have changed the shared data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// One host for the stock, warehouse, stocktake and import jobs: a shop with a catalogue, two
    /// suppliers, the warehouse switch on and an owner (password 1234) plus a cashier without cost
    /// or warehouse rights. Each test works on its own products.
    /// </summary>
    public sealed class StockHost : IDisposable
    {
        /// <summary>
        /// Started once per collection; Seed runs on the data directory before the host reads it,
        /// so the files below are what the host sees at startup.
        /// </summary>
        public readonly PosProc P = new PosProc("--host --test", Seed);

        /// <summary>
        /// Writes four files: the catalogue, the supplier list, the shop settings and the users.
        /// Supplier codes "07" and "12" are what the tests later look up by code and by name.
        /// </summary>
        public static void Seed(string data)
        {
            // nextId is set one past the highest seeded id. Leche is seeded with nothing in the
            // shop, 5 in the warehouse and a minimum of 3, and Yogur with nothing anywhere and a
            // minimum of 2; the stockout test relies on both.
            File.WriteAllText(Path.Combine(data, "shop.json"), "{\"products\":["
                + Prod(1, "8410000000017", "Agua 1L", 1.5, 0.5, 20, 0, 0, "07")
                + "," + Prod(2, "8410000000024", "Leche", 1.2, 0.7, 0, 5, 3, "07")
                + "," + Prod(3, "8410000000031", "Pan", 1, 0.3, 10, 0, 0, "12")
                + "," + Prod(4, "8410000000048", "Arroz", 2, 1, 10, 0, 0, "12")
                + "," + Prod(5, "8410000000055", "Aceite", 4, 3, 5, 0, 0, "12")
                + "," + Prod(6, "8410000000062", "Galletas", 2, 1, 8, 0, 0, "12")
                + "," + Prod(7, "8410000000079", "Zumo", 1.8, 0.9, 12, 0, 0, "12")
                + "," + Prod(8, "8410000000086", "Yogur", 0.9, 0.4, 0, 0, 2, "07")
                + "],\"nextId\":9}");
            // The store subdirectory must exist before the two files below are written into it, or
            // WriteAllText throws.
            Directory.CreateDirectory(Path.Combine(data, "store"));
            File.WriteAllText(Path.Combine(data, "store", "suppliers.json"),
                "{\"suppliers\":[{\"code\":\"07\",\"name\":\"Distribuciones Sol\"},{\"code\":\"12\",\"name\":\"Bebidas Mar\"}]}");
            // Turning useWarehouse on is what makes the stockShop and stockWarehouse split matter
            // to the stockout checks.
            File.WriteAllText(Path.Combine(data, "store", "shop-settings.json"), "{\"ok\":true,\"settings\":{\"useWarehouse\":true}}");
            // Only the owner has a password; the cashier's perms switch off viewCost and
            // warehouse, which the hidden-cost and outbound permission checks depend on.
            File.WriteAllText(Path.Combine(data, "users.json"),
                "{\"users\":[{\"username\":\"jefe\",\"owner\":true,\"password\":\"1234\"},"
                + "{\"username\":\"caja\",\"perms\":{\"pc\":{\"viewCost\":false,\"warehouse\":false}}}]}");
        }

        /// <summary>
        /// Builds one product as a JSON object; stock and stockShop both take the shop figure, and
        /// the bins are derived from the id (id 3 gives "A3" and "W3").
        /// </summary>
        static string Prod(int id, string bc, string name, double price, double cost, double shop, double wh, double min, string sup)
        {
            // Doubled braces are literal braces in string.Format. InvariantCulture keeps 1.5 as
            // "1.5"; under a comma-decimal culture it would become "1,5" and break the JSON.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{{\"id\":{0},\"barcode\":\"{1}\",\"name\":\"{2}\",\"price\":{3},\"cost\":{4},\"stock\":{5},\"stockShop\":{5},"
                + "\"stockWarehouse\":{6},\"minStock\":{7},\"supplier\":\"{8}\",\"shopBin\":\"A{0}\",\"warehouseBin\":\"W{0}\"}}",
                id, bc, name, price, cost, shop, wh, min, sup);
        }

        public void Dispose() { P.Dispose(); }
    }

    /// <summary>
    /// The collection name links StockTests to one shared StockHost, disposed after the last test
    /// in the collection.
    /// </summary>
    [CollectionDefinition("stock")]
    public sealed class StockCollection : ICollectionFixture<StockHost> { }

    /// <summary>
    /// Short helpers for reading replies; O and A are plain casts, so a reply of a different shape
    /// fails with an InvalidCastException rather than an assertion.
    /// </summary>
    static class Stk
    {
        /// <summary>
        /// Parses with InvariantCulture so a string such as "0.6" reads the same on any machine
        /// locale.
        /// </summary>
        public static double D(object v) { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
        public static Dictionary<string, object> O(object v) { return (Dictionary<string, object>)v; }
        public static object[] A(object v) { return (object[])v; }
        /// <summary>The reply, after checking it says ok (the reply is the failure message).</summary>
        public static Reply Ok(Reply r) { Assert.True(r["ok"] is bool && (bool)r["ok"], r.ToString()); return r; }
        /// <summary>
        /// Header dictionary that makes the host treat the request as coming from user u; the tests
        /// use it to see permission-dependent answers.
        /// </summary>
        public static Dictionary<string, string> User(string u) { return new Dictionary<string, string> { { "X-Torrelor-User", u } }; }

        /// <summary>The product as /api/products shows it (the live index).</summary>
        public static Dictionary<string, object> Prod(PosProc h, string bc)
        {
            // Takes the first search hit, so the barcode must match exactly one product first; an
            // empty result throws instead of returning null.
            return O(A(h.Get("/api/products?q=" + bc)["products"])[0]);
        }

        /// <summary>Asks until the answer no longer says it is still being built.</summary>
        public static Reply Until(Func<Reply> ask, Func<Reply, bool> done, int ms = 30000)
        {
            // The deadline is fixed before the first ask, so slow replies count against the same
            // budget.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // Asks at least once, even with ms of zero or less.
            Reply r = ask();
            // Polls every 300 ms. On timeout the last reply is returned as it stands, so the
            // caller's own assertion reports what the host last said.
            while (!done(r) && DateTime.UtcNow < end) { Thread.Sleep(300); r = ask(); }
            return r;
        }
    }

    // Stock, purchases, suppliers.
    [Collection("stock")]
    public class StockTests
    {
        readonly PosProc _h;
        /// <summary>
        /// Receives the collection's shared StockHost, so every test method runs against the same
        /// process and data.
        /// </summary>
        public StockTests(StockHost h) { _h = h.P; }

        // A stored order is fixed (quantity and cost move the product), a stale rev is refused,
        // the fix is undone, then the order is voided (owner's password) and its stock taken back.
        [Fact]
        public void Purchase_log_fix_undo_and_void()
        {
            const string bc = "8410000000017";
            // A single-line order of 5 units at cost 0.5 under a fixed uid; the uid is what makes
            // a resend a duplicate.
            var po = "{\"uid\":\"po-t1\",\"id\":9101,\"created_at\":\"2026-01-10 10:00:00\",\"supplier\":\"07\","
                + "\"items\":[{\"barcode\":\"" + bc + "\",\"productId\":1,\"name\":\"Agua 1L\",\"qty\":5,\"cost\":0.5}]}";
            Assert.Equal(true, _h.Post("/api/purchase-log", po)["ok"]);
            // Posting the identical body again answers dup and is meant to leave stock unchanged.
            Assert.Equal(true, _h.Post("/api/purchase-log", po)["dup"]);
            // The trailing " x" makes the body invalid JSON, which answers "bad".
            Assert.Equal("bad", _h.Post("/api/purchase-log", po + " x")["error"]);
            Assert.Single(Stk.A(Stk.O(_h.Get("/api/purchase-log?uid=po-t1")["purchase"])["items"]));
            // Baseline taken after the order is stored, so every later check is relative to the
            // stocked order.
            double stock0 = Stk.D(Stk.Prod(_h, bc)["stockShop"]);

            Reply fix = Stk.Ok(_h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"fix\",\"rev\":0,\"by\":\"jefe\",\"items\":[{\"i\":0,\"barcode\":\"" + bc + "\",\"qty\":7,\"cost\":0.6}]}"));
            Assert.Equal(1, fix["rev"]);
            var prod = Stk.Prod(_h, bc);
            // The stock moves by the quantity difference only: 7 minus 5 gives stock0 + 2.
            Assert.Equal(stock0 + 2, Stk.D(prod["stockShop"]));
            Assert.Equal(0.6, Stk.D(prod["cost"]));
            // An undo still naming rev 0 after the fix made it 1 is refused with "rev", and
            // nothing moves.
            Reply stale = _h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"undo\",\"rev\":0}");
            Assert.Equal("rev", stale["error"]);
            // Line index 3 does not exist in this one-line order and no rev is given; the host
            // answers fix_blocked.
            Assert.Equal("fix_blocked", _h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"items\":[{\"i\":3,\"qty\":1}]}")["error"]);

            // Undo with the current rev 1 restores the stock to stock0.
            Assert.Equal("undo", Stk.Ok(_h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"undo\",\"rev\":1}"))["op"]);
            Assert.Equal(stock0, Stk.D(Stk.Prod(_h, bc)["stockShop"]));
            // Anyone but the owner needs the owner's password to void.
            Assert.Equal("bad_password", _h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"void\",\"by\":\"caja\"}")["error"]);
            // The cashier voids by supplying the owner's password in the body.
            Stk.Ok(_h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"void\",\"by\":\"caja\",\"password\":\"1234\"}"));
            // With the fix undone, the void takes back the original 5 units.
            Assert.Equal(stock0 - 5, Stk.D(Stk.Prod(_h, bc)["stockShop"]));
            // Once voided, further fixes are refused with "voided".
            Assert.Equal("voided", _h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t1\",\"op\":\"fix\",\"items\":[{\"i\":0,\"qty\":1}]}")["error"]);
            var list = Stk.A(_h.Get("/api/purchase-log")["purchases"]);
            // The void shows in the log as its own entry, with "pv-" before the voided uid and
            // voidOf pointing back to it.
            Assert.Contains(list, o => (string)Stk.O(o)["uid"] == "pv-po-t1" && (string)Stk.O(o)["voidOf"] == "po-t1");
            // An order number kept with leading zeros is listed as it was stored.
            Assert.Equal(true, _h.Post("/api/purchase-log", "{\"uid\":\"po-t0\",\"id\":\"0042\",\"supplier\":\"07\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}")["ok"]);
            // Equals is used because the id is compared as the string "0042"; a numeric 42 would
            // not match.
            Assert.Contains(Stk.A(_h.Get("/api/purchase-log")["purchases"]), o => (string)Stk.O(o)["uid"] == "po-t0" && Equals("0042", Stk.O(o)["id"]));
            // An empty body has no uid and answers "uid"; an unknown uid answers "missing".
            Assert.Equal("uid", _h.Post("/api/purchase-log/fix", "{}")["error"]);
            Assert.Equal("missing", _h.Post("/api/purchase-log/fix", "{\"uid\":\"po-none\"}")["error"]);
            // An order with an empty line still gets its void plan.
            Assert.Equal(true, _h.Post("/api/purchase-log", "{\"uid\":\"po-t4\",\"id\":9104,\"created_at\":\"2026-01-11 10:00:00\",\"supplier\":\"07\","
                + "\"items\":[null,{\"barcode\":\"" + bc + "\",\"productId\":1,\"name\":\"Agua 1L\",\"qty\":1,\"cost\":0.5}]}")["ok"]);
            // The null first line is skipped, so the void plan has one row, for the Agua line.
            Assert.Single(Stk.A(Stk.Ok(_h.Post("/api/purchase-log/fix", "{\"uid\":\"po-t4\",\"op\":\"void-plan\"}"))["rows"]));
        }

        // A product row that holds an object before its id is updated as a whole by a later ingest.
        [Fact]
        public void Ingest_updates_a_product_that_holds_an_object()
        {
            const string bc = "8410000000970";
            // The box object comes before id in the row; the second ingest must still find product
            // 97 and replace the row, box included.
            _h.Post("/api/ingest", "{\"products\":[{\"box\":{\"units\":6},\"id\":97,\"barcode\":\"" + bc + "\",\"name\":\"Sal\",\"price\":1}]}");
            _h.Post("/api/ingest", "{\"products\":[{\"box\":{\"units\":12},\"id\":97,\"barcode\":\"" + bc + "\",\"name\":\"Sal\",\"price\":1.4}]}");
            // Reads the raw /api/db rather than the search index. Array.Find returns null if the
            // barcode is absent, which then fails on the indexer.
            var prod = Stk.O(Array.Find(Stk.A(_h.Get("/api/db")["products"]), o => Equals(bc, Stk.O(o)["barcode"])));
            Assert.Equal(1.4, Stk.D(prod["price"]));
            Assert.Equal(12, Stk.D(Stk.O(prod["box"])["units"]));
        }

        // Purchases and seen costs feed the supplier views: the cost history per barcode, the
        // cheaper-supplier list, the product-suppliers overview (costs hidden from a cashier
        // without viewCost) and the supplier list.
        [Fact]
        public void Cost_history_and_product_suppliers()
        {
            const string bc = "8410000000079";
            // Records a seen cost of 0.6 from supplier 07 for product 7 before the purchase, so
            // both sources feed the history.
            _h.Post("/api/ingest", "{\"products\":[{\"id\":7,\"barcode\":\"" + bc + "\",\"costSeen\":0.6,\"costSup\":\"07\",\"costSrc\":\"po\"}]}");
            _h.Post("/api/purchase-log", "{\"uid\":\"po-t2\",\"id\":9102,\"created_at\":\"2026-01-11 09:00:00\",\"supplier\":\"07\","
                + "\"items\":[{\"barcode\":\"" + bc + "\",\"productId\":7,\"qty\":4,\"cost\":0.6}]}");
            // The cost history fills in the background; polls until rows for this barcode hold at
            // least one entry.
            Reply hist = Stk.Until(() => _h.Get("/api/cost-hist?op=bc&bcs=" + bc), r => Stk.A(Stk.O(r["rows"])[bc]).Length > 0);
            var row = Stk.O(Stk.A(Stk.O(hist["rows"])[bc])[0]);
            Assert.Equal("07", row["sup"]);
            Assert.Equal(0.6, Stk.D(row["cost"]));
            // The cheaper-supplier list answers with a boolean loading while it is being built;
            // polling stops once loading is no longer a bool.
            Reply cheaper = Stk.Until(() => _h.Get("/api/cost-hist?op=list"), r => !(r["loading"] is bool));
            Assert.Contains(Stk.A(cheaper["rows"]), o => (string)Stk.O(o)["bc"] == bc && (string)Stk.O(o)["bSup"] == "07");
            // A months setting of 99 is refused with "months"; a request without op answers "op".
            Assert.Equal("months", _h.Post("/api/cost-hist?op=cfg", "{\"months\":99}")["error"]);
            Assert.Equal("op", _h.Get("/api/cost-hist")["error"]);

            Reply ps = _h.Get("/api/product-suppliers?op=cheapest&bc=" + bc);
            // best names the supplier by its name from suppliers.json, not by the code "07" that
            // was posted.
            Assert.Equal("Distribuciones Sol", Stk.O(ps["best"])["sup"]);
            Assert.Equal(0.6, Stk.D(Stk.O(ps["best"])["cost"]));
            // For the cashier, whose viewCost is off, the reply sets cost to false and leaves the
            // cost key out of each supplier entry; the owner gets cost true.
            Reply hidden = _h.Get("/api/product-suppliers?ids=7", Stk.User("caja"));
            Assert.Equal(false, hidden["cost"]);
            Assert.False(Stk.O(Stk.A(Stk.O(Stk.O(hidden["items"])["7"])["sups"])[0]).ContainsKey("cost"));
            Assert.Equal(true, _h.Get("/api/product-suppliers?ids=7", Stk.User("jefe"))["cost"]);
            // The product-suppliers endpoint is read-only; a POST answers HTTP 405.
            Assert.Equal(405, _h.Post("/api/product-suppliers", "{}").Code);

            var sups = Stk.A(_h.Get("/api/suppliers")["suppliers"]);
            Assert.Contains(sups, o => (string)Stk.O(o)["code"] == "12" && (string)Stk.O(o)["name"] == "Bebidas Mar");
        }

        // Supplier views over the catalogue and the sales: out-of-stock list (the index is built first), in-stock list
        // (a name with '+' for spaces), stock value per supplier, and what a supplier's products sold.
        [Fact]
        public void Supplier_stockouts_totals_and_sales()
        {
            // Yogur was seeded with no stock anywhere, so it must show as a stockout for supplier
            // 07.
            Assert.Equal(0.0, Stk.D(Stk.Prod(_h, "8410000000086")["stockShop"]));
            var outs = Stk.A(_h.Get("/api/stockouts?supplier=07")["items"]);
            Assert.Contains(outs, o => (string)Stk.O(o)["barcode"] == "8410000000086");
            // Leche is under its minimum in the shop, but the warehouse covers it.
            Assert.DoesNotContain(outs, o => (string)Stk.O(o)["barcode"] == "8410000000024");
            // Agua has shop stock, so it is absent from the stockout list and present in the
            // mode=ok list.
            Assert.DoesNotContain(outs, o => (string)Stk.O(o)["barcode"] == "8410000000017");
            // The '+' in the query string decodes to a space, so the supplier is matched by its
            // full name.
            var ok = _h.Get("/api/stockouts?supplier=Distribuciones+Sol&mode=ok");
            Assert.Contains(Stk.A(ok["items"]), o => (string)Stk.O(o)["barcode"] == "8410000000017");
            Assert.Empty(Stk.A(_h.Get("/api/stockouts?supplier=Nadie")["items"]));
            // An unknown supplier's in-stock list does not show the products without a supplier.
            _h.Post("/api/ingest", "{\"products\":[{\"id\":60,\"barcode\":\"8410000000604\",\"name\":\"Sal\",\"price\":1,\"stock\":9,\"stockShop\":9}]}");
            // A product ingested without a supplier shows under "sin proveedor" in the in-stock
            // list.
            Assert.Contains(Stk.A(_h.Get("/api/stockouts?supplier=sin+proveedor&mode=ok")["items"]), o => (string)Stk.O(o)["barcode"] == "8410000000604");
            Assert.Empty(Stk.A(_h.Get("/api/stockouts?supplier=Nadie&mode=ok")["items"]));
            Assert.Equal(400, _h.Get("/api/stockouts").Code);

            // Supplier totals are built in the background; polls until ready is the boolean true.
            Reply tot = Stk.Until(() => _h.Get("/api/supplier-totals"), r => r["ready"] is bool b && b);
            // Rows are keyed by the lower-cased supplier name; Yogur accounts for at least one
            // stockout.
            Assert.Contains(Stk.A(tot["rows"]), o => (string)Stk.O(o)["k"] == "distribuciones sol" && Stk.D(Stk.O(o)["stockout"]) >= 1);

            // One sale of 2 Zumo at 1.8 gives 3.6, which the supplier-sales report must add up.
            _h.Post("/api/ingest", "{\"sales\":[{\"uid\":\"T-ss1\",\"ticket_number\":\"T-ss1\",\"created_at\":\"2026-02-03 11:00:00\",\"total\":3.6,"
                + "\"items\":[{\"product_id\":7,\"barcode\":\"8410000000079\",\"product_name\":\"Zumo\",\"quantity\":2,\"price\":1.8,\"subtotal\":3.6}]}]}");
            // Zumo belongs to supplier 12, so its sale appears under 12 with qty 2 and amt 3.6,
            // and not under 07 in the same range.
            Reply ss = _h.Get("/api/supplier-sales?supplier=12&from=2026-02-01&to=2026-02-28");
            var it = Stk.O(Array.Find(Stk.A(ss["items"]), o => (string)Stk.O(o)["barcode"] == "8410000000079"));
            Assert.Equal(2.0, Stk.D(it["qty"]));
            Assert.Equal(3.6, Stk.D(it["amt"]));
            Assert.Empty(Stk.A(_h.Get("/api/supplier-sales?supplier=07&from=2026-02-01&to=2026-02-28")["items"]));
            // Without a supplier parameter the report answers "supplier".
            Assert.Equal("supplier", _h.Get("/api/supplier-sales")["error"]);
        }

        // Goods go back to a supplier (by code) and out of the shop (loss); a resent uid does not
        // move stock twice; held drafts of both are stored, claimed once and dropped.
        [Fact]
        public void Vendor_returns_and_outbounds()
        {
            const string bc = "8410000000031";
            double s0 = Stk.D(Stk.Prod(_h, bc)["stockShop"]);
            string vr = "{\"uid\":\"vr-t1\",\"supplierCode\":\"12\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":2}]}";
            // Returning 2 Pan to supplier 12, given by supplierCode; the reply carries a "DP-"
            // number.
            Reply r = _h.Post("/api/vendor-return", vr);
            Assert.Equal(true, r["ok"]);
            Assert.StartsWith("DP-", (string)r["number"]);
            Assert.Equal(true, _h.Post("/api/vendor-return", vr)["dup"]);
            // The resent uid answered dup, so stock dropped by 2 only once.
            Assert.Equal(s0 - 2, Stk.D(Stk.Prod(_h, bc)["stockShop"]));
            Assert.Contains(Stk.A(_h.Get("/api/vendor-return")["returns"]), o => (string)Stk.O(o)["supplier"] == "Bebidas Mar");
            // No supplier answers "supplier"; a supplier with an empty item list answers "empty".
            Assert.Equal("supplier", _h.Post("/api/vendor-return", "{\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}")["error"]);
            Assert.Equal("empty", _h.Post("/api/vendor-return", "{\"supplier\":\"X\",\"items\":[]}")["error"]);

            // An outbound for loss with a note; barcode "000" matches no product.
            string ob = "{\"uid\":\"ob-t1\",\"reason\":\"loss\",\"note\":\"roto\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1},{\"barcode\":\"000\",\"qty\":1}]}";
            Reply o1 = _h.Post("/api/outbound", ob);
            Assert.StartsWith("CK-", (string)o1["number"]);
            // Unknown barcodes are reported back in miss rather than failing the whole outbound.
            Assert.Equal(new object[] { "000" }, Stk.A(o1["miss"]));
            Assert.Equal(true, _h.Post("/api/outbound", ob)["dup"]);
            // One more unit out brings the total to s0 - 3 (2 returned plus 1 lost); the dup
            // resend adds nothing.
            Assert.Equal(s0 - 3, Stk.D(Stk.Prod(_h, bc)["stockShop"]));
            Assert.Contains(Stk.A(_h.Get("/api/outbound")["outbounds"]), o => (string)Stk.O(o)["clientUid"] == "ob-t1");
            // Reason "other" without a note answers "note"; an unrecognised reason answers
            // "reason".
            Assert.Equal("note", _h.Post("/api/outbound", "{\"reason\":\"other\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}")["error"]);
            Assert.Equal("reason", _h.Post("/api/outbound", "{\"reason\":\"robo\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}")["error"]);
            // The cashier asking for the outbound list is refused with "perm".
            Assert.Equal("perm", _h.Get("/api/outbound", Stk.User("caja"))["error"]);

            // A held return draft is stored under its id, listed, and can be claimed once; a
            // second claim answers "claimed".
            Assert.Equal(true, _h.Post("/api/held-vendor-returns", "{\"holds\":[{\"id\":\"hv-t1\",\"supplier\":\"12\",\"items\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}]}")["ok"]);
            Assert.Single(Stk.A(_h.Get("/api/held-vendor-returns")["holds"]));
            Assert.Equal("hv-t1", Stk.O(_h.Post("/api/held-vendor-returns", "{\"claim\":\"hv-t1\"}")["hold"])["id"]);
            Assert.Equal("claimed", _h.Post("/api/held-vendor-returns", "{\"claim\":\"hv-t1\"}")["error"]);
            // An empty body answers kept true.
            Assert.Equal(true, _h.Post("/api/held-vendor-returns", "")["kept"]);

            // A held outbound without lines is refused with "lines".
            Assert.Equal("lines", _h.Post("/api/held-outbounds", "{\"hold\":{\"uid\":\"ho-t1\",\"reason\":\"loss\"}}")["error"]);
            Assert.Equal(true, _h.Post("/api/held-outbounds", "{\"hold\":{\"uid\":\"ho-t1\",\"reason\":\"loss\",\"lines\":[{\"barcode\":\"" + bc + "\",\"qty\":1}]}}")["ok"]);
            Assert.Contains(Stk.A(_h.Get("/api/held-outbounds")["holds"]), o => (string)Stk.O(o)["uid"] == "ho-t1");
            // Dropping ho-t1 answers n of 0, and a later claim of the same uid answers "claimed".
            Assert.Equal(0, _h.Post("/api/held-outbounds", "{\"drop\":\"ho-t1\"}")["n"]);
            Assert.Equal("claimed", _h.Post("/api/held-outbounds", "{\"claim\":\"ho-t1\"}")["error"]);
        }

        // Zones: a dated zone is saved, two products are tagged into it and the tagging is undone;
        // a zone whose dates run backwards is refused.
        [Fact]
        public void Zones_save_tag_and_undo()
        {
            // A dated zone needs from on or before to; the reversed pair on the next line answers
            // "date".
            Reply r = _h.Post("/api/zones", "{\"op\":\"save\",\"zone\":{\"name\":\"Navidad\",\"mode\":\"dates\",\"from\":\"2026-12-01\",\"to\":\"2026-12-31\"}}");
            Assert.Equal(true, r["ok"]);
            Assert.Equal("date", _h.Post("/api/zones", "{\"op\":\"save\",\"zone\":{\"name\":\"Mal\",\"mode\":\"dates\",\"from\":\"2026-12-31\",\"to\":\"2026-12-01\"}}")["error"]);
            // Tagging adds products 6 and 7 by id and answers the count added, 2.
            Assert.Equal(2, _h.Post("/api/zones", "{\"op\":\"tag\",\"zone\":\"Navidad\",\"add\":[6,7]}")["n"]);
            Assert.Equal(2, _h.Get("/api/zones?op=products&zone=Navidad")["total"]);
            Assert.Contains(Stk.A(_h.Get("/api/zones")["zones"]), o => (string)Stk.O(o)["name"] == "Navidad" && Stk.D(Stk.O(o)["n"]) == 2);
            // Undo removes the tagging, leaving the zone with no products.
            _h.Post("/api/zones", "{\"op\":\"undo\",\"zone\":\"Navidad\"}");
            Assert.Equal(0, _h.Get("/api/zones?op=products&zone=Navidad")["total"]);
            // An unknown op answers "op".
            Assert.Equal("op", _h.Post("/api/zones", "{\"op\":\"x\"}")["error"]);
        }

        // Automatic min/max: the window order is checked, a product is kept by hand, a run is made.
        [Fact]
        public void Auto_minmax_settings_hand_and_run()
        {
            // A minimum window larger than the maximum window is refused with "order".
            Assert.Equal("order", _h.Post("/api/auto-minmax", "{\"op\":\"set\",\"minW\":3,\"maxW\":2}")["error"]);
            Reply set = _h.Post("/api/auto-minmax", "{\"op\":\"set\",\"on\":true,\"minW\":1,\"maxW\":3}");
            Assert.Equal(true, set["on"]);
            // Marks product 6 as kept by hand; the item query reads the mark back by id and
            // barcode.
            Assert.Equal(true, _h.Post("/api/auto-minmax", "{\"op\":\"hand\",\"id\":6,\"barcode\":\"8410000000062\"}")["hand"]);
            Assert.Equal(true, _h.Get("/api/auto-minmax?op=item&id=6&bc=8410000000062")["hand"]);
            // A run answers "ok" and records a last run with a non-empty id.
            Reply run = _h.Post("/api/auto-minmax", "{\"op\":\"run\"}");
            Assert.Equal("ok", run["result"]);
            Assert.NotEqual("", Stk.O(run["last"])["id"]);
            // hand without a product answers "product"; a non-JSON body answers "body".
            Assert.Equal("product", _h.Post("/api/auto-minmax", "{\"op\":\"hand\"}")["error"]);
            Assert.Equal("body", _h.Post("/api/auto-minmax", "x")["error"]);
        }

        // Buy cycle: with the AI consent given by the owner's password, the restock agent builds
        // the cycle; a product shows its arrivals from the purchase log.
        [Fact]
        public void Buy_cycle_after_ai_consent()
        {
            // An order of 6 Arroz from supplier 12 that the buy cycle should list as an arrival.
            _h.Post("/api/purchase-log", "{\"uid\":\"po-t3\",\"id\":9103,\"created_at\":\"2026-03-01 09:00:00\",\"supplier\":\"12\","
                + "\"items\":[{\"barcode\":\"8410000000048\",\"productId\":4,\"qty\":6,\"cost\":1}]}");
            // Consent needs the owner's password: a wrong one answers "auth", the right one ok.
            Assert.Equal("auth", _h.Post("/api/torrelor-ai?kind=consent", "{\"agree\":true,\"ver\":\"ia-2026-11-18\",\"pass\":\"0000\"}")["error"]);
            Assert.Equal(true, _h.Post("/api/torrelor-ai?kind=consent", "{\"agree\":true,\"ver\":\"ia-2026-11-18\",\"pass\":\"1234\"}")["ok"]);
            // The cycle is built in the background; polls until the pending flag is no longer a
            // bool.
            Reply cyc = Stk.Until(() => _h.Get("/api/buy-cycle?sup=12"), r => !(r["pending"] is bool));
            Assert.Equal(true, cyc["ok"]);
            Assert.NotEqual("", cyc["at"]);
            // Queries one product by barcode; its arrivals come from the purchase log.
            Reply one = _h.Get("/api/buy-cycle?b=8410000000048");
            // Dated 03-01 and posted today, the delivery is listed once.
            Assert.Single(Stk.A(Stk.O(one["p"])["arr"]), a => Stk.D(Stk.O(a)["q"]) == 6);
            // Without sup or b the endpoint answers "sup", and a POST answers HTTP 405.
            Assert.Equal("sup", _h.Get("/api/buy-cycle")["error"]);
            Assert.Equal(405, _h.Post("/api/buy-cycle", "{}").Code);
        }
    }
}

/*
 * Tests the host's sales, ticket, series, voucher and store endpoints over HTTP-style requests and
 * checks the JSON replies. SalesShopHost seeds a small shop once, and xUnit hands that single host
 * to every test in the "sales-shop" collection, so all of them share its files and counters. For
 * that reason each test uses its own "s3-" uids and ticket numbers, and the day-cash test compares
 * a before/after difference. Tests that need a very large or unusual shop start their own
 * short-lived host with its own seed instead. Sj holds the casts used to read replies and a poll
 * loop for answers the host builds later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// One --host till for the sales, catalogue, promotion and loyalty jobs: seeded with a shop
    /// (products with their own barcodes per area) and an owner in users.json.
    /// </summary>
    public sealed class SalesShopHost : IDisposable
    {
        /// <summary>
        /// Seed receives the host's data folder path and writes shop.json and users.json into it;
        /// every test in the collection then reads and changes this one shop.
        /// </summary>
        public readonly PosProc P = new PosProc(seed: Seed);

        static void Seed(string data)
        {
            var products = new List<object>();
            // Each product gets cost 0, the same category, and stockShop equal to stock; the
            // barcode prefixes 841, 842, 843 and 844 keep the areas' products apart.
            Action<int, string, string, double, int> add = (id, bc, name, price, stock) =>
                products.Add(new { id, barcode = bc, name, price, cost = 0, stock, stockShop = stock, category = "Bebidas" });
            add(1, "8410000000011", "Agua Ventas", 0.5, 10);
            add(2, "8410000000028", "Pan Ventas", 1.2, 10);
            add(10, "8420000000010", "Leche Catalogo A", 0.99, 12);
            add(11, "8420000000011", "Leche Catalogo B", 0.99, 3);
            add(12, "8420000000012", "Limpia Cristales Viejo", 2.5, 4);
            add(20, "8430000000020", "Agua Promo", 0.6, 20);
            add(21, "8430000000021", "Pan Promo", 1.2, 20);
            add(30, "8440000000030", "Cafe Socio", 3.0, 50);
            // A six-digit code, unlike the thirteen-digit barcodes above it.
            add(31, "654321", "Chicle Suelto", 0.2, 50);
            // nextId 40 sits above the highest seeded id, 31; the sales and vouchers lists start
            // empty.
            File.WriteAllText(Path.Combine(data, "shop.json"), PosProc.Json.Serialize(new { products, sales = new object[0], vouchers = new object[0], nextId = 40 }));
            File.WriteAllText(Path.Combine(data, "users.json"), "{\"users\":[{\"username\":\"dueno\",\"password\":\"1234\",\"owner\":true}]}");
        }

        /// <summary>
        /// xUnit disposes a collection fixture after the last test that uses it, which stops the
        /// shared host.
        /// </summary>
        public void Dispose() { P.Dispose(); }
    }

    /// <summary>
    /// Every class marked [Collection("sales-shop")] gets the same SalesShopHost instance, and
    /// xUnit runs those tests one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("sales-shop")]
    public sealed class SalesShopCollection : ICollectionFixture<SalesShopHost> { }

    /// <summary>Small readers for the JSON replies.</summary>
    static class Sj
    {
        /// <summary>
        /// These casts throw if a reply has a different shape, which fails the test at that point.
        /// </summary>
        public static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        public static object[] A(object o) { return (object[])o; }
        /// <summary>
        /// The invariant culture lets boxed ints, doubles and numeric strings such as "2.4" all
        /// read the same way.
        /// </summary>
        public static double N(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Local time to the second with no zone, the same form as the seeded created_at values.
        /// </summary>
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>Asks again (up to 20 s) until the reply passes; for work the host finishes in the background.</summary>
        public static Reply Until(Func<Reply> ask, Func<Reply, bool> done)
        {
            Reply r = ask();
            // There are at most 100 retries 200 ms apart, about 20 s. The last reply is returned
            // even if it never passed, so the caller's assertion reports the failure.
            for (int i = 0; i < 100 && !done(r); i++) { Thread.Sleep(200); r = ask(); }
            return r;
        }
    }

    // Sales/checkout record and tickets.
    [Collection("sales-shop")]
    public class SalesTests
    {
        readonly PosProc _h;
        public SalesTests(SalesShopHost h) { _h = h.P; }

        /// <summary>
        /// Builds a one-line sale where total and subtotal are qty × price; for example, 2 × 1.2
        /// gives 2.4.
        /// </summary>
        static object Sale(string uid, string ticket, int id, string bc, int qty, double price, string pay)
        {
            return new { uid, ticket_number = ticket, created_at = Sj.Now(), total = qty * price, payment_method = pay,
                items = new[] { new { product_id = id, barcode = bc, quantity = qty, price, subtotal = qty * price } } };
        }

        [Fact]
        public void Ingested_sale_is_found_by_ticket_counted_in_the_day_and_moves_stock()
        {
            // The card total is read first because other tests on the shared host may already have
            // added card sales; only the change is checked.
            double card0 = Sj.N(_h.Get("/api/day-cash")["card"]);
            Reply r = _h.Post("/api/ingest", new { sales = new[] { Sale("s3-u1", "S3T0001", 2, "8410000000028", 2, 1.2, "Tarjeta") } });
            Assert.Equal(200, r.Code);
            Assert.Equal(1, r["sales"]);

            Assert.Equal("s3-u1", Sj.D(_h.Get("/api/sale?ticket=S3T0001")["sale"])["uid"]);
            Assert.Contains(Sj.A(_h.Get("/api/recent-sales")["sales"]), s => (string)Sj.D(s)["uid"] == "s3-u1");
            // The last argument compares to 2 decimals, so the floating-point 2 × 1.2 still
            // matches card0 + 2.4.
            Assert.Equal(card0 + 2.4, Sj.N(_h.Get("/api/day-cash")["card"]), 2);
            Assert.Equal(2.0, Sj.N(_h.Get("/api/product-sales?id=2")["sold"]));
            // products-sold keys are "id~barcode"; id 0 asks by the barcode alone.
            Assert.Equal(new[] { 2.0, 2.0 }, Sj.A(_h.Get("/api/products-sold?k=2,0~8410000000028")["rows"]).Select(x => Sj.N(Sj.D(x)["sold"])).ToArray());
            // product-last may answer before its rows are ready, so this polls until "ready" is
            // true.
            Reply last = Sj.Until(() => _h.Get("/api/product-last?k=2"), x => x["ready"] is bool && (bool)x["ready"]);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)Sj.D(Sj.A(last["rows"])[0])["at"]);
            // Seeded stock 10 minus the 2 sold gives 8.
            Assert.Equal(8.0, Sj.N(Sj.D(_h.Get("/api/product?barcode=8410000000028")["product"])["stock"]));
            Assert.Contains("\"s3-u1\"", _h.Get("/api/db").Text);
            Assert.Equal(0, _h.Get("/api/pending-sales")["pending"]);
        }

        [Fact]
        public void Ingest_and_ticket_lookup_refuse_what_they_cannot_use()
        {
            // An empty body is refused with "empty", and a GET on ingest gets 405.
            Assert.Equal("empty", _h.Post("/api/ingest", new byte[0])["error"]);
            Assert.Equal(405, _h.Get("/api/ingest").Code);
            Reply noTicket = _h.Get("/api/sale");
            Assert.Equal(400, noTicket.Code);
            Assert.Equal("ticket", noTicket["error"]);
            Assert.Equal("not_found", _h.Get("/api/sale?ticket=S3NOPE99")["error"]);
            // A products-sold request without k names the missing parameter.
            Assert.Equal("k", _h.Get("/api/products-sold")["error"]);
        }

        [Fact]
        public void Ingested_customers_and_counted_stock_are_kept()
        {
            Reply r = _h.Post("/api/ingest", new
            {
                customers = new[] { new { id = 601, name = "Cliente Ingesta", nif = "12345678Z" } },
                stocks = new[] { new { id = 1, barcode = "8410000000011", stock = 7, stockSet = true } }
            });
            Assert.Equal(1, r["stocks"]);
            // The customer was posted without a code, so a non-empty code shows that the host
            // assigned one.
            Assert.Contains(Sj.A(_h.Get("/api/store?f=customers.json")["customers"]), c => (int)Sj.D(c)["id"] == 601 && (string)Sj.D(c)["code"] != "");
            // stockSet marks 7 as a counted value, and the check expects exactly 7 rather than a
            // change from the seeded 10.
            Assert.Equal(7.0, Sj.N(_h.Get("/api/product?barcode=8410000000011")["stock"]));
        }

        // POST /api/db is the page's whole-shop save: a post much thinner than a large catalogue
        // on disk keeps the disk's catalogue, so a till holding a partial one cannot shrink it.
        [Fact]
        public void A_thin_shop_save_does_not_shrink_a_large_catalogue()
        {
            // Builds 500 products whose barcodes are 845 followed by ten digits; for example, i =
            // 1 gives "8450000000001".
            var sb = new StringBuilder("{\"products\":[");
            for (int i = 1; i <= 500; i++)
                sb.Append(i > 1 ? "," : "").Append("{\"id\":" + i + ",\"barcode\":\"845" + i.ToString("D10") + "\",\"name\":\"Producto de prueba " + i + "\",\"price\":1.5,\"stock\":3}");
            sb.Append("],\"nextId\":501}");
            // A separate in-process host seeded with the big catalogue, so the shared shop is
            // untouched; Local sends a method, path and optional body to it.
            using (var ip = new InProc(d => File.WriteAllText(Path.Combine(d, "shop.json"), sb.ToString())))
            {
                // One product padded with 4000 'x' characters makes a post of a few kilobytes,
                // still far smaller than the 500-product file.
                var one = new StringBuilder("{\"products\":[{\"id\":1,\"barcode\":\"8450000000001\",\"name\":\"Producto de prueba 1\"}],\"pad\":\"").Append('x', 4000).Append("\"}");
                Assert.Equal(true, ip.Local("POST", "/api/db", one.ToString())["ok"]);
                // The post was accepted, yet all 500 products remain.
                Assert.Equal(500, Sj.A(ip.Local("GET", "/api/db")["products"]).Length);
                Assert.Equal("empty", ip.Local("POST", "/api/db", "")["error"]);
            }
        }

        [Fact]
        public void Held_tickets_are_kept_as_posted()
        {
            // byUser is sent as an empty object alongside the ticket list.
            Assert.Equal(true, _h.Post("/api/held-tickets", new { tickets = new[] { new { id = "s3-held-1", items = new object[0] } }, byUser = new { } })["ok"]);
            Assert.Equal("s3-held-1", Sj.D(Sj.A(_h.Get("/api/held-tickets")["tickets"])[0])["id"]);
        }

        // A ticket deleted on this till stays deleted when another till posts it again, even when
        // one of its texts holds a brace; the rest of that post is saved.
        [Fact]
        public void A_deleted_held_ticket_posted_again_is_cut_whole()
        {
            // The brace inside "Mesa }3" checks that cutting the deleted ticket does not split its
            // text wrongly.
            var t1 = new { id = 3101, created_at = Sj.Now(), name = "Mesa }3", items = new object[0] };
            var t2 = new { id = 3102, created_at = Sj.Now(), name = "Barra", items = new object[0] };
            var t2b = new { id = 3102, created_at = t2.created_at, name = "Barra 2", items = new object[0] };
            Assert.Equal(true, _h.Post("/api/held-tickets", new { tickets = new object[] { t1, t2 }, byUser = new { } })["ok"]);
            // Posting only t2 deletes t1 on this till.
            Assert.Equal(true, _h.Post("/api/held-tickets", new { tickets = new object[] { t2 }, byUser = new { } })["ok"]);
            // Another till re-sends t1 with t2b, which has t2's id and created_at but a new name.
            Assert.Equal(true, _h.Post("/api/held-tickets", new { tickets = new object[] { t1, t2b }, byUser = new { } })["ok"]);
            object[] held = Sj.A(_h.Get("/api/held-tickets")["tickets"]);
            // t1 stays deleted and t2b replaces t2, so "Barra 2" is the only ticket left.
            Assert.Equal(new[] { "Barra 2" }, held.Select(t => (string)Sj.D(t)["name"]).ToArray());
        }

        [Fact]
        public void Series_numbers_are_given_once_per_document_and_dropped_ones_are_listed()
        {
            string a = (string)_h.Post("/api/next-series", new { prefix = "FR", uid = "s3-doc-a" })["number"];
            // The same uid asked again gets the same number back.
            Assert.Equal(a, _h.Post("/api/next-series", new { prefix = "FR", uid = "s3-doc-a" })["number"]);
            string b = (string)_h.Post("/api/next-series", new { prefix = "FR", uid = "s3-doc-b" })["number"];
            Assert.NotEqual(a, b);
            // drop=1 gives up b's number and returns it, and the gaps list then includes it.
            Assert.Equal(b, _h.Post("/api/next-series?drop=1", new { prefix = "FR", uid = "s3-doc-b" })["dropped"]);
            Assert.Contains(Sj.A(_h.Get("/api/next-series?gaps=1")["gaps"]), g => (string)Sj.D(g)["no"] == b);
            // An unknown prefix is refused with 400.
            Assert.Equal(400, _h.Get("/api/next-series?prefix=ZZ").Code);

            // An official invoice number already stored raises the month counter past it.
            string month = DateTime.Now.ToString("yyMM");
            // For month 2605, for example, this stores "F-2605041".
            _h.Post("/api/ingest", new { invoices = new[] { new { uid = "s3-inv-1", invoice_number = "F-" + month + "041", total = 10 } } });
            // The counter moves past the stored number, so the next is 042; the GET below advances
            // again to 043.
            Assert.Equal("F-" + month + "042", _h.Post("/api/next-official", new { })["number"]);
            Assert.Equal("F-" + month + "043", _h.Get("/api/next-official")["number"]);

            // A section pushed in series.json takes new members, and its counters do not go back.
            _h.Post("/api/store?f=series.json", "{\"nextOfficialByDate\":{\"20260501\":3}}");
            // The second push tries to lower "20260501" to 2 and adds "20260502".
            _h.Post("/api/store?f=series.json", "{\"nextOfficialByDate\":{\"20260501\":2,\"20260502\":1}}");
            var byDate = Sj.D(_h.Get("/api/store?f=series.json")["nextOfficialByDate"]);
            // The higher count, 3, is kept, while the new key is accepted.
            Assert.Equal(3.0, Sj.N(byDate["20260501"]));
            Assert.Equal(1.0, Sj.N(byDate["20260502"]));
        }

        [Fact]
        public void Costtax_undo_records_are_listed_and_read_back()
        {
            // k=do stores a record and replies with its name, which the listing and the f= read
            // then use.
            string name = (string)_h.Post("/api/costtax-undo?k=do", new { rows = new[] { new { id = 1, cost = 0.3 } } })["name"];
            Assert.Contains(name, Sj.A(_h.Get("/api/costtax-undo")["files"]).Cast<string>());
            Assert.Contains("\"cost\":0.3", _h.Get("/api/costtax-undo?f=" + name).Text);
            Assert.Equal("bad kind", _h.Post("/api/costtax-undo?k=zz", new { a = 1 })["error"]);
            // An unknown kind and a ref of ".." are each refused with their own error.
            Assert.Equal("bad ref", _h.Post("/api/costtax-undo?k=undo&ref=..", new { a = 1 })["error"]);
        }

        [Fact]
        public void Store_files_are_written_and_read_by_safe_name_only()
        {
            Assert.Equal(true, _h.Post("/api/store?f=ticket-layout.json", new { head = "Tienda S3" })["ok"]);
            Assert.Equal("Tienda S3", _h.Get("/api/store?f=ticket-layout.json")["head"]);
            // A name that climbs out with "../" is refused.
            Assert.Equal("bad name", _h.Get("/api/store?f=../shop.json")["error"]);
        }

        [Fact]
        public void Sales_missing_answers_the_uids_the_host_does_not_hold()
        {
            _h.Post("/api/ingest", new { sales = new[] { Sale("s3-u2", "S3T0002", 1, "8410000000011", 1, 0.5, "Efectivo") } });
            Reply r = _h.Post("/api/sales-missing", new { uids = new[] { "s3-u2", "s3-never" } });
            // Only the uid the host never received is reported as missing.
            Assert.Equal(new object[] { "s3-never" }, Sj.A(r["missing"]));
            // uids given as a number instead of a list is refused.
            Assert.Equal("bad_uids", _h.Post("/api/sales-missing", "{\"uids\":5}")["error"]);
            Assert.Equal(405, _h.Get("/api/sales-missing").Code);
        }

        [Fact]
        public void Vouchers_and_documents_are_found_by_origin_and_number()
        {
            // The voucher points at sale s3-u3 through origin_sale_id, and both arrive in one
            // ingest.
            _h.Post("/api/ingest", new
            {
                sales = new[] { Sale("s3-u3", "S3T0003", 1, "8410000000011", 2, 0.5, "Efectivo") },
                vouchers = new[] { new { code = "S3V-0001", amount = 5, balance = 5, created_at = Sj.Now(), origin = "spend", origin_sale_id = "s3-u3" } }
            });
            Assert.Equal("S3V-0001", Sj.D(Sj.A(_h.Get("/api/vouchers?origin=s3-u3")["vouchers"]).Single())["code"]);
            Reply f = _h.Get("/api/doc-find?q=S3T0003");
            // doc-find wraps each matching sale in an object whose "d" holds the sale itself.
            Assert.Equal("s3-u3", Sj.D(Sj.D(Sj.A(f["sales"])[0])["d"])["uid"]);
            Assert.Single(Sj.A(_h.Get("/api/doc-find?q=S3V-0001")["vouchers"]));
            Assert.Equal(405, _h.Post("/api/doc-find", new { q = "x" }).Code);
        }

        // A shop.json over 2 MB that was never split (it holds no products, so the split leaves it
        // whole) still keeps its sales: a date query reaches the ones past the 80 held in memory.
        [Fact]
        public void A_large_unsplit_shop_serves_its_older_sales_by_date()
        {
            var sales = new List<object>();
            // 90 recent sales with product id 0 and an empty barcode, plus one sale dated January
            // 2026.
            for (int i = 0; i < 90; i++) sales.Add(Sale("s3-big" + i, "S3B" + i, 0, "", 1, 1.0, "Efectivo"));
            sales.Add(new { uid = "s3-old", ticket_number = "S3OLD", created_at = "2026-01-05T10:00:00", total = 2.0, payment_method = "Efectivo" });
            // A separate host whose shop.json is pushed over 2 MB by a 2,100,000-character note.
            using (var p = new PosProc(seed: d => File.WriteAllText(Path.Combine(d, "shop.json"),
                PosProc.Json.Serialize(new { note = new string('x', 2100000), sales }))))
            {
                // A same-day from/to range reaches the January sale among the 91.
                Reply r = p.Get("/api/recent-sales?from=2026-01-05&to=2026-01-05");
                Assert.Contains(Sj.A(r["sales"]), s => (string)Sj.D(s)["uid"] == "s3-old");
            }
        }
    }
}

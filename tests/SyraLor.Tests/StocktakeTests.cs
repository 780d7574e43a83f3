/*
 * Drives the till's stock routes through a shared host process and checks their JSON replies:
 * warehouse pick and bins, the owner PIN lockout, stocktake counts and their history, handheld
 * scan logs and password flags, held counts, missing and surplus goods, and the chunked package
 * import. Every test talks to the host through _h. Tests in the "stock" collection share that
 * host, so stock levels and used ids carry from one test to the next. Each test therefore uses its
 * own uid strings so that one test's duplicate checks do not hit another's. BohaoPkg builds the
 * zip that the import test uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SyraLor.Tests
{
    // Warehouse (retail side), stocktake, package import.
    [Collection("stock")]
    public class StocktakeTests
    {
        /// <summary>
        /// The host process comes from the collection fixture, so what one test writes into it is
        /// still there for the others.
        /// </summary>
        readonly PosProc _h;
        public StocktakeTests(StockHost h) { _h = h.P; }

        // The warehouse switch is on: the handheld sees it, the pick list names the product whose
        // shop stock is under its minimum while the warehouse holds some, and bins are counted and
        // listed. The wholesale routes stay behind the licence's industry.
        [Fact]
        public void Warehouse_pick_bins_and_wholesale_gate()
        {
            Assert.Equal(true, _h.Get("/api/hh-wh")["on"]);
            // Picks this barcode's entry out of the whole pick list, so the assertions hold
            // whatever other products are listed.
            var pick = Stk.O(Array.Find(Stk.A(_h.Get("/api/wh-pick")["items"]), o => (string)Stk.O(o)["barcode"] == "8410000000024"));
            Assert.Equal(5.0, Stk.D(pick["wh"]));
            Assert.Equal(3.0, Stk.D(pick["min"]));
            Assert.Equal(true, _h.Get("/api/wh-pick?count=1")["on"]);
            // Bin counts are keyed "W2", yet the query below asks for "w2" and still gets the
            // single item, so bin lookup ignores case.
            Assert.Equal(1, Stk.O(_h.Get("/api/wh-bins")["wh"])["W2"]);
            var bin = Stk.A(_h.Get("/api/wh-bins?bin=w2&kind=wh")["items"]);
            Assert.Equal("Leche", Stk.O(Assert.Single(bin))["name"]);
            // The bins route only reads: a POST answers HTTP 405.
            Assert.Equal(405, _h.Post("/api/wh-bins", "{}").Code);
            // These routes refuse through the JSON error field rather than an HTTP status, so only
            // "error" is checked.
            foreach (string p in new[] { "/api/wh-quotes", "/api/wh-share", "/api/wh-debt" })
                Assert.Equal("not_wholesale", _h.Get(p)["error"]);
        }

        // The owner PIN check of the wholesale screens: right, wrong, and locked after five wrong tries.
        [Fact]
        public void Owner_pin_check_locks_after_five_misses()
        {
            // The right PIN passes first; five wrong tries each answer "auth", and the sixth try
            // answers "wait" even with the right PIN, so the lockout wins over a correct PIN.
            Assert.Equal(true, _h.Post("/api/wh-ownerok", "{\"pass\":\"1234\",\"what\":\"debt\"}")["ok"]);
            for (int i = 0; i < 5; i++) Assert.Equal("auth", _h.Post("/api/wh-ownerok", "{\"pass\":\"9\"}")["error"]);
            Assert.Equal("wait", _h.Post("/api/wh-ownerok", "{\"pass\":\"1234\"}")["error"]);
        }

        // A count adds the arrived quantity, reports unknown barcodes, counts into the warehouse,
        // and an import id is applied once. The history entry posted after it carries the stock
        // before and after from the host.
        [Fact]
        public void Stocktake_and_its_history()
        {
            // One known barcode arriving 6 and one unknown barcode: only the known one yields a
            // row, and the unknown comes back under "missing".
            Reply r = _h.Post("/api/stocktake", "{\"items\":[{\"barcode\":\"8410000000048\",\"arriveQty\":6},{\"barcode\":\"000999\"}]}");
            var row = Stk.O(Stk.A(r["rows"])[0]);
            // Compares the difference rather than absolute stock, because earlier tests in the
            // collection may already have moved this product's shop stock.
            Assert.Equal(6.0, Stk.D(row["after"]) - Stk.D(row["before"]));
            Assert.Equal(new object[] { "000999" }, Stk.A(r["missing"]));
            // Keeps the shop stock after the count; the history check below measures against it.
            double before = Stk.D(row["after"]);
            string imp = "{\"importId\":\"imp-t1\",\"items\":[{\"barcode\":\"8410000000048\",\"add\":2,\"toWh\":true}]}";
            // With toWh the add of 2 goes to the warehouse, and "after" is 2, so warehouse stock
            // was 0 before.
            Assert.Equal(2.0, Stk.D(Stk.O(Stk.A(_h.Post("/api/stocktake", imp)["rows"])[0])["after"]));
            // The same importId a second time is not applied; the reply flags dup, and the next
            // line shows the warehouse still at 2, not 4.
            Assert.Equal(true, _h.Post("/api/stocktake", imp)["dup"]);
            Assert.Equal(2.0, Stk.D(Stk.Prod(_h, "8410000000048")["stockWarehouse"]));
            Assert.Equal("empty", _h.Post("/api/stocktake", "{\"items\":[]}")["error"]);

            // Stock is lowered by 1 first, to before−1. The history entry below then reports after
            // as before−1 and before as (before−1)−(−1) = before. These values come from the
            // host's current stock, not from applying the add a second time.
            _h.Post("/api/stocktake", "{\"items\":[{\"barcode\":\"8410000000048\",\"add\":-1}]}");
            string h = "{\"uid\":\"st-t1\",\"by\":\"jefe\",\"items\":[{\"barcode\":\"8410000000048\",\"add\":-1}]}";
            Assert.Equal(true, _h.Post("/api/stocktake-history", h)["ok"]);
            // Reposting the same uid is flagged dup rather than stored twice.
            Assert.Equal(true, _h.Post("/api/stocktake-history", h)["dup"]);
            var item = Stk.O(Stk.A(Stk.O(_h.Get("/api/stocktake-history?uid=st-t1")["row"])["items"])[0]);
            Assert.Equal(before, Stk.D(item["before"]));
            Assert.Equal(before - 1, Stk.D(item["after"]));
            Assert.Contains(Stk.A(_h.Get("/api/stocktake-history")["rows"]), o => (string)Stk.O(o)["uid"] == "st-t1");
            Assert.Equal("missing", _h.Get("/api/stocktake-history?uid=st-none")["error"]);
            // An entry with no items is skipped with the reason "empty" rather than refused; an
            // entry with no uid is refused as "bad".
            Assert.Equal("empty", _h.Post("/api/stocktake-history", "{\"uid\":\"st-t2\",\"items\":[]}")["skipped"]);
            Assert.Equal("bad", _h.Post("/api/stocktake-history", "{\"items\":[{\"barcode\":\"1\"}]}")["error"]);
        }

        // The history route's ops: a handheld's scan log, and the owner-only flag that tells a
        // handheld to clear its set password.
        [Fact]
        public void Stocktake_history_scanlog_and_setpw()
        {
            // Two rows are posted but n is 1: the row without a barcode or product id is not
            // logged. The device name comes from the d query parameter, and the barcode query
            // below returns it as "dev".
            Assert.Equal(1, _h.Post("/api/stocktake-history?op=scanlog&d=pda-t1",
                "{\"rows\":[{\"uid\":\"sl-t1\",\"bc\":\"8410000000055\",\"pid\":5,\"q\":2},{\"uid\":\"sl-t2\",\"q\":1}]}")["n"]);
            var log = _h.Get("/api/stocktake-history?op=scanlog&bc=8410000000055");
            Assert.Equal("pda-t1", Stk.O(Assert.Single(Stk.A(log["rows"])))["dev"]);

            // Without a user the clear is refused with "owner"; the same call as Stk.User("jefe")
            // succeeds.
            Assert.Equal("owner", _h.Post("/api/stocktake-history?op=setpw-clear", "{\"dev\":\"pda-t1\"}")["error"]);
            Assert.Equal(true, _h.Post("/api/stocktake-history?op=setpw-clear", "{\"dev\":\"pda-t1\"}", Stk.User("jefe"))["ok"]);
            Assert.Equal(true, _h.Get("/api/stocktake-history?op=setpw&d=pda-t1")["clear"]);
            Assert.Contains("pda-t1", Stk.A(_h.Get("/api/stocktake-history?op=setpw-list")["devs"]));
            // The device reporting setpw-done resets its flag, so the next read answers false.
            _h.Post("/api/stocktake-history?op=setpw-done&d=pda-t1", "{}");
            Assert.Equal(false, _h.Get("/api/stocktake-history?op=setpw&d=pda-t1")["clear"]);
        }

        // A held count is parked, listed and claimed (a retried claim from the same till gets it again);
        // its uid cannot be parked again; one deleted is no longer there to claim.
        [Fact]
        public void Held_stocktakes()
        {
            // The listing reports rowsN, the number of rows, for this one-row hold.
            string hold = "{\"op\":\"hold\",\"hold\":{\"uid\":\"hs-t1\",\"name\":\"Pasillo 3\",\"rows\":[{\"barcode\":\"8410000000055\",\"qty\":3}]}}";
            Assert.Equal(true, _h.Post("/api/held-stocktakes", hold)["ok"]);
            Assert.Contains(Stk.A(_h.Get("/api/held-stocktakes")["holds"]), o => (string)Stk.O(o)["uid"] == "hs-t1" && Stk.D(Stk.O(o)["rowsN"]) == 1);
            Assert.Equal("Pasillo 3", Stk.O(_h.Post("/api/held-stocktakes", "{\"op\":\"claim\",\"uid\":\"hs-t1\"}")["hold"])["name"]);
            // A second claim of the same uid from the same caller does not fail; it returns the
            // hold flagged "again".
            Assert.Equal(true, _h.Post("/api/held-stocktakes", "{\"op\":\"claim\",\"uid\":\"hs-t1\"}")["again"]);
            // Once claimed, the uid cannot be held again: the reply answers "gone".
            Assert.Equal(true, _h.Post("/api/held-stocktakes", hold)["gone"]);
            _h.Post("/api/held-stocktakes", hold.Replace("hs-t1", "hs-t2"));
            // After a delete, claiming the uid answers the "claimed" error.
            Assert.Equal(true, Stk.Ok(_h.Post("/api/held-stocktakes", "{\"op\":\"delete\",\"uid\":\"hs-t2\"}"))["ok"]);
            Assert.Equal("claimed", _h.Post("/api/held-stocktakes", "{\"op\":\"claim\",\"uid\":\"hs-t2\"}")["error"]);
            Assert.Equal("rows", _h.Post("/api/held-stocktakes", "{\"op\":\"hold\",\"hold\":{\"uid\":\"hs-t3\"}}")["error"]);
            // A uid containing a space is refused, and an unknown op answers "op".
            Assert.Equal("uid", _h.Post("/api/held-stocktakes", "{\"op\":\"claim\",\"uid\":\"a b\"}")["error"]);
            Assert.Equal("op", _h.Post("/api/held-stocktakes", "{\"op\":\"x\"}")["error"]);
        }

        // Missing goods of a count: listed open, one brought back (stock rises once, a resend with
        // the same token is a duplicate), one cleared; surplus goods are decided once.
        [Fact]
        public void Stocktake_missing_and_extra()
        {
            // "changed" counts the missing rows written by this add.
            Assert.Equal(1, _h.Post("/api/stk-miss", "{\"op\":\"add\",\"rows\":[{\"id\":\"m-t1\",\"barcode\":\"8410000000055\",\"po\":\"po-m1\",\"n\":2}]}")["changed"]);
            Assert.Contains(Stk.A(_h.Get("/api/stk-miss")["rows"]), o => (string)Stk.O(o)["id"] == "m-t1");
            Assert.Single(Stk.A(_h.Get("/api/stk-miss?po=po-m1")["rows"]));
            // Stock is read just before the return so the rise of 2 is measured from here.
            double s0 = Stk.D(Stk.Prod(_h, "8410000000055")["stockShop"]);
            // Row m-t2 was never added, yet the return is accepted; tok identifies this send so
            // that a resend can be recognised.
            string back = "{\"op\":\"back\",\"row\":{\"id\":\"m-t2\",\"barcode\":\"8410000000055\",\"productId\":5,\"n\":2},\"qty\":2,\"tok\":\"tk1\"}";
            Reply b = _h.Post("/api/stk-miss", back);
            Assert.Equal(s0 + 2, Stk.D(b["after"]));
            // The resend with tok tk1 answers "mine", and the next line shows stock still at s0+2,
            // not s0+4.
            Assert.Equal(true, _h.Post("/api/stk-miss", back)["mine"]);
            Assert.Equal(s0 + 2, Stk.D(Stk.Prod(_h, "8410000000055")["stockShop"]));
            Assert.Equal("clear", Stk.O(Stk.A(_h.Post("/api/stk-miss", "{\"op\":\"clear\",\"ids\":[\"m-t1\"]}")["rows"])[0])["st"]);
            // A row that was cleared cannot be brought back: the return answers "cleared". A
            // return with qty 0 answers "qty".
            Assert.Equal("cleared", _h.Post("/api/stk-miss", back.Replace("m-t2", "m-t1"))["error"]);
            Assert.Equal("qty", _h.Post("/api/stk-miss", "{\"op\":\"back\",\"row\":{\"id\":\"m-t3\",\"barcode\":\"1\",\"n\":1},\"qty\":0}")["error"]);
            Assert.Equal("empty", _h.Post("/api/stk-miss", "{\"op\":\"add\",\"rows\":[]}")["error"]);

            Assert.Equal(1, _h.Post("/api/stk-extra", "{\"op\":\"add\",\"rows\":[{\"id\":\"x-t1\",\"hist\":\"st-x\",\"po\":\"po-x1\",\"barcode\":\"8410000009999\",\"n\":1}]}")["added"]);
            Assert.Contains(Stk.A(_h.Get("/api/stk-extra")["rows"]), o => (string)Stk.O(o)["id"] == "x-t1");
            // Keep decides x-t1; a later ret on it is flagged dup, and its state stays "keep".
            Assert.Equal(1, _h.Post("/api/stk-extra", "{\"op\":\"keep\",\"ids\":[\"x-t1\"]}")["changed"]);
            Assert.Equal(true, _h.Post("/api/stk-extra", "{\"op\":\"ret\",\"ids\":[\"x-t1\"]}")["dup"]);
            Assert.Equal("keep", Stk.O(Assert.Single(Stk.A(_h.Get("/api/stk-extra?po=po-x1")["rows"])))["st"]);
            // A body that is not JSON answers "bad".
            Assert.Equal("bad", _h.Post("/api/stk-extra", "nope")["error"]);
        }

        // A package is uploaded in chunks (a wrong offset is refused) and opened; its
        // signature cannot be checked here (no signing key in these sources), so open refuses
        // it, start finds no opened package, and status/list/report answer.
        [Fact]
        public void Bohao_package_upload_and_signature_refusal()
        {
            // Splits the package at byte 100 into two base64 chunks.
            byte[] zip = BohaoPkg.Package("phone");
            string b1 = Convert.ToBase64String(zip, 0, 100), b2 = Convert.ToBase64String(zip, 100, zip.Length - 100);
            // "have" is the number of bytes held so far for this id.
            Assert.Equal(100, _h.Post("/api/bohao-import/upload", "{\"id\":\"pkg-t0001\",\"off\":0,\"b64\":\"" + b1 + "\"}")["have"]);
            // Offset 5 does not match the 100 bytes already held, so the chunk is refused; at
            // offset 100 it is accepted and have equals the zip length.
            Assert.Equal("off", _h.Post("/api/bohao-import/upload", "{\"id\":\"pkg-t0001\",\"off\":5,\"b64\":\"" + b2 + "\"}")["error"]);
            Assert.Equal(zip.Length, _h.Post("/api/bohao-import/upload", "{\"id\":\"pkg-t0001\",\"off\":100,\"b64\":\"" + b2 + "\"}")["have"]);
            // An id of a different form is refused with "id".
            Assert.Equal("id", _h.Post("/api/bohao-import/upload", "{\"id\":\"BAD\",\"off\":0,\"b64\":\"\"}")["error"]);

            Reply open = _h.Post("/api/bohao-import/open", "{\"id\":\"pkg-t0001\"}");
            Assert.Equal("sig", open["error"]);
            _h.Post("/api/bohao-import/upload", "{\"id\":\"pkg-t0002\",\"off\":0,\"b64\":\"" + Convert.ToBase64String(BohaoPkg.Package("net")) + "\"}");
            Assert.Equal("sig", _h.Post("/api/bohao-import/open", "{\"id\":\"pkg-t0002\"}")["error"]);
            // Bytes that are not a zip answer "notzip", and an id never uploaded answers "nofile".
            _h.Post("/api/bohao-import/upload", "{\"id\":\"pkg-t0003\",\"off\":0,\"b64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("not a zip")) + "\"}");
            Assert.Equal("notzip", _h.Post("/api/bohao-import/open", "{\"id\":\"pkg-t0003\"}")["error"]);
            Assert.Equal("nofile", _h.Post("/api/bohao-import/open", "{\"id\":\"pkg-t0009\"}")["error"]);

            // Start and report both need an opened package, and none was opened here.
            Assert.Equal("nopkg", _h.Post("/api/bohao-import/start", "{\"pkg\":\"ab12cd34-0123456789\"}")["error"]);
            Assert.Equal(false, _h.Get("/api/bohao-import/status")["running"]);
            Assert.Empty(Stk.A(_h.Get("/api/bohao-import/list")["items"]));
            Assert.Equal("noreport", _h.Get("/api/bohao-import/report?pkg=ab12cd34-0123456789")["error"]);
            Assert.Equal(404, _h.Get("/api/bohao-import/open").Code);
        }
    }

    /// <summary>An import package as the exporter writes it: listed files, their hashes, and an auth block.</summary>
    static class BohaoPkg
    {
        /// <summary>
        /// Builds the import zip in memory. via picks the auth block: "phone" gives the
        /// challenge-and-reply form; anything else gives the net form.
        /// </summary>
        public static byte[] Package(string via)
        {
            // The ordinal SortedDictionary fixes the file order (products.jsonl before
            // suppliers.jsonl), so the hash list and the canonical text come out the same on every
            // run.
            var files = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "suppliers.jsonl", "{\"bid\":\"s1\",\"name\":\"Bebidas Mar\",\"code\":\"12\"}\n{\"bid\":\"s2\",\"name\":\"Frutas Rio\",\"code\":\"12\"}\n" },
                { "products.jsonl", "{\"barcode\":\"8410000000031\",\"name\":\"Pan\",\"stock\":3}\n{\"barcode\":\"8499000000017\",\"name\":\"Nuevo\",\"stock\":4,\"codes\":[\"8410000000048\"]}\n{\"barcode\":\"\",\"name\":\"sin codigo\"}\n" },
            };
            var hashes = new StringBuilder();
            var canon = new StringBuilder();
            foreach (var f in files)
            {
                // Each file is hashed over its UTF-8 bytes. hashes gathers "name":"hash" pairs for
                // the manifest's files object, and canon gathers one "name:hash" line per file.
                string h = Hex(Encoding.UTF8.GetBytes(f.Value));
                hashes.Append(hashes.Length > 0 ? "," : "").Append("\"").Append(f.Key).Append("\":\"").Append(h).Append("\"");
                canon.Append(f.Key).Append(':').Append(h).Append('\n');
            }
            // contentSha is the SHA-256 of those canonical lines, and the same value is repeated
            // inside the auth block.
            string sha = Hex(Encoding.UTF8.GetBytes(canon.ToString()));
            string auth = via == "phone"
                ? "{\"via\":\"phone\",\"code\":\"AB12CD34\",\"sha\":\"" + sha + "\",\"chal\":\"0123456789\",\"reply\":\"ABCDEFGHJKMNPQRS\"}"
                : "{\"via\":\"net\",\"code\":\"AB12CD34\",\"sha\":\"" + sha + "\",\"pc\":\"PC1\",\"nonce\":\"n1\",\"claimId\":\"c1\",\"ticket\":{\"t\":1,\"sig\":\"AAAA\"},\"done\":{\"t\":2,\"sig\":\"AAAA\"}}";
            string manifest = "{\"kind\":\"torrelor-import\",\"source\":\"bohao\",\"fmt\":1,\"shop\":\"Tienda\",\"files\":{" + hashes
                + "},\"contentSha\":\"" + sha + "\",\"auth\":" + auth + "}";
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposal of the archive. The
                // archive finishes writing the zip when disposed, so ToArray must come after this
                // inner block.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // The manifest is written as the first entry, followed by each listed file.
                    Put(z, "manifest.json", manifest);
                    foreach (var f in files) Put(z, f.Key, f.Value);
                }
                return ms.ToArray();
            }
        }

        static void Put(ZipArchive z, string name, string text)
        {
            // Encoding.UTF8.GetBytes emits no byte-order mark, so the entry bytes are exactly the
            // bytes that were hashed.
            using (var s = z.CreateEntry(name).Open()) { byte[] b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }
        }

        static string Hex(byte[] data)
        {
            // Lower-case SHA-256 hex without dashes: 64 characters.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}

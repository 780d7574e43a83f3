/*
 * Tests the shop's product and catalogue features end to end: most tests send GET and POST
 * requests through the host supplied by the "sales-shop" xUnit collection fixture and check fields
 * of the JSON replies, including the error code each route gives for bad input. The class
 * implements no class fixture, so that host is shared by every test in the collection, which xUnit
 * runs one at a time; products and records a test adds stay for later tests. Re-posting the same
 * barcode or uid returns the existing product or number rather than a new one. The phone test runs
 * a second, in-process instance seeded from its own shop.json. The spreadsheet test calls
 * MainForm's RPC handler by reflection with .xlsx, .ods and .xls files that the Zip and Xls
 * helpers build in memory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace SyraLor.Tests
{
    // Products and catalogue.
    [Collection("sales-shop")]
    public class CatalogTests
    {
        readonly PosProc _h;
        public CatalogTests(SalesShopHost h) { _h = h.P; }

        /// <summary>
        /// Takes the id from the reply's "product" entry. The first test uses it to show that
        /// adding a known barcode again returns the same product.
        /// </summary>
        static int Id(Reply r) { return (int)Sj.D(r["product"])["id"]; }

        [Fact]
        public void Added_product_is_found_by_code_name_category_and_discount()
        {
            Reply add = _h.Post("/api/product-add", new { barcode = "8420000000099", name = "Yogur Catalogo", price = 0.45, stock = 6, category = "Lacteos" });
            Assert.Equal(true, add["ok"]);
            int id = Id(add);
            // The second add of the same barcode must give back the first id, and the name check
            // that follows still expects the first name, so this add neither creates a product nor
            // renames the existing one.
            Assert.Equal(id, Id(_h.Post("/api/product-add", new { barcode = "8420000000099", name = "Yogur otra vez", price = 9 })));

            Assert.Equal("Yogur Catalogo", _h.Get("/api/product?barcode=8420000000099")["name"]);
            Assert.Contains(Sj.A(_h.Get("/api/products?q=yogur")["products"]), p => (int)Sj.D(p)["id"] == id);
            Assert.Contains(Sj.A(_h.Get("/api/catalog-find?q=yogur")["products"]), p => (int)Sj.D(p)["id"] == id);
            Assert.Contains(Sj.A(_h.Get("/api/catalog-counts")["rows"]), row => (string)Sj.A(row)[0] == "Lacteos");
            Assert.Contains(Sj.A(_h.Get("/api/catalog-products?cat=Lacteos")["products"]), p => (int)Sj.D(p)["id"] == id);
            // Without an id, the barcode clashes with the product just added. Passing that
            // product's own id leaves no clash, which is the case of editing the product itself.
            Assert.Equal("barcode", Sj.D(Sj.A(_h.Get("/api/code-check?barcode=8420000000099")["clash"]).Single())["field"]);
            Assert.Empty(Sj.A(_h.Get("/api/code-check?barcode=8420000000099&id=" + id)["clash"]));

            Assert.Equal(15, _h.Post("/api/product-discount", new { barcode = "8420000000099", discount = 15 })["discount"]);
            Assert.Contains(Sj.A(_h.Get("/api/discount-products")["products"]), p => (int)Sj.D(p)["id"] == id);
            // This is only a lower bound, because other tests in the shared host add products too.
            Assert.True((int)_h.Get("/api/prod-digest")["total"] >= 10);
            Assert.Equal(true, _h.Get("/api/prod-snap")["ok"]);
            Assert.Equal("hub", _h.Get("/api/prod-rebuild")["role"]);
        }

        [Fact]
        public void A_query_pages_past_its_first_hits()
        {
            for (int i = 0; i < 90; i++)
                _h.Post("/api/product-add", new { barcode = "84500000" + i.ToString("D5"), name = "Paginado " + i, price = 1, category = "Paginas" });
            // Re-adding the same 90 barcodes on a later run returns the existing products, so
            // total stays 90. With limit 40 and offset 80, only 90 − 80 = 10 hits are left for
            // this page.
            Reply page = _h.Get("/api/products?q=paginado&limit=40&offset=80");
            Assert.Equal(10, Sj.A(page["products"]).Length);
            Assert.Equal(90, page["total"]);
        }

        [Fact]
        public void Product_routes_refuse_a_missing_code_and_the_wrong_method()
        {
            // Each route guard is checked once: a missing barcode, GET on a POST route and POST on
            // a GET route (both 405), id 0, and merging a product into itself.
            Assert.Equal("barcode", _h.Post("/api/product-add", new { })["error"]);
            Assert.Equal(405, _h.Get("/api/product-add").Code);
            Assert.Equal(405, _h.Post("/api/catalog-counts", new { }).Code);
            Assert.Equal("ids", _h.Post("/api/product-codes", new { id = 0 })["error"]);
            Assert.Equal("ids", _h.Post("/api/product-merge", new { into = 10, from = 10 })["error"]);
        }

        [Fact]
        public void Merge_joins_stock_and_codes_and_a_code_can_be_split_off_again()
        {
            // LECHECAT1 becomes an extra code of product 10, so offering the same code to product
            // 11 is refused.
            Reply codes = _h.Post("/api/product-codes", new { id = 10, barcode = "8420000000010", add = new[] { "LECHECAT1" } });
            Assert.Equal(new object[] { "LECHECAT1" }, Sj.A(codes["added"]));
            Assert.Equal("LECHECAT1", Sj.D(Sj.A(_h.Post("/api/product-codes", new { id = 11, add = new[] { "LECHECAT1" } })["refused"]).Single())["code"]);

            Reply m = _h.Post("/api/product-merge", new { into = 10, from = 11, uid = "cat-merge-1" });
            // After the join, the kept product shows stock 15, lists product 11's barcode among
            // its codes, and that barcode now finds product 10.
            Assert.Equal(15.0, Sj.N(Sj.D(m["into"])["stock"]));
            Assert.Contains("8420000000011", Sj.A(m["codes"]).Cast<string>());
            Assert.Equal(10, _h.Get("/api/product?barcode=8420000000011")["id"]);
            Assert.Contains(Sj.A(_h.Get("/api/product-merge")["rows"]), r => (string)Sj.D(r)["uid"] == "cat-merge-1");
            // Product 11 no longer exists, so a second merge from it fails with from_gone instead
            // of joining twice.
            Assert.Equal("from_gone", _h.Post("/api/product-merge", new { into = 10, from = 11 })["error"]);
            Reply gone = Sj.Until(() => _h.Get("/api/sync-gone"), r => Sj.A(r["deletedProducts"]).Any(p => (int)Sj.D(p)["id"] == 11));
            Assert.Contains(Sj.A(gone["deletedProducts"]), p => (int)Sj.D(p)["id"] == 11);

            // Splitting the extra code off product 10 makes it a product of its own with that code
            // as barcode. An unknown code gives "code" and a missing one gives "args".
            Reply split = _h.Post("/api/codestock-split", new { id = 10, code = "LECHECAT1", name = "Leche Catalogo Sin Lactosa", uid = "cat-split-1" });
            Assert.Equal(true, split["ok"]);
            Assert.Equal("LECHECAT1", _h.Get("/api/product?barcode=LECHECAT1")["barcode"]);
            Assert.Contains(Sj.A(_h.Get("/api/codestock-splits")["items"]), r => (string)Sj.D(r)["uid"] == "cat-split-1");
            Assert.Equal("code", _h.Post("/api/codestock-split", new { id = 10, code = "NOTHERE1" })["error"]);
            Assert.Equal("args", _h.Post("/api/codestock-split", new { id = 10 })["error"]);
        }

        [Fact]
        public void Product_photo_is_saved_and_served_by_media_and_code()
        {
            byte[] jpeg = new byte[64];
            // The buffer is 64 bytes that begin with the JPEG start marker FF D8 and end with the
            // end marker FF D9; the bytes between them are zero.
            jpeg[0] = 0xFF; jpeg[1] = 0xD8; jpeg[62] = 0xFF; jpeg[63] = 0xD9;
            Reply r = _h.Post("/api/product-image", new { id = "12", barcode = "8420000000012", jpeg = Convert.ToBase64String(jpeg) });
            // The file is stored as img/p12.jpg and must come back byte for byte both under /media
            // and by barcode.
            Assert.Equal("img/p12.jpg", r["image"]);
            Reply media = _h.Get("/media/p12.jpg");
            Assert.Equal("image/jpeg", media.ContentType);
            Assert.Equal(jpeg, media.Bytes);
            Assert.Equal(jpeg, _h.Get("/api/product-image?b=8420000000012").Bytes);
            // %2F is an encoded '/', so this path points out of the media folder to shop.json and
            // must give 404.
            Assert.Equal(404, _h.Get("/media/..%2Fshop.json").Code);
            Assert.Equal("b64", _h.Post("/api/product-image", new { id = "12", jpeg = "not base64!" })["error"]);
        }

        [Fact]
        public void Cleanup_moves_unsold_products_to_the_bin_with_the_owner_password_and_restores_them()
        {
            // The delete request carries the same criteria as the scan query string (30 days,
            // stock 1 and the search text).
            var crit = new { days = 30, stock = 1, q = "limpia cristales" };
            Reply scan = Sj.Until(() => _h.Get("/api/prod-clean/scan?days=30&stock=1&q=limpia%20cristales"), r => true.Equals(r["ready"]));
            Assert.Contains(Sj.A(scan["rows"]), r => (int)Sj.D(r)["id"] == 12);
            // A wrong password is refused with "auth" before anything is deleted; the next call
            // uses the password the host accepts.
            Assert.Equal("auth", _h.Post("/api/prod-clean/delete", new { pass = "0000", ids = new[] { 12 }, crit })["error"]);
            Reply del = _h.Post("/api/prod-clean/delete", new { pass = "1234", ids = new[] { 12 }, crit });
            Assert.Equal(1, del["n"]);
            Assert.Equal("not_found", _h.Get("/api/product?barcode=8420000000012")["error"]);
            // The delete returns a batch id. The bin lists the product under that batch, and
            // restoring the whole batch (all = true) brings product 12 back under its barcode.
            string batch = (string)del["batch"];
            Assert.Contains(Sj.A(_h.Get("/api/prod-clean/bin")["batches"]), b => (string)Sj.D(b)["b"] == batch);
            Assert.Equal(12, Sj.D(Sj.A(_h.Get("/api/prod-clean/bin-items?b=" + batch)["rows"]).Single())["id"]);
            Assert.Equal(1, _h.Post("/api/prod-clean/restore", new { b = batch, all = true })["n"]);
            Assert.Equal(12, _h.Get("/api/product?barcode=8420000000012")["id"]);
            Assert.Equal("batch", _h.Post("/api/prod-clean/restore", new { b = "no-such-batch" })["error"]);
            Assert.Equal(404, _h.Get("/api/prod-clean/nothing").Code);
        }

        [Fact]
        public void Excel_column_map_is_kept_per_supplier_key()
        {
            // A key like "Proveedor A" is refused with "sup". A new key such as CAT-SUP-1 has a
            // null entry until a map is saved for it.
            Assert.Equal("sup", _h.Get("/api/excel-colmap?sup=Proveedor%20A")["error"]);
            Assert.Null(_h.Get("/api/excel-colmap?sup=CAT-SUP-1")["entry"]);
            Assert.Equal(true, _h.Post("/api/excel-colmap?sup=CAT-SUP-1", new { map = new { barcode = "B", name = "C" }, header = 2 })["ok"]);
            Assert.Equal("C", Sj.D(Sj.D(_h.Get("/api/excel-colmap?sup=CAT-SUP-1")["entry"])["map"])["name"]);
            // A body without a map is refused with "body" and leaves the saved entry unchanged for
            // that key.
            Assert.Equal("body", _h.Post("/api/excel-colmap?sup=CAT-SUP-1", new { x = 1 })["error"]);
        }

        [Fact]
        public void Per_code_stock_starts_on_a_fresh_till_and_its_migration_report_is_marked_seen()
        {
            Assert.Equal(true, _h.Get("/api/codestock-opts")["ok"]);
            // Per-code stock starts once the product index is there (built for the first lookup).
            _h.Get("/api/product?barcode=8420000000010");
            Sj.Until(() => _h.Get("/api/codestock"), r => true.Equals(r["ok"]));
            // That first build moves the till to per-code stock once and leaves its report for the
            // till to show, until it is marked seen.
            Assert.Equal(false, _h.Get("/api/codestock-migrate")["seen"]);
            Assert.Equal(true, _h.Post("/api/codestock-migrate", new { })["ok"]);
            Assert.Equal(true, _h.Get("/api/codestock-migrate")["seen"]);
            // The codestock route is GET-only, id 0 is refused with "args", and order numbers
            // start with PED-.
            Assert.Equal(405, _h.Post("/api/codestock", new { }).Code);
            Assert.Equal("args", _h.Post("/api/codestock-ok", new { id = 0 })["error"]);
            Assert.StartsWith("PED-", (string)_h.Get("/api/codestock-order-no")["no"]);
        }

        // A purchase order is numbered once per uid and listed; mailing it goes to the shop's
        // SMTP server, here one on this machine that does not answer.
        [Fact]
        public void Purchase_order_is_numbered_once_and_its_mail_fails_at_an_unreachable_server()
        {
            var order = new { uid = "cat-po-1", supplier = new { code = "CAT-SUP-9", name = "Proveedor Nueve" }, lines = new[] { new { id = 10, qty = 6 } } };
            string no = (string)_h.Post("/api/codestock-order", order)["no"];
            // Posting the same uid twice returns the same number, so a resent order is not
            // numbered again.
            Assert.Equal(no, _h.Post("/api/codestock-order", order)["no"]);
            Assert.Contains(Sj.A(_h.Get("/api/codestock-orders?supplier=CAT-SUP-9")["orders"]), o => (string)Sj.D(o)["no"] == no);
            Assert.Equal("empty", _h.Post("/api/codestock-order", new { uid = "cat-po-2", lines = new object[0] })["error"]);

            var mail = new { to = "compras@proveedor.example", no, pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 pedido")) };
            // Without stored mail settings the send is refused with no_mail. After mail.json
            // points at port 1 on loopback, it fails with "send" instead, which separates missing
            // settings from a failed connection.
            Assert.Equal("no_mail", _h.Post("/api/codestock-order-mail", mail)["error"]);
            _h.Post("/api/store?f=mail.json", new { host = "127.0.0.1", port = 1, from = "tienda@tienda.example", ssl = false });
            Assert.Equal("send", _h.Post("/api/codestock-order-mail", mail)["error"]);
            Assert.Equal("to", _h.Post("/api/codestock-order-mail", new { to = "nadie" })["error"]);
        }

        // The phone seed: this PC itself gets only the sales parts; a phone paired with the join
        // code gets the product files.
        [Fact]
        public void Phone_seed_serves_sales_here_and_product_files_to_a_paired_phone()
        {
            Assert.Equal("phone_only", _h.Get("/api/phone-seed?part=files")["error"]);
            Assert.Equal(true, _h.Get("/api/phone-seed?part=saleuids&n=5")["ok"]);

            // The lambda reads key on every call, so requests made before pairing carry a null
            // AuthCode and later ones carry the key returned by the join.
            string key = null;
            // This instance starts from its own two-product shop.json, so its seed reports
            // productN 2 whatever the shared host holds.
            using (var ip = new InProc(d => File.WriteAllText(Path.Combine(d, "shop.json"),
                "{\"products\":[{\"id\":1,\"barcode\":\"8420000000501\",\"name\":\"Tel A\",\"price\":1},{\"id\":2,\"barcode\":\"8420000000502\",\"name\":\"Tel B\",\"price\":2}],\"nextId\":3}")))
            {
                // A request from a phone on the LAN, the way the listener hands one to Handle.
                Func<string, string, string, Reply> phone = (method, path, body) =>
                {
                    object req = ip.Req(method, path, body);
                    Type t = req.GetType();
                    // The fields are set by name through reflection, so renaming any of them in
                    // the request type breaks this test at run time rather than at compile time.
                    t.GetField("RemoteIp").SetValue(req, IPAddress.Parse("192.168.1.77"));
                    t.GetField("DeviceId").SetValue(req, "cat-phone-1");
                    t.GetField("DeviceKind").SetValue(req, "phone");
                    t.GetField("AuthCode").SetValue(req, key);
                    return InProc.Res(ip.Call("Handle", req));
                };
                Assert.Equal("need_pair", phone("GET", "/api/phone-seed?part=files", null)["error"]);
                // The join code comes from a local /api/info call. Joining with it as the same
                // device id returns the key that later requests send as AuthCode.
                string code = (string)ip.Local("GET", "/api/info")["joinCode"];
                key = (string)phone("POST", "/api/peer/join", "{\"code\":\"" + code + "\",\"deviceId\":\"cat-phone-1\",\"kind\":\"phone\"}")["key"];
                Reply seed = phone("GET", "/api/phone-seed?part=files", null);
                Assert.Equal(200, seed.Code);
                Assert.Equal(2, seed["productN"]);
            }
        }

        // Spreadsheet import: the page sends the file to MainForm as a torrelor-rpc "xlsx" op and
        // gets the first sheet back as CSV, for .xlsx, .ods and old .xls alike.
        [Fact]
        public void Spreadsheets_of_each_kind_come_back_as_csv_through_the_ui_rpc()
        {
            Type mf = typeof(HttpHost).Assembly.GetType("SyraLor.MainForm");
            // GetUninitializedObject makes the form without running any constructor or creating a
            // window, and SuppressFinalize stops the finalizer from running on that unconstructed
            // object. RunRpc is private, so it is reached by reflection.
            object form = FormatterServices.GetUninitializedObject(mf);
            GC.SuppressFinalize(form);
            MethodInfo rpc = mf.GetMethod("RunRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<byte[], string> csv = file =>
            {
                // The request text is four lines: "torrelor-rpc", the sequence number 7, the op
                // name and a JSON body. The reply must repeat the first two lines before its JSON.
                string reply = (string)rpc.Invoke(form, new object[] { "torrelor-rpc\n7\nxlsx\n{\"b64\":\"" + Convert.ToBase64String(file) + "\"}" });
                Assert.StartsWith("torrelor-rpc\n7\n", reply);
                var o = Sj.D(PosProc.Json.DeserializeObject(reply.Substring("torrelor-rpc\n7\n".Length)));
                // A failure is returned as "error:" plus the message, so a single Assert.Equal
                // checks both outcomes.
                return o.ContainsKey("csv") ? (string)o["csv"] : "error:" + o["error"];
            };
            // The code must come out whole as 8420000000077, even though the xlsx stores it as
            // 8.420000000077E+12.
            string want = "Codigo,Nombre,Precio\r\n8420000000077,Agua Hoja,0.5\r\n";

            // The header cells are shared strings 0 to 2 (t="s"). lastSi supplies string 3, the
            // name in row 2.
            Func<string, byte[]> xlsx = lastSi => Zip(
                Tuple.Create("xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Codigo</t></si><si><t>Nombre</t></si><si><t>Precio</t></si>" + lastSi + "</sst>"),
                Tuple.Create("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c></row>"
                    + "<row r=\"2\"><c r=\"A2\"><v>8.420000000077E+12</v></c><c r=\"B2\" t=\"s\"><v>3</v></c><c r=\"C2\"><v>0.5</v></c></row></sheetData></worksheet>"));
            Assert.Equal(want, csv(xlsx("<si><t>Agua Hoja</t></si>")));
            // A phonetic run (furigana) after the text is not part of the visible string.
            Assert.Equal(want, csv(xlsx("<si><t>Agua Hoja</t><rPh sb=\"0\" eb=\"4\"><t>アグア</t></rPh><phoneticPr fontId=\"1\"/></si>")));

            const string t = "urn:oasis:names:tc:opendocument:xmlns:table:1.0", of = "urn:oasis:names:tc:opendocument:xmlns:office:1.0", tx = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            Func<string, string> s = v => "<table:table-cell office:value-type=\"string\"><text:p>" + v + "</text:p></table:table-cell>";
            Func<string, string> n = v => "<table:table-cell office:value-type=\"float\" office:value=\"" + v + "\"/>";
            // The trailing cell repeated 3 times and the 9 repeated empty rows must add no extra
            // columns or lines to the CSV.
            Assert.Equal(want, csv(Zip(Tuple.Create("mimetype", "application/vnd.oasis.opendocument.spreadsheet"),
                Tuple.Create("content.xml", "<office:document-content xmlns:office=\"" + of + "\" xmlns:table=\"" + t + "\" xmlns:text=\"" + tx + "\"><office:body><office:spreadsheet><table:table>"
                    + "<table:table-row>" + s("Codigo") + s("Nombre") + s("Precio") + "</table:table-row>"
                    + "<table:table-row>" + n("8420000000077") + s("Agua Hoja") + n("0.5") + "<table:table-cell table:number-columns-repeated=\"3\"/></table:table-row>"
                    + "<table:table-row table:number-rows-repeated=\"9\"><table:table-cell/></table:table-row></table:table></office:spreadsheet></office:body></office:document-content>"))));

            Assert.Equal(want, csv(Xls(new[] { new object[] { "Codigo", "Nombre", "Precio" }, new object[] { 8420000000077.0, "Agua Hoja", 0.5 } })));
            // A sheet whose only row holds two numbers comes back as the error "empty sheet".
            Assert.Equal("error:empty sheet", csv(Xls(new[] { new object[] { 1.0, 2.0 } })));
        }

        static byte[] Zip(params Tuple<string, string>[] files)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed, which is when the central
            // directory is written, so ToArray runs after the using. Entries are written as UTF-8
            // without a BOM.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files)
                    using (var w = new StreamWriter(z.CreateEntry(f.Item1).Open(), new UTF8Encoding(false))) w.Write(f.Item2);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes a BIFF record: a 16-bit type, a 16-bit length, then the data. Data longer than
        /// 65535 bytes does not fit the length field.
        /// </summary>
        static void Rec(BinaryWriter w, int type, byte[] data) { w.Write((ushort)type); w.Write((ushort)data.Length); w.Write(data); }
        static byte[] B(Action<BinaryWriter> f) { var ms = new MemoryStream(); var w = new BinaryWriter(ms); f(w); w.Flush(); return ms.ToArray(); }
        /// <summary>
        /// Builds a BOF record body: BIFF8 version 0x0600 and the substream type dt (callers pass
        /// 0x05 for workbook globals and 0x10 for a worksheet), then two fixed 16-bit fields and
        /// two 32-bit fields.
        /// </summary>
        static byte[] Bof(int dt) { return B(w => { w.Write((ushort)0x0600); w.Write((ushort)dt); w.Write((ushort)0x0DBB); w.Write((ushort)0x07CC); w.Write(0); w.Write(6); }); }

        /// <summary>An Excel 97-2003 file: one BIFF8 sheet (LABEL and NUMBER cells) in an OLE2 container.</summary>
        static byte[] Xls(object[][] rows)
        {
            byte[] sheet = B(w =>
            {
                Rec(w, 0x0809, Bof(0x10));
                // The DIMENSIONS record gives rows 0 to rows.Length and columns 0 to
                // rows[0].Length, so the first row sets the sheet's width.
                Rec(w, 0x0200, B(d => { d.Write(0); d.Write(rows.Length); d.Write((ushort)0); d.Write((ushort)rows[0].Length); d.Write((ushort)0); }));
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        object v = rows[r][c];
                        ushort rr = (ushort)r, cc = (ushort)c;
                        // A LABEL record holds row, column, format 0, character count, flag 1 for
                        // UTF-16LE text, then the text. Any other value goes into a NUMBER record
                        // and must be a boxed double, or the cast throws.
                        if (v is string) Rec(w, 0x0204, B(d => { d.Write(rr); d.Write(cc); d.Write((ushort)0); d.Write((ushort)((string)v).Length); d.Write((byte)1); d.Write(Encoding.Unicode.GetBytes((string)v)); }));
                        else Rec(w, 0x0203, B(d => { d.Write(rr); d.Write(cc); d.Write((ushort)0); d.Write((double)v); }));
                    }
                Rec(w, 0x000A, new byte[0]);
            });
            byte[] name = Encoding.ASCII.GetBytes("Hoja1");
            byte[] wb = B(w =>
            {
                Rec(w, 0x0809, Bof(0x05));
                // The BOUNDSHEET record gives the offset of the sheet's BOF: the globals BOF (20
                // bytes), this record (12 + name length) and EOF (4). For "Hoja1" that is 20 + 12
                // + 5 + 4 = 41.
                Rec(w, 0x0085, B(d => { d.Write(20 + 12 + name.Length + 4); d.Write((ushort)0); d.Write((byte)name.Length); d.Write((byte)0); d.Write(name); }));
                Rec(w, 0x000A, new byte[0]);
                w.Write(sheet);
            });
            int n = Math.Max(8, (wb.Length + 511) / 512);      // 4096 bytes or more: a regular stream, no mini stream
            // The file is the header plus sectors 0 to n + 1, so 512 × (n + 3) bytes; with n = 8
            // that is 5632.
            byte[] o = new byte[512 * (n + 3)];
            var x = new BinaryWriter(new MemoryStream(o));
            // These are the compound-file signature and a 16-byte zero CLSID.
            x.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }); x.Write(new byte[16]);
            // Minor version 0x3E, major version 3, byte order 0xFFFE, sector shift 9 (512-byte
            // sectors), mini-sector shift 6, then six reserved bytes.
            x.Write((ushort)0x3E); x.Write((ushort)3); x.Write((ushort)0xFFFE); x.Write((ushort)9); x.Write((ushort)6); x.Write(new byte[6]);
            // Directory sector count 0, one FAT sector, first directory sector n + 1, transaction
            // 0, mini-stream cutoff 4096, then no mini FAT and no extra DIFAT (−2 ends a chain).
            x.Write(0); x.Write(1); x.Write(n + 1); x.Write(0); x.Write(4096); x.Write(-2); x.Write(0); x.Write(-2); x.Write(0);
            // The first DIFAT slot puts the only FAT at sector 0. In that FAT, −3 marks the FAT
            // sector and workbook sectors chain to i + 1, ending with −2 at n; the directory at n
            // + 1 also gets −2. With n = 8 that gives −3, 2 … 8, −2, −2. Its 128 entries limit the
            // workbook to 126 sectors.
            x.Write(0); for (int i = 1; i < 109; i++) x.Write(-1);
            // Sector 0 is the FAT; the workbook runs from sector 1 to n, the directory is sector n + 1.
            for (int i = 0; i < 128; i++) x.Write(i == 0 ? -3 : i < n ? i + 1 : i <= n + 1 ? -2 : -1);
            // The header fills bytes 0–511 and the FAT sector fills the next 512 bytes, so sector
            // k starts at 512 × (k + 1) and the workbook at 1024.
            Buffer.BlockCopy(wb, 0, o, 1024, wb.Length);
            Action<int, string, int, int, int, int> dir = (at, nm, type, child, start, size) =>
            {
                // Each directory entry is 128 bytes in sector n + 1, which starts at 512 × (n +
                // 2).
                x.BaseStream.Position = 512 * (n + 2) + 128 * at;
                byte[] u = Encoding.Unicode.GetBytes(nm);
                // The name is stored as UTF-16 padded to 64 bytes; its length field counts the
                // terminating null, hence + 2.
                x.Write(u); x.Write(new byte[64 - u.Length]);
                x.Write((ushort)(u.Length + 2)); x.Write((byte)type); x.Write((byte)1); x.Write(-1); x.Write(-1); x.Write(child);
                // This writes 36 zero bytes for CLSID, state and times, then the start sector, the
                // low 32 bits of the size and 0 for the high bits.
                x.Write(new byte[36]); x.Write(start); x.Write(size); x.Write(0);
            };
            // The root (type 5) has no mini stream (start −2). The Workbook stream (type 2) starts
            // at sector 1 with size n × 512, at least 4096, so its zero padding is read as part of
            // the stream.
            dir(0, "Root Entry", 5, 1, -2, 0);
            dir(1, "Workbook", 2, -1, 1, n * 512);
            return o;
        }
    }
}

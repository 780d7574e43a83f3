/*
 * Runs the report, insight, AI-consent and AI-tool routes on a host of their own. ReportHost seeds
 * it with two users and three products created 60 days back. It also stores one ticket from the
 * day before in store/sales.json and one from the current day in live-tickets.json. It reads the
 * report route once before consent, then consents as the owner, so Gate holds the refused answer.
 * All ReportTests share that host: the test that switches the AI off consents again at its end.
 * The asserted figures are sums over the two seeded tickets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// A till of its own for the reports: an owner and a cashier in users.json, a catalogue,
    /// yesterday's ticket stored in store/sales.json and today's still pending in live-tickets.json:
    /// the reports count both. The AI gate is read before the owner consents.
    /// </summary>
    public sealed class ReportHost : IDisposable
    {
        public readonly PosProc P;
        public readonly Reply Gate, Consent;
        /// <summary>
        /// Taken from the local clock when the class loads. Used both in the seeded created_at
        /// values and in the report queries.
        /// </summary>
        public static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static readonly string Yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// The consent version the host accepts. The consent tests post it, and a different value
        /// answers ver.
        /// </summary>
        public const string Terms = "ia-2026-11-18";

        public ReportHost()
        {
            string old = DateTime.Now.AddDays(-60).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            P = new PosProc(seed: d =>
            {
                File.WriteAllText(Path.Combine(d, "users.json"),
                    "{\"users\":[{\"username\":\"jefe\",\"password\":\"pw1\",\"owner\":true},{\"username\":\"caja\",\"password\":\"pw2\"}]}");
                File.WriteAllText(Path.Combine(d, "shop.json"), "{\"products\":["
                    + "{\"id\":901,\"barcode\":\"8400000000901\",\"name\":\"Agua 1L\",\"price\":1.5,\"cost\":0.5,\"stock\":2,\"supplier\":\"Aguas SL\",\"category\":\"Bebidas\",\"createdAt\":\"" + old + "\"},"
                    + "{\"id\":902,\"barcode\":\"8400000000902\",\"name\":\"Pan\",\"price\":1,\"cost\":0.4,\"stock\":50,\"supplier\":\"Horno SA\",\"category\":\"Panaderia\",\"createdAt\":\"" + old + "\"},"
                    + "{\"id\":903,\"barcode\":\"8400000000903\",\"name\":\"Sal gruesa\",\"price\":2,\"cost\":1,\"stock\":40,\"supplier\":\"Horno SA\",\"category\":\"Despensa\",\"createdAt\":\"" + old + "\"}],"
                    + "\"suppliers\":[{\"id\":1,\"name\":\"Aguas SL\"},{\"id\":2,\"name\":\"Horno SA\"}],"
                    + "\"customers\":[{\"id\":7,\"name\":\"Ana Cliente\",\"phone\":\"600000007\"}]}");
                // Today's ticket: 30 × Agua 1L at 1.5 = 45, cash, customer 7. It is held only in
                // live-tickets.json.
                File.WriteAllText(Path.Combine(d, "live-tickets.json"), "{\"sales\":["
                    + "{\"uid\":\"rp-1\",\"ticket_number\":\"RP1\",\"created_at\":\"" + Today + "T10:15:00\",\"total\":45,\"payment_method\":\"cash\",\"customer_id\":7,"
                    + "\"items\":[{\"product_id\":901,\"barcode\":\"8400000000901\",\"name\":\"Agua 1L\",\"quantity\":30,\"price\":1.5,\"subtotal\":45}]}],\"stocks\":[]}");
                Directory.CreateDirectory(Path.Combine(d, "store"));
                // Yesterday's ticket: one Pan at 1 and one Agua at 2, total 3 by card. The store
                // folder is created first so the write can succeed.
                File.WriteAllText(Path.Combine(d, "store", "sales.json"), "{\"sales\":["
                    + "{\"uid\":\"rp-2\",\"ticket_number\":\"RP2\",\"created_at\":\"" + Yesterday + "T18:00:00\",\"total\":3,\"payment_method\":\"card\","
                    + "\"items\":[{\"product_id\":902,\"barcode\":\"8400000000902\",\"name\":\"Pan\",\"quantity\":1,\"price\":1,\"subtotal\":1},"
                    + "{\"product_id\":901,\"barcode\":\"8400000000901\",\"name\":\"Agua 1L\",\"quantity\":1,\"price\":2,\"subtotal\":2}]}]}");
            });
            // Read before consent, so it keeps the 403 answer that the first test checks.
            Gate = P.Get("/api/report-stats");
            Consent = P.Post("/api/torrelor-ai?kind=consent", new { agree = true, ver = Terms, pass = "pw1" });
        }

        public void Dispose() { P.Dispose(); }
    }

    public class ReportTests : IClassFixture<ReportHost>
    {
        readonly PosProc _h;
        readonly ReportHost _r;
        public ReportTests(ReportHost r) { _r = r; _h = r.P; }

        static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }
        static object[] Arr(object o) { return (object[])o; }
        static double Num(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

        // A fresh till refuses the reports until the owner consents to the AI terms; then the
        // report of the live tickets runs, a reversed range is swapped and a comparison period given.
        [Fact]
        public void Reports_run_once_the_owner_consents()
        {
            Assert.Equal(403, _r.Gate.Code);
            Assert.Equal("ai_consent", _r.Gate["error"]);
            Assert.Equal(true, Obj(_r.Consent["set"])["consent"]);

            // from and to are sent reversed and the host swaps them. The pfrom/pto pair gives a
            // comparison period with no sales.
            Reply r = _h.Get("/api/report-stats?from=" + ReportHost.Today + "&to=" + ReportHost.Yesterday
                + "&pfrom=2020-01-01&pto=2020-01-02");
            Assert.Equal(200, r.Code);
            Assert.Equal(ReportHost.Yesterday, r["from"]);
            Assert.Equal("day", r["gran"]);
            Assert.Equal(true, r["ready"]);
            var cur = Obj(r["cur"]);
            // Both tickets count: turnover 45 + 3 = 48, and quantity 30 + 1 + 1 = 32.
            Assert.Equal(2, cur["tkN"]);
            Assert.Equal(48.0, Num(cur["turnover"]));
            Assert.Equal(32.0, Num(cur["qty"]));
            Assert.Equal(0, Obj(r["prev"])["tkN"]);
            var top = Obj(Arr(r["topAmt"])[0]);
            Assert.Equal("Agua 1L", top["name"]);
            // Agua's amount is 45 today plus 2 yesterday, giving 47, so it heads the list over
            // Pan's 1.
            Assert.Equal(47.0, Num(top["amt"]));
            Reply day = _h.Get("/api/report-stats?from=" + ReportHost.Today);
            // A one-day range switches the series to hours. Slot 10 holds the 10:15 ticket.
            Assert.Equal("hour", day["gran"]);
            Assert.Equal(1, Obj(Arr(day["series"])[10])["tkN"]);
        }

        [Fact]
        public void Consent_needs_the_current_terms_and_an_owner_password()
        {
            // Old terms answer ver and the cashier's pw2 answers auth. Agree with decline answers
            // op, and an empty body answers body.
            Assert.Equal("ver", _h.Post("/api/torrelor-ai?kind=consent", new { agree = true, ver = "old", pass = "pw1" })["error"]);
            Assert.Equal("auth", _h.Post("/api/torrelor-ai?kind=consent", new { agree = true, ver = ReportHost.Terms, pass = "pw2" })["error"]);
            Assert.Equal("op", _h.Post("/api/torrelor-ai?kind=consent", new { agree = true, decline = true })["error"]);
            Assert.Equal("body", _h.Post("/api/torrelor-ai?kind=consent", "")["error"]);
            Assert.Equal("kind", _h.Get("/api/torrelor-ai?kind=nope")["error"]);
            var st = _h.Get("/api/torrelor-ai?kind=status");
            Assert.Equal(true, Obj(st["set"])["active"]);
            Assert.Equal(false, st["slave"]);
        }

        // Switching the AI off drops the consent: every AI route answers ai_off until it is given again.
        [Fact]
        public void Ai_off_closes_the_reports_until_consent_is_given_again()
        {
            Reply off = _h.Post("/api/torrelor-ai?kind=settings", new { on = false });
            // Switching off empties consentVer. The insight and restock routes then answer ai_off,
            // while autocls state still answers 200.
            Assert.Equal("", Obj(off["set"])["consentVer"]);
            Assert.Equal("ai_off", _h.Get("/api/report-insight?kind=slow")["error"]);
            Assert.Equal("ai_off", _h.Get("/api/ai-restock")["error"]);
            Assert.Equal(200, _h.Get("/api/autocls?action=state").Code);
            // Consent is given again so the other tests on this host find it active.
            Assert.Equal(true, Obj(_h.Post("/api/torrelor-ai?kind=consent", new { agree = true, ver = ReportHost.Terms, pass = "pw1" })["set"])["active"]);
            Assert.Equal(200, _h.Get("/api/report-insight?kind=slow").Code);
        }

        [Fact]
        public void Insights_read_live_tickets_against_the_catalogue()
        {
            Reply rs = _h.Get("/api/report-insight?kind=restock");
            var agua = Obj(Arr(rs["rows"])[0]);
            Assert.Equal("901", agua["id"]);
            // Agua sold 30 today and 1 yesterday, so net is 31. Then 31/42 × 14 ≈ 10.33, less its
            // stock of 2 is 8.33, rounded up to 9.
            Assert.Equal(31.0, Num(agua["net"]));
            Assert.Equal(9.0, Num(agua["sug"]));  // ceil(31/42 × (7 + 7) − 2)

            Reply slow = _h.Get("/api/report-insight?kind=slow");
            // Sal gruesa is in neither ticket. It is the one never sold and heads the slow list.
            Assert.Equal(1, slow["never"]);
            Assert.Equal("Sal gruesa", Obj(Arr(slow["rows"])[0])["name"]);
            Assert.Equal(1.6, Num(Obj(Arr(_h.Get("/api/report-insight?kind=promoslow")["rows"])[0])["promo"]));

            var member = Obj(Arr(_h.Get("/api/report-insight?kind=members")["rows"])[0]);
            Assert.Equal("Ana Cliente", member["name"]);
            // Only today's ticket carries customer_id 7, so the member's amount is that ticket's
            // 45.
            Assert.Equal(45.0, Num(member["amt"]));
            // Yesterday through today counts both tickets.
            Assert.Equal(2, _h.Get("/api/report-insight?kind=habits&from=" + ReportHost.Yesterday + "&to=" + ReportHost.Today)["tkN"]);

            // The suppliers kind answers cost on this catalogue.
            Assert.Equal("cost", _h.Get("/api/report-insight?kind=suppliers")["error"]);
            Assert.Equal("kind", _h.Get("/api/report-insight?kind=nope")["error"]);
            Assert.Equal(405, _h.Send("DELETE", "/api/report-insight?kind=slow").Code);
        }

        [Fact]
        public void Ai_analysis_restock_and_autoclassify_answer_on_this_till()
        {
            Reply a = _h.Get("/api/ai-analysis");
            Assert.Equal(true, a["ok"]);
            Assert.Equal("torrelor-ai-stats-1", a["engine"]);

            // The restock settings read lead 7. A run answers pending.
            Assert.Equal(7, Obj(_h.Get("/api/ai-restock?kind=settings")["set"])["lead"]);
            Assert.Equal(true, _h.Post("/api/ai-restock?kind=run", "{}")["pending"]);
            Assert.Equal("kind", _h.Post("/api/ai-restock?kind=nope", "{}")["error"]);

            Reply cls = _h.Get("/api/autocls");
            // One row for each of the three catalogue products.
            Assert.Equal(3, cls["n"]);
            Assert.Equal(3, Arr(cls["rows"]).Length);
            Assert.Equal("action", _h.Get("/api/autocls?action=nope")["error"]);
        }

        [Fact]
        public void Query_extra_photo_find_and_status_tools()
        {
            // query-extra reads the catalogue index that the reports build; it does not build it.
            _h.Get("/api/report-insight?kind=slow");
            var item = Obj(Obj(_h.Get("/api/query-extra?ids=901")["items"])["901"]);
            Assert.Equal(true, item["found"]);
            // 31 units, the 30 + 1 that both tickets sold of product 901.
            Assert.Equal(31.0, Num(item["s30"]));

            // A three-character image answers image. A 400-character one passes that check and
            // answers mode lic.
            Assert.Equal("image", _h.Post("/api/photo-find", new { op = "find", image = "abc" })["error"]);
            Assert.Equal("lic", _h.Post("/api/photo-find", new { op = "find", image = new string('A', 400) })["mode"]);
            Assert.Equal("op", _h.Post("/api/photo-find", new { op = "nope" })["error"]);

            Reply st = _h.Get("/api/sys-status");
            // Counts the three seeded products and reports this host's role as hub.
            Assert.Equal(3, Obj(st["data"])["products"]);
            Assert.Equal("hub", st["role"]);
        }

        // The knowledge base and the AI cloud's library: nothing here reaches the cloud, a till with
        // no licence stops at "lic".
        [Fact]
        public void Kb_and_cloud_library_lookups()
        {
            Assert.Equal(true, _h.Get("/api/kb?action=stats")["ok"]);
            Assert.Equal("owner", _h.Get("/api/kb?action=list&user=caja")["error"]);
            // The owner gets the list, typed cat; the cashier above is refused with owner.
            Assert.Equal("cat", _h.Get("/api/kb?action=list&user=jefe")["type"]);
            Assert.Equal("empty", _h.Post("/api/kb?action=record", "")["error"]);
            Assert.Equal("ev", _h.Post("/api/kb?action=record", new { x = 1 })["error"]);
            Assert.Equal("action", _h.Get("/api/kb?action=nope")["error"]);
            // The kinds the host itself notes are kept; any other is dropped.
            Assert.Equal(1, _h.Post("/api/kb?action=record", "{\"ev\":[{\"t\":\"cat\",\"bc\":\"8400000000990\",\"name\":\"Agua\",\"c1\":\"Bebidas\"},{\"t\":\"coo\"}]}")["n"]);

            // Without b the lookup answers b; with a barcode it answers lic.
            Assert.Equal("b", _h.Get("/api/yun-lookup")["error"]);
            Assert.Equal("lic", _h.Get("/api/yun-lookup?b=8400000000901")["error"]);
            Assert.Equal(405, _h.Get("/api/sup-aicat").Code);
            // The route is POST only. Without items it answers items; with items it answers lic.
            Assert.Equal("items", _h.Post("/api/sup-aicat", new { sup = "Horno SA" })["error"]);
            Assert.Equal("lic", _h.Post("/api/sup-aicat", new { sup = "Horno SA", items = new[] { new { name = "Pan" } } })["error"]);
        }
    }
}

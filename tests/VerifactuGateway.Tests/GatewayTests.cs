/*
 * Drives the gateway's HTTP API end to end: each test starts its own Gateway process on a fresh
 * data folder and talks to it in JSON, while the class fixture holds one AeatFixture whose
 * settings file some tests rewrite. The constructor puts those settings back before every test, so
 * a reject list or SOAP fault set by one test does not carry into the next. Records are sent in
 * the background, so a test waits for a status through Gateway.Record or Gateway.Until instead of
 * reading it right after enqueueing.
 */
using System.Text.Json;
using Xunit;

namespace VerifactuGateway.Tests;

/// <summary>
/// The gateway's jobs through its HTTP API, each on its own gateway process. The tests share one
/// AEAT stand-in and run one after another (one class), since some change its settings.
/// </summary>
public sealed class GatewayTests : IClassFixture<AeatFixture>
{
    readonly AeatFixture _aeat;

    public GatewayTests(AeatFixture aeat)
    {
        _aeat = aeat;
        // xUnit builds a new instance for each test, so this runs before every test and restores
        // the default settings (wait 1, no rejected numbers, no fault).
        aeat.Set();
    }

    /// <summary>
    /// GetProperty throws when the name is absent, and GetString throws unless the value is a
    /// string or null, so a missing field fails the test instead of comparing as null.
    /// </summary>
    static string? Str(JsonElement j, string name) => j.GetProperty(name).GetString();
    static bool Ok(JsonElement j) => j.GetProperty("ok").GetBoolean();

    [Fact]
    public async Task Start_Health_AndUnknownRoutes()
    {
        using var gw = new Gateway(_aeat);
        var (code, health) = await gw.Send("GET", "/health");
        Assert.Equal(200, code);
        Assert.Equal("torrelor-verifactu-core", Str(health, "service"));
        // The gateway writes its listening port as plain text to verifactu/port.txt in its data
        // folder; the test compares it with the port the harness chose.
        Assert.Equal(gw.Port.ToString(), File.ReadAllText(Path.Combine(gw.Data, "verifactu", "port.txt")));
        Assert.Equal(404, (await gw.Send("GET", "/nothing")).Code);
        // /enqueue answers only POST, so a GET on it gives 404 like an unknown path, while OPTIONS
        // on it gives 204.
        Assert.Equal(404, (await gw.Send("GET", "/enqueue")).Code);
        Assert.Equal(204, (await gw.Send("OPTIONS", "/enqueue")).Code);
    }

    [Fact]
    public async Task Config_WriteThenRead()
    {
        using var gw = new Gateway(_aeat);
        var cfg = await gw.Get("/config");
        // The config.json written by the harness names the fixture's client .pfx, so a fresh
        // gateway reports a certificate.
        Assert.True(cfg.GetProperty("hasCert").GetBoolean());

        var r = await gw.Post("/config", new { enabled = false, environment = "prod", certPassword = "other", boundMachine = "1234-5678" });
        Assert.True(Ok(r));
        cfg = await gw.Get("/config");
        Assert.False(cfg.GetProperty("enabled").GetBoolean());
        // "prod" is accepted and read back as the full name PRODUCTION.
        Assert.Equal("PRODUCTION", Str(cfg, "environment"));
        // The machine number goes in as 1234-5678 and comes back as 12345678, with the dash
        // removed.
        Assert.Equal("12345678", Str(cfg, "boundMachine"));
        // Bound to another machine number: the seal withholds the certificate.
        Assert.False(cfg.GetProperty("sealOk").GetBoolean());
        Assert.False(cfg.GetProperty("hasCert").GetBoolean());
        // The change is persisted to config.json, which the gateway writes indented, with a space
        // after each colon.
        Assert.Contains("\"environment\": \"PRODUCTION\"", File.ReadAllText(Path.Combine(gw.Data, "verifactu", "config.json")));

        var (code, bad) = await gw.Send("POST", "/config", new { environment = "marte" });
        Assert.Equal((400, "invalid_environment"), (code, Str(bad, "error")));
        // Send posts a string as raw text, and "{" is not valid JSON, so the gateway answers 400.
        Assert.Equal(400, (await gw.Send("POST", "/config", "{")).Code);
    }

    [Fact]
    public async Task Cert_Upload_IsSealedToThisMachine()
    {
        // With cert: false, certPath is null in config.json, so this gateway starts without a
        // certificate.
        using var gw = new Gateway(_aeat, cert: false);
        Assert.False((await gw.Get("/config")).GetProperty("hasCert").GetBoolean());
        var r = await gw.Post("/cert", new
        {
            pfxBase64 = Convert.ToBase64String(File.ReadAllBytes(_aeat.ClientPfx)), password = AeatFixture.Password, fileName = "tienda.p12"
        });
        Assert.True(Ok(r), r.ToString());
        var cfg = await gw.Get("/config");
        Assert.True(cfg.GetProperty("hasCert").GetBoolean());
        Assert.Equal("tienda.p12", Str(cfg, "certFileName"));
        // After upload, the certificate is bound to the gateway's own machine number, unlike the
        // mismatch in Config_WriteThenRead.
        Assert.Equal(Str(cfg, "machine"), Str(cfg, "boundMachine"));
        Assert.True(File.Exists(Path.Combine(gw.Data, "verifactu", "cert.pfx")));
    }

    [Fact]
    public async Task Cert_Upload_RefusesWhatCannotBeUsed()
    {
        using var gw = new Gateway(_aeat, cert: false);
        async Task<(int, string?)> Upload(object body)
        {
            var (code, j) = await gw.Send("POST", "/cert", body);
            return (code, Str(j, "error"));
        }
        // Missing or undecodable data gives 400, but a readable .pfx with a wrong password or an
        // expired date gives 200 with an error field; none of the four attempts stores a
        // certificate.
        Assert.Equal((400, "missing_certificate"), await Upload(new { password = "x" }));
        Assert.Equal((400, "invalid_certificate"), await Upload(new { pfxBase64 = "no es base64!" }));
        var pfx = File.ReadAllBytes(_aeat.ClientPfx);
        Assert.Equal((200, "certificate_password_wrong"), await Upload(new { pfxBase64 = Convert.ToBase64String(pfx), password = "wrong" }));
        // A notAfter of yesterday gives a certificate valid from two years before yesterday until
        // yesterday, so only its expiry makes it unusable.
        var expired = AeatFixture.Pfx(DateTimeOffset.UtcNow.AddDays(-1));
        Assert.Equal((200, "certificate_expired"), await Upload(new { pfxBase64 = Convert.ToBase64String(expired), password = AeatFixture.Password }));
        Assert.False((await gw.Get("/config")).GetProperty("hasCert").GetBoolean());
    }

    [Fact]
    public async Task Enqueue_IsSentByTheSender_AndAcceptedWithCsv()
    {
        using var gw = new Gateway(_aeat);
        // Enqueue asserts ok and returns the new record id; posting the same invoice id and number
        // again is refused as duplicate_record, but the reply still names the first record's id.
        long id = await gw.Enqueue(1, "ENQ-1");
        var dup = await gw.Post("/enqueue", Gateway.Invoice(1, "ENQ-1"));
        Assert.Equal(("duplicate_record", id), (Str(dup, "error"), dup.GetProperty("recordId").GetInt64()));
        Assert.True(dup.GetProperty("duplicate").GetBoolean());

        // Record polls /record/{id} for up to 30 s until the status is ACCEPTED, because the
        // sender submits in the background.
        var detail = (await gw.Record(id, "ACCEPTED")).GetProperty("record");
        var sub = Assert.Single(detail.GetProperty("submissions").EnumerateArray());
        Assert.StartsWith("A-", Str(sub, "csv"));
        Assert.Equal("Correcto", Str(sub, "aeatEstadoRegistro"));
        Assert.Contains("RegistroAlta", Str(sub, "requestPayload"));
        var events = detail.GetProperty("events").EnumerateArray().Select(e => Str(e, "eventType")).ToList();
        // Exactly these three events in this order, so the invoice was accepted on its first
        // submission.
        Assert.Equal(["RECORD_CREATED", "SUBMISSION_STARTED", "SUBMISSION_FINISHED"], events);

        var item = Assert.Single((await gw.Get("/records")).GetProperty("items").EnumerateArray());
        Assert.Equal(("ACCEPTED", Str(sub, "csv"), "ENQ-1"), (Str(item, "status"), Str(item, "csv"), Str(item, "invoiceNumber")));
    }

    [Fact]
    public async Task Cancel_QueuesAnAnulacion_ThatIsAccepted()
    {
        using var gw = new Gateway(_aeat);
        long alta = await gw.Enqueue(2, "CAN-2");
        // A cancel names the invoice by id and number, plus the store; sending it twice returns
        // the same record id flagged duplicate instead of creating a second anulacion.
        var cancel = new { invoiceId = 2, invoiceNumber = "CAN-2", store = Gateway.Store };
        var r = await gw.Post("/cancel", cancel);
        Assert.True(Ok(r), r.ToString());
        long anul = r.GetProperty("recordId").GetInt64();
        var again = await gw.Post("/cancel", cancel);
        Assert.Equal((anul, true), (again.GetProperty("recordId").GetInt64(), again.GetProperty("duplicate").GetBoolean()));

        // The original alta has to reach ACCEPTED as well; the anulacion is a separate record with
        // its own submission and RegistroAnulacion payload.
        await gw.Record(alta, "ACCEPTED");
        var detail = (await gw.Record(anul, "ACCEPTED")).GetProperty("record");
        Assert.Equal("ANULACION", Str(detail.GetProperty("record"), "recordKind"));
        Assert.Contains("RegistroAnulacion", Str(detail.GetProperty("submissions")[0], "requestPayload"));

        // Invoice 99 was never enqueued, so there is nothing to cancel and the error is
        // record_not_found.
        var missing = await gw.Post("/cancel", new { invoiceId = 99, store = Gateway.Store });
        Assert.Equal("record_not_found", Str(missing, "error"));
    }

    [Fact]
    public async Task RejectedRecord_IsMarkedRejected()
    {
        // Set rewrites the settings file before this gateway starts, so the service rejects
        // invoice number REJ-3; the next test's constructor clears this again.
        _aeat.Set(reject: ["REJ-3"]);
        using var gw = new Gateway(_aeat);
        long id = await gw.Enqueue(3, "REJ-3");
        var sub = (await gw.Record(id, "REJECTED")).GetProperty("record").GetProperty("submissions")[0];
        Assert.Equal("Incorrecto", Str(sub, "aeatEstadoRegistro"));
        // A rejected record keeps the AEAT error code, has a JSON null csv, and is counted under
        // rejected in /stats.
        Assert.Equal(1100, sub.GetProperty("aeatErrorCode").GetInt32());
        Assert.Equal(JsonValueKind.Null, sub.GetProperty("csv").ValueKind);
        Assert.Equal(1, (await gw.Get("/stats")).GetProperty("stats").GetProperty("rejected").GetInt32());
    }

    [Fact]
    public async Task SoapFault_FailsTheRecord_AndManualRetrySendsItAgain()
    {
        using var gw = new Gateway(_aeat);
        // A first accepted send makes the sender take the stand-in's short TiempoEsperaEnvio.
        await gw.Record(await gw.Enqueue(4, "OK-4"), "ACCEPTED");
        // From here the service answers with a SOAP fault whose text carries Codigo[4102]; the
        // test expects transport error soap_fault, aeatErrorCode 4102, a FAILED record and
        // lastError aeat in /stats.
        _aeat.Set(fault: "Codigo[4102] El XML no cumple el esquema.");
        long id = await gw.Enqueue(5, "FLT-5");
        var sub = (await gw.Record(id, "FAILED")).GetProperty("record").GetProperty("submissions")[0];
        Assert.Equal(("soap_fault", 4102), (Str(sub, "transportErrorCode"), sub.GetProperty("aeatErrorCode").GetInt32()));
        var stats = (await gw.Get("/stats")).GetProperty("stats");
        Assert.Equal(("aeat", 1), (Str(stats, "lastError"), stats.GetProperty("failed").GetInt32()));

        // With the fault cleared, a manual retry re-queues the failed record with a MANUAL_REQUEUE
        // event and it is accepted. A second retry is refused as already_accepted, an unknown id
        // gives record_not_found, and a non-numeric id gives 400.
        _aeat.Set();
        Assert.True(Ok(await gw.Post($"/retry/{id}")));
        var detail = (await gw.Record(id, "ACCEPTED")).GetProperty("record");
        Assert.Contains(detail.GetProperty("events").EnumerateArray(), e => Str(e, "eventType") == "MANUAL_REQUEUE");
        Assert.Equal("already_accepted", Str(await gw.Post($"/retry/{id}"), "error"));
        Assert.Equal("record_not_found", Str(await gw.Post("/retry/999"), "error"));
        Assert.Equal(400, (await gw.Send("POST", "/retry/x")).Code);
    }

    [Fact]
    public async Task Stats_ShowTheQueue_AndTheMissingCertificate()
    {
        using var gw = new Gateway(_aeat, cert: false);
        await gw.Enqueue(6, "ST-6");
        // Without a certificate the record stays queued; the test polls /stats until the blocked
        // field is a string before reading the counts and the certificate error.
        var stats = (await gw.Until("/stats", j => j.GetProperty("stats").GetProperty("blocked").ValueKind == JsonValueKind.String))
            .GetProperty("stats");
        // The single invoice counts as both pending and unsent, and it is the oldest pending
        // number.
        Assert.Equal((1, 1, "ST-6"), (stats.GetProperty("pending").GetInt32(), stats.GetProperty("unsent").GetInt32(), Str(stats, "oldestPendingNum")));
        Assert.Equal(("certificate", "certificate_not_found"), (Str(stats, "lastError"), Str(stats, "lastErrorCode")));
        Assert.Equal("SANDBOX", Str(stats, "environment"));
    }

    [Fact]
    public async Task Records_ListPagesAndFilters()
    {
        // With no certificate, all three records stay pending, so the sender cannot change their
        // status while the paging and filters are checked.
        using var gw = new Gateway(_aeat, cert: false);
        for (int i = 1; i <= 3; i++) await gw.Enqueue(i, "LS-" + i);
        var page = await gw.Get("/records?pageSize=2");
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        // The list is newest first. A page of size 2 holds LS-3 and LS-2, and page 2 holds only
        // LS-1. A lower-case status=pending matches all three.
        Assert.Equal(["LS-3", "LS-2"], page.GetProperty("items").EnumerateArray().Select(i => Str(i, "invoiceNumber")));
        Assert.Single((await gw.Get("/records?pageSize=2&page=2")).GetProperty("items").EnumerateArray());
        Assert.Equal(3, (await gw.Get("/records?status=pending")).GetProperty("total").GetInt32());
        Assert.Equal(0, (await gw.Get("/records?status=ACCEPTED")).GetProperty("total").GetInt32());
        Assert.Equal(0, (await gw.Get("/records?kind=ANULACION")).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Qr_GivesTheValidationUrl()
    {
        using var gw = new Gateway(_aeat, cert: false);
        await gw.Enqueue(7, "QR-7");
        var qr = await gw.Get("/qr/7");
        Assert.True(Ok(qr), qr.ToString());
        // The fecha is today's date in the Europe/Madrid zone in dd-MM-yyyy form, the zone the
        // store declares; the importe 12.10 is the total from Gateway.Invoice.
        var fecha = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid")).ToString("dd-MM-yyyy");
        Assert.Equal($"https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR?nif={Gateway.Nif}&numserie=QR-7&fecha={fecha}&importe=12.10", Str(qr, "url"));
        // The QR path takes the invoice id, not the record id; invoice 8 was never enqueued.
        Assert.Equal("record_not_found", Str(await gw.Get("/qr/8"), "error"));
    }

    [Fact]
    public async Task QrPng_IsAPngOfTheAskedSize()
    {
        using var gw = new Gateway(_aeat, cert: false);
        await gw.Enqueue(9, "QR-9");
        var png = await gw.Bytes("/qr/9/png?size=200");
        // A PNG starts with byte 0x89 followed by the letters PNG, and bytes 16 to 19 hold the
        // big-endian image width from the IHDR chunk; here it is 200, matching size.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal(200, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        // A size of 10 is refused with 400 invalid_size.
        var (code, bad) = await gw.Send("GET", "/qr/9/png?size=10");
        Assert.Equal((400, "invalid_size"), (code, Str(bad, "error")));
    }

    [Fact]
    public async Task AeatQuery_ReachesTheServiceWithTheCertificate()
    {
        using var gw = new Gateway(_aeat);
        await gw.Record(await gw.Enqueue(10, "QRY-10"), "ACCEPTED");
        // /test takes the store object as its body, and its response names the accepted invoice
        // QRY-10. lastAeat in the reply must match both last-aeat.txt and GET /status.
        var r = await gw.Post("/test", Gateway.Store);
        Assert.True(Ok(r), r.ToString());
        Assert.Contains("QRY-10", Str(r, "response"));
        Assert.Equal(Str(r, "lastAeat"), File.ReadAllText(Path.Combine(gw.Data, "verifactu", "last-aeat.txt")));
        Assert.Equal(Str(r, "lastAeat"), Str(await gw.Get("/status"), "lastAeat"));
    }

    [Fact]
    public async Task Status_ShowsTheLedger_AndTestModeKeepsProductionOff()
    {
        // start.json says PRODUCTION, yet in test mode /status reports SANDBOX from start.json,
        // the ledger is verifactu-test.db, no verifactu.db appears, and sticky.wasProd stays
        // false.
        using var gw = new Gateway(_aeat, cert: false, env: "PRODUCTION");
        await gw.Enqueue(11, "STA-11");
        // The test polls until ledger is an object before reading it.
        var st = await gw.Until("/status", j => j.GetProperty("ledger").ValueKind == JsonValueKind.Object);
        Assert.Equal(("SANDBOX", "start.json", true), (Str(st, "env"), Str(st, "source"), st.GetProperty("testMode").GetBoolean()));
        var ledger = st.GetProperty("ledger");
        // The installation number is INST- followed by the gateway's machine number.
        Assert.Equal("INST-" + Str(st, "machine"), Str(ledger, "numeroInstalacion"));
        Assert.Equal(Gateway.Nif, Str(ledger, "nif"));
        Assert.EndsWith("verifactu-test.db", Str(ledger, "path"));
        Assert.False(File.Exists(Path.Combine(gw.Data, "verifactu", "verifactu.db")));
        Assert.False(st.GetProperty("sticky").GetProperty("wasProd").GetBoolean());
    }

    [Fact]
    public async Task Enqueue_BadInput_GetsTheEngineCode()
    {
        using var gw = new Gateway(_aeat, cert: false);
        // Error posts to /enqueue and reads the error field whatever the status code.
        async Task<string?> Error(object body) => Str(await gw.Post("/enqueue", body), "error");
        Assert.Equal("missing_issuer_nif", await Error(""));
        // Send posts a string as raw text, so this malformed JSON gets 400 invalid_body.
        var (code, bad) = await gw.Send("POST", "/enqueue", "{not json");
        Assert.Equal((400, "invalid_body"), (code, Str(bad, "error")));
        // Each body breaks one rule: a store NIF other than the one in start.json, an issue date
        // two days back while liveAt is one day back, a 21.5 rate, and a COMPLETE invoice without
        // a customer NIF.
        Assert.Equal("nif_mismatch", await Error(Gateway.Invoice(12, "E-12", new { taxId = "A00000000", legalName = "Otra" })));
        Assert.Equal("before_live", await Error(new { invoiceId = 12, invoiceNumber = "E-12", issuedAt = DateTimeOffset.UtcNow.AddDays(-2), total = 1, items = new[] { new { amount = 1, taxRate = 0 } }, store = Gateway.Store }));
        Assert.Equal("invalid_tax_rate", await Error(new { invoiceId = 12, invoiceNumber = "E-12", total = 1, items = new[] { new { amount = 1, taxRate = 21.5 } }, store = Gateway.Store }));
        Assert.Equal("missing_customer_nif", await Error(new { invoiceId = 12, invoiceNumber = "E-12", invoiceType = "COMPLETE", total = 1, items = new[] { new { amount = 1, taxRate = 0 } }, store = Gateway.Store }));
        // None of the refused bodies created a record.
        Assert.Equal(0, (await gw.Get("/records")).GetProperty("total").GetInt32());
        Assert.Equal(400, (await gw.Send("GET", "/record/abc")).Code);
        // A non-numeric record id gives 400, and an unknown numeric id gives 404.
        Assert.Equal(404, (await gw.Send("GET", "/record/12")).Code);
    }

    [Fact]
    public async Task WithoutStartJson_NothingIsQueuedOrSent()
    {
        // startJson: false writes only config.json, so enqueue and /test stop at
        // missing_start_state.
        using var gw = new Gateway(_aeat, startJson: false);
        Assert.Equal("missing_start_state", Str(await gw.Post("/enqueue", Gateway.Invoice(13, "NS-13")), "error"));
        Assert.Equal("missing_start_state", Str(await gw.Post("/test"), "error"));
        // Once enabled is false, the answer becomes verifactu_off for both enqueue and cancel.
        await gw.Post("/config", new { enabled = false });
        Assert.Equal("verifactu_off", Str(await gw.Post("/enqueue", Gateway.Invoice(13, "NS-13")), "error"));
        Assert.Equal("verifactu_off", Str(await gw.Post("/cancel", new { invoiceId = 13 }), "error"));
    }
}

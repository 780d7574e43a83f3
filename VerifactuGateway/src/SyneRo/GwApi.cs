/*
 * Maps JSON requests onto the invoicing engine and the gateway runtime. The DTO classes take
 * camelCase bodies, read with web defaults, and convert them to engine inputs. HandleAsync reads
 * the current settings once per request, derives the ledger path and live-at time for that
 * environment, and dispatches first on exact method and path pairs. It then tries the /record/,
 * /qr/ and /retry/ prefixes and otherwise answers 404. The config and certificate routes change
 * the saved configuration. Enqueue and cancel go through the runtime store, and /test sends one
 * query to the AEAT. Each route returns a Reply that Bytes turns into the response body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using VerifactuDll.Application.Inputs;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Engine;
using VerifactuDll.Infrastructure.Services;

namespace SyneRo
{
    /// <summary>
    /// Holds one taxed line of an invoice. The optional surcharge rate and amount are passed
    /// through unchanged to the engine's line input.
    /// </summary>
    public sealed class LineDto
    {
        public decimal Amount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal? ReRate { get; set; }
        public decimal? ReAmount { get; set; }
    }

    /// <summary>
    /// Identifies an earlier invoice being replaced or rectified. Rows without an issue date are
    /// dropped when converted.
    /// </summary>
    public sealed class OriginalDto
    {
        public string? NifEmisor { get; set; }
        public string? NumSerieFacturaEmisor { get; set; }
        public DateTimeOffset? FechaExpedicionFacturaEmisor { get; set; }
    }

    public sealed class StoreDto
    {
        /// <summary>
        /// The default of 1 applies when JSON omits the field. ToInput also maps any value of 0 or
        /// below to 1, so -5 becomes 1.
        /// </summary>
        public long StoreId { get; set; } = 1;
        public string? TaxId { get; set; }
        public string? LegalName { get; set; }
        public string? Name { get; set; }
        public string? TimeZone { get; set; }

        public VerifactuDll.Application.Inputs.VerifactuStoreInput ToInput()
        {
            // The time zone is resolved here, and callers reuse the resolved id, for example to
            // date the original invoices of an enqueue.
            return new VerifactuDll.Application.Inputs.VerifactuStoreInput(
                StoreId <= 0 ? 1 : StoreId, TaxId, LegalName, Name,
                VerifactuDll.Application.Verifactu.VerifactuTime.ResolveTimeZoneId(TimeZone));
        }
    }

    public sealed class EnqueueDto
    {
        public long InvoiceId { get; set; }
        public string? InvoiceUid { get; set; }
        public string InvoiceType { get; set; } = "SIMPLIFIED";
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset? IssuedAt { get; set; }
        public decimal Total { get; set; }
        public string? CustomerDocument { get; set; }
        public string? CustomerLegalName { get; set; }
        public string? CustomerName { get; set; }
        public string? TaxSnapshot { get; set; }
        public List<LineDto> Items { get; set; } = new List<LineDto>();
        public StoreDto Store { get; set; } = new StoreDto();
        public List<OriginalDto>? Sustituidas { get; set; }
        public List<OriginalDto>? Rectificadas { get; set; }
        public string? RectifiedOriginalInvoiceType { get; set; }

        /// <summary>
        /// A missing IssuedAt becomes the current time, and every date is passed to the engine in
        /// UTC. The tz parameter only affects the dates of the listed originals. A blank
        /// RectifiedOriginalInvoiceType becomes null, otherwise it is trimmed.
        /// </summary>
        public VerifactuDll.Application.Inputs.VerifactuInvoiceInput ToInput(string tz)
        {
            return new VerifactuDll.Application.Inputs.VerifactuInvoiceInput(
                InvoiceId, InvoiceType, InvoiceNumber, (IssuedAt ?? DateTimeOffset.Now).UtcDateTime,
                Total, CustomerDocument, CustomerLegalName, CustomerName, TaxSnapshot,
                Items.Select(i => new VerifactuDll.Application.Inputs.VerifactuInvoiceLineInput(
                    i.Amount, i.TaxRate, i.ReRate, i.ReAmount)).ToList(),
                Originals(Sustituidas, tz),
                Originals(Rectificadas, tz),
                string.IsNullOrWhiteSpace(RectifiedOriginalInvoiceType) ? null : RectifiedOriginalInvoiceType!.Trim(),
                InvoiceUid);
        }

        /// <summary>
        /// A null or empty list gives null. Null rows and rows with no issue date are skipped, a
        /// missing NIF or number becomes "", and the date is turned into the store's local date. If
        /// every row is skipped the result is null, not an empty list, so two rows where one lacks
        /// a date give a list of one.
        /// </summary>
        private static IReadOnlyList<FacturaSustituida>? Originals(List<OriginalDto>? rows, string tz)
        {
            if (rows == null || rows.Count == 0) return null;
            var output = new List<FacturaSustituida>();
            foreach (var row in rows)
            {
                if (row == null || row.FechaExpedicionFacturaEmisor == null) continue;
                output.Add(new FacturaSustituida(
                    (row.NifEmisor ?? "").Trim(),
                    (row.NumSerieFacturaEmisor ?? "").Trim(),
                    VerifactuDll.Application.Verifactu.VerifactuTime.StoreDate(row.FechaExpedicionFacturaEmisor.Value.UtcDateTime, tz)));
            }
            return output.Count > 0 ? output : null;
        }
    }

    public sealed class CancelDto
    {
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset? IssuedAt { get; set; }
        public string? InvoiceUid { get; set; }
        /// <summary>
        /// When JSON omits the status, "ISSUED" is passed to the cancellation input.
        /// </summary>
        public string Status { get; set; } = "ISSUED";
        public StoreDto Store { get; set; } = new StoreDto();
    }

    public sealed class ConfigPostDto
    {
        /// <summary>
        /// Every field is nullable so that PostConfig changes only the fields present in the body.
        /// </summary>
        public bool? Enabled { get; set; }
        public string? Environment { get; set; }
        public string? CertPassword { get; set; }
        public string? BoundMachine { get; set; }
    }

    public sealed class CertDto
    {
        public string? PfxBase64 { get; set; }
        public string? Password { get; set; }
        public string? Machine { get; set; }
        public string? FileName { get; set; }
    }
    /// <summary>
    /// The gateway's HTTP routes over the VerifactuDll engine. Bodies are JSON; a body that is not
    /// JSON gets 400 invalid_body, an empty one is read as {} so the engine reports what is missing.
    /// The engine's own refusals come back as 200 with ok=false and its error code.
    /// </summary>
    public sealed class GwApi
    {
        /// <summary>
        /// Defaults to a 200 JSON reply. Handle sends a 204 with no body at all.
        /// </summary>
        public sealed class Reply
        {
            public int Code { get; init; } = 200;
            public string ContentType { get; init; } = "application/json; charset=utf-8";
            public object? Body { get; init; }
            /// <summary>Bytes sent as they are (the QR image) instead of Body as JSON.</summary>
            public byte[]? Raw { get; init; }
        }

        /// <summary>
        /// Web defaults read property names case-insensitively, write them in camelCase and accept
        /// numbers given as strings.
        /// </summary>
        static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        readonly GwRuntime _rt;

        public GwApi(GwRuntime rt)
        {
            _rt = rt;
        }

        public static byte[] Bytes(Reply r) => r.Raw ?? JsonSerializer.SerializeToUtf8Bytes(r.Body, Json);

        static Reply Ok(object body) => new() { Body = body };
        /// <summary>
        /// Every error built here has the same shape, ok false with a code string.
        /// </summary>
        static Reply Err(int code, string error) => new() { Code = code, Body = new { ok = false, error } };

        public async Task<Reply> HandleAsync(string method, string path, string query, string body, CancellationToken ct)
        {
            // OPTIONS on any path gets 204 before settings are read, so it never touches the
            // ledger.
            if (method == "OPTIONS") return new Reply { Code = 204 };
            var q = System.Web.HttpUtility.ParseQueryString(query ?? "");
            // Every route in this request uses this one settings snapshot, so the ledger and the
            // environment cannot diverge mid-request.
            var s = _rt.Current();
            // The ledger of the environment in force; the sender reads the same one.
            string ledger = _rt.Store.PathFor(s.Env);
            // The live-at time comes from the settings plus the ledger state of that environment,
            // and stats, list and detail all receive it.
            DateTime? liveAt = VfSender.LiveAtFor(s, _rt.Store.Peek(s.Env));

            // The match is exact and ordinal, so "/Health" or "/health/" falls through to the
            // prefix checks and then 404.
            switch (method, path)
            {
                case ("GET", "/health"):
                    return Ok(new { ok = true, service = "torrelor-verifactu-core", port = _rt.Port, version = _rt.Version, testMode = _rt.TestMode });
                case ("GET", "/config"):
                    return Ok(ConfigView());
                case ("POST", "/config"):
                    return PostConfig(body);
                case ("POST", "/cert"):
                    return PostCert(body);
                case ("POST", "/enqueue"):
                    return await EnqueueAsync(s, body, ct);
                case ("POST", "/cancel"):
                    return await CancelAsync(s, body, ct);
                case ("POST", "/test"):
                    return await QueryAsync(s, body, ct);
                case ("GET", "/stats"):
                    return Ok(new { ok = true, stats = VfQueries.Stats(ledger, s, _rt.Sender.State, CertExpires(s), liveAt) });
                case ("GET", "/status"):
                    // The sticky production flag and its live-at time are reported alongside the
                    // current settings, so the two can be compared.
                    var (wasProd, stickyLiveAt) = _rt.Sticky();
                    return Ok(new
                    {
                        ok = true, env = s.Env, isOn = s.IsOn, source = s.Source, testMode = _rt.TestMode,
                        machine = _rt.Machine, version = _rt.Version, ledger = _rt.Store.Peek(s.Env),
                        sender = _rt.Sender.State, start = _rt.Start(),
                        sticky = new { wasProd, liveAt = stickyLiveAt }, lastAeat = _rt.ReadLastAeat()
                    });
                case ("GET", "/records"):
                    // Paging defaults to page 1 with 20 items, and non-numeric values fall back to
                    // those defaults. The kind filter reads "kind" first and "recordKind" only
                    // when that is absent.
                    var page = VfQueries.List(ledger, Int(q["page"], 1), Int(q["pageSize"], 20), q["status"],
                        q["kind"] ?? q["recordKind"], liveAt);
                    return Ok(new { ok = true, items = page.Items, total = page.Total, page = page.Page, pageSize = page.PageSize });
            }

            long id;
            if (method == "GET" && path.StartsWith("/record/", StringComparison.Ordinal))
            {
                // Everything after the prefix must parse as a long, so "/record/abc" or "/record/"
                // answers 400.
                if (!long.TryParse(path["/record/".Length..], out id)) return Err(400, "bad_id");
                var d = VfQueries.Detail(ledger, id, liveAt);
                return d == null ? Err(404, "record_not_found") : Ok(new { ok = true, record = d });
            }
            if (method == "GET" && path.StartsWith("/qr/", StringComparison.Ordinal))
            {
                bool png = path.EndsWith("/png", StringComparison.Ordinal);
                // For "/qr/42/png" the slice [4..^4] drops "/qr/" and "/png", leaving "42".
                // Without the suffix, "/qr/42" yields "42" directly.
                if (!long.TryParse(png ? path[4..^4] : path[4..], out id)) return Err(400, "bad_id");
                var qr = VfQueries.Qr(ledger, s.Env, id);
                if (!png)
                {
                    // The QR result is serialized into a JSON object with an added ok flag, which
                    // is true only when it carries no error.
                    var o = JsonSerializer.SerializeToNode(qr, Json)!.AsObject();
                    o["ok"] = qr.Error == null;
                    return Ok(o);
                }
                // A result with no URL still answers 200 with ok false, while a failed image
                // generation answers 400. The size defaults to 280 pixels.
                if (qr.Url == null) return Ok(new { ok = false, error = qr.Error ?? "qr_failed" });
                var img = new VerifactuQrImageGenerator().GeneratePng(qr.Url, Int(q["size"], 280));
                return img.Png == null ? Err(400, img.Error ?? "qr_failed") : new Reply { ContentType = "image/png", Raw = img.Png };
            }
            if (method == "POST" && path.StartsWith("/retry/", StringComparison.Ordinal))
            {
                if (!long.TryParse(path["/retry/".Length..], out id)) return Err(400, "bad_id");
                // The retry runs under the store's write lock, and only a successful retry pokes
                // the sender.
                var err = VfQueries.Retry(ledger, id, _rt.Store.WriteLock);
                if (err == null) _rt.Sender.Poke();
                return Ok(new { ok = err == null, error = err });
            }
            return Err(404, "not_found");
        }

        /// <summary>
        /// hasCert uses the certificate path of the current settings rather than the stored one.
        /// The password is shown only as set or not set, and sealOk compares the stored binding
        /// with this machine and its hardware.
        /// </summary>
        object ConfigView()
        {
            var cfg = _rt.Config();
            // The certificate counts only when the seal lets the sender have it.
            var certPath = _rt.Current().CertPath;
            return new
            {
                ok = true, enabled = cfg.Enabled, environment = cfg.Environment,
                hasCert = !string.IsNullOrWhiteSpace(certPath) && File.Exists(certPath),
                certFileName = cfg.CertFileName, certThumbprint = cfg.CertThumbprint,
                certPasswordSet = !string.IsNullOrEmpty(cfg.CertPassword),
                machine = _rt.Machine, boundMachine = cfg.BoundMachine,
                sealOk = GwMachine.Matches(cfg, _rt.Machine, _rt.Hardware)
            };
        }

        Reply PostConfig(string body)
        {
            if (!TryRead(body, out ConfigPostDto? dto)) return Err(400, "invalid_body");
            // The configuration is loaded for saving, and fields absent from the body keep their
            // stored values.
            var cfg = _rt.Config(forSave: true);
            if (dto.Enabled is { } on) cfg.Enabled = on;
            if (dto.Environment != null)
            {
                // Stored normalized, the form SyraLor reads back from config.json.
                var env = VfEnv.Normalize(dto.Environment);
                // A value that normalizes to empty answers 400 before anything is saved.
                if (env.Length == 0) return Err(400, "invalid_environment");
                cfg.Environment = env;
            }
            if (dto.CertPassword != null) cfg.CertPassword = dto.CertPassword;
            // Only the digits of the supplied machine are stored.
            if (dto.BoundMachine != null) cfg.BoundMachine = GwMachine.Digits(dto.BoundMachine);
            cfg.Save(_rt.CfgPath);
            return Ok(ConfigView());
        }

        Reply PostCert(string body)
        {
            if (!TryRead(body, out CertDto? dto)) return Err(400, "invalid_body");
            // A missing key or bad base64 answers 400. Bytes that do not load as a certificate
            // answer 200 with ok false and the loader's reason.
            if (string.IsNullOrWhiteSpace(dto.PfxBase64)) return Err(400, "missing_certificate");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(dto.PfxBase64.Trim()); }
            catch (FormatException) { return Err(400, "invalid_certificate"); }

            var (cert, reason, detail) = VfCertificates.FromBytes(bytes, dto.Password ?? "");
            if (cert == null) return Ok(new { ok = false, error = reason, detail });
            // The loaded certificate is used only to read its thumbprint and expiry, and it is
            // disposed afterwards.
            using (cert)
            {
                var dest = Path.Combine(_rt.VfDir, "cert.pfx");
                var cfg = _rt.Config(forSave: true);
                // The upload always overwrites cert.pfx in the verifactu directory, and the
                // configuration is pointed at that file.
                File.WriteAllBytes(dest, bytes);
                cfg.CertPath = dest;
                cfg.CertPassword = dto.Password ?? "";
                cfg.CertThumbprint = cert.Leaf.Thumbprint;
                // Only the file-name part of the supplied name is kept, so "certs/a.pfx" is stored
                // as "a.pfx".
                cfg.CertFileName = string.IsNullOrWhiteSpace(dto.FileName) ? "cert.pfx" : Path.GetFileName(dto.FileName.Trim());
                // Sellado a la máquina que lo sube (su número de 8 cifras) y al hardware de esta.
                var machine = GwMachine.Digits(dto.Machine ?? "");
                // When the supplied machine has no digits, the certificate is bound to this
                // gateway's own machine.
                cfg.BoundMachine = machine.Length > 0 ? machine : _rt.Machine;
                cfg.BoundHw = _rt.Hardware;
                cfg.Save(_rt.CfgPath);
                return Ok(new { ok = true, certFileName = cfg.CertFileName, certThumbprint = cfg.CertThumbprint,
                    notAfter = cert.Leaf.NotAfter.ToUniversalTime(), sealOk = GwMachine.Matches(cfg, _rt.Machine, _rt.Hardware) });
            }
        }

        async Task<Reply> EnqueueAsync(VfRuntimeSettings s, string body, CancellationToken ct)
        {
            if (!TryRead(body, out EnqueueDto? dto)) return Err(400, "invalid_body");
            // A null store becomes a default store with id 1. Its resolved time zone is the one
            // used for the invoice's original dates.
            var store = (dto.Store ?? new StoreDto()).ToInput();
            var r = await _rt.Store.EnqueueAsync(s, dto.ToInput(store.TimeZone), store, ct);
            // Con un registro de producción el gateway queda en producción (production-started.json).
            if (r.Error == null && s.IsProduction && !_rt.TestMode) _rt.MarkProductionStarted(s.LiveAtUtc);
            // A duplicate counts as ok even though its error is still reported, so a repeated
            // enqueue reads as success.
            return Ok(new { ok = r.Error == null || r.Duplicate, recordId = r.RecordId, error = r.Error, duplicate = r.Duplicate });
        }

        async Task<Reply> CancelAsync(VfRuntimeSettings s, string body, CancellationToken ct)
        {
            if (!TryRead(body, out CancelDto? dto)) return Err(400, "invalid_body");
            var input = new VerifactuCancellationInput(dto.InvoiceId, dto.InvoiceNumber,
                (dto.IssuedAt ?? DateTimeOffset.Now).UtcDateTime, dto.Status, dto.InvoiceUid);
            var r = await _rt.Store.CancelAsync(s, input, (dto.Store ?? new StoreDto()).ToInput(), ct);
            // Unlike enqueue, a duplicate cancellation is ok only when no error came back.
            return Ok(new { ok = r.Error == null, recordId = r.RecordId, error = r.Error, duplicate = r.Duplicate });
        }

        /// <summary>
        /// Consulta a la AEAT de las facturas del obligado en el mes actual: prueba de conexión con
        /// el certificado y el endpoint del emisor. Body: StoreDto (taxId, legalName/name), opcional.
        /// </summary>
        async Task<Reply> QueryAsync(VfRuntimeSettings s, string body, CancellationToken ct)
        {
            if (!TryRead(body, out StoreDto? store)) return Err(400, "invalid_body");
            // The same gates as the sender: nothing goes to the AEAT without them.
            if (!s.IsOn) return Ok(new { ok = false, error = "verifactu_off" });
            if (!s.HasStartFile) return Ok(new { ok = false, error = "missing_start_state" });
            // The NIF comes from the body, otherwise from the locked NIF, and is upper-cased. The
            // name prefers the legal name over the trade name.
            string nif = (Clean(store.TaxId) ?? s.LockedNif ?? "").ToUpperInvariant();
            string nombre = Clean(store.LegalName) ?? Clean(store.Name) ?? "";

            // A certificate that fails to load ends the query before any network call, returning
            // the loader's reason.
            var (cert, reason, detail) = VfCertificates.Load(s.CertPath, s.CertPassword);
            if (cert == null) return Ok(new { ok = false, error = reason, detail });
            AeatCallResult call;
            using (cert)
                call = await new AeatClient().PostAsync(s.Endpoint, AeatSoap.ConsultaEnvelope(nombre, nif, DateTime.UtcNow),
                    cert, s.TestServerThumbprint, ct);
            // A transport failure is told apart from an HTTP error status, which the final reply
            // reports instead.
            if (!call.Transported) return Ok(new { ok = false, error = call.TransportError, detail = call.Detail });

            // The last-contact time is touched only once a response actually arrived, whether or
            // not it holds a fault.
            string lastAeat = _rt.TouchLastAeat();
            string? fault = null;
            try
            {
                // A null resolver stops the parser from fetching any external resource the
                // response refers to.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(call.Body);
                // A body that is not XML leaves fault null, so the reply falls back to the HTTP
                // status.
                fault = VerifactuResponseParser.ParseFault(doc).FaultString;
            }
            catch (XmlException) { }
            if (fault != null)
                return Ok(new { ok = false, error = "soap_fault", code = AeatSoap.FaultCode(fault), detail = fault, lastAeat });
            // ok is true only for HTTP 200, and the raw response body is returned as it came.
            return Ok(new { ok = call.HttpStatus == 200, httpStatus = call.HttpStatus, lastAeat, response = call.Body });
        }

        /// <summary>
        /// Returns null when the certificate cannot be loaded. The certificate is loaded only to
        /// read its expiry in UTC.
        /// </summary>
        static DateTime? CertExpires(VfRuntimeSettings s)
        {
            var (cert, _, _) = VfCertificates.Load(s.CertPath, s.CertPassword);
            using (cert) return cert?.Leaf.NotAfter.ToUniversalTime();
        }

        /// <summary>
        /// A blank body is read as "{}" and so yields a DTO with its defaults. Invalid JSON, or the
        /// literal "null" that deserializes to null, returns false.
        /// </summary>
        static bool TryRead<T>(string body, [NotNullWhen(true)] out T? dto) where T : class
        {
            try { dto = JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(body) ? "{}" : body, Json); }
            catch (JsonException) { dto = null; }
            return dto != null;
        }

        /// <summary>
        /// There is no range check, so a page of -3 is passed on as it is, while "abc" gives the
        /// fallback.
        /// </summary>
        static int Int(string? s, int fallback) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        /// <summary>
        /// Blank input becomes null so that ?? can fall through to the next candidate value.
        /// </summary>
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}

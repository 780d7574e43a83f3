using System.Xml;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Persists one <c>FacturacionSubmissionEntity</c> per submission attempt and updates the parent
/// <c>FacturacionRecordEntity.Status</c> with the outcome.
///
/// Status mapping (Spanish upstream → English stored):
/// • AEAT line <c>ErrorCode</c> = 3000 ("Registro duplicado") → ACCEPTED.
/// • AEAT line <c>EstadoRegistro</c> = "Correcto" → ACCEPTED.
/// • <c>EstadoRegistro</c> = "AceptadoConErrores" → ACCEPTED_WITH_ERRORS (record AND its error code stored).
/// • Any other <c>EstadoRegistro</c> → REJECTED.
/// • No correlated line and top-level <c>EstadoEnvio</c> = "Incorrecto" → REJECTED.
/// • Line absent or response unrecognised → RETRY_PENDING; the worker will retry with
///   backoff up to <see cref="VerifactuRetryPolicy.MaxAttempts"/>.
/// • SOAP fault → REJECTED.
/// • Missing endpoint or certificate problems → FAILED.
/// • Other transport failures → RETRY_PENDING.
/// </summary>
public class VerifactuResponseProcessor : IVerifactuResponseProcessor
{
    /// <summary>
    /// Both limits apply to text taken from the agency reply before storing; longer values are cut,
    /// not rejected.
    /// </summary>
    private const int MaxErrorMessageLength = 1500;
    private const int MaxCsvLength = 100;
    // AEAT code 3000: "Registro duplicado" — the record is already registered.
    // Idempotent success, not a failure.
    private const int DuplicateRegistrationCode = 3000;
    private readonly VerifactuDbContext _db;

    public VerifactuResponseProcessor(VerifactuDbContext db)
    {
        _db = db;
    }

    public async Task<VerifactuProcessResult> ProcessAsync(
        long facturacionRecordId,
        VerifactuSubmitResult submission,
        XmlDocument? requestXml = null,
        CancellationToken ct = default)
    {
        // A missing record writes no submission row and changes nothing; the caller gets PENDING
        // with a reason code instead of an exception.
        var entity = await _db.FacturacionRecords.FirstOrDefaultAsync(r => r.Id == facturacionRecordId, ct);
        if (entity == null)
        {
            return new VerifactuProcessResult("PENDING", null, "record_not_found");
        }

        // Read the correlation key (NIF + serie + fecha) from the stored record. FACTURA reads
        // FacturacionRecord; ANULACION reads FacturacionAnulacionRecord, whose fields identify
        // the voided invoice.
        string corrNif;
        string corrSerie;
        DateTime corrFecha;
        // Any RecordKind other than "ANULACION" is read as an invoice payload.
        if (entity.RecordKind == "ANULACION")
        {
            var anul = FacturacionRecordJson.DeserializeAnulacion(entity.RecordPayload);
            corrNif = anul.NifEmisorAnulado;
            corrSerie = anul.NumSerieFacturaAnulada;
            corrFecha = anul.FechaExpedicionFacturaAnulada;
        }
        else
        {
            var record = FacturacionRecordJson.Deserialize(entity.RecordPayload);
            corrNif = record.Nif;
            corrSerie = record.NumSerieFactura;
            corrFecha = record.FechaExpedicion;
        }

        // Attempt numbers are derived from existing rows, so the first attempt is 1 and the third
        // stored row yields 3. Two concurrent calls for the same record could both read the same
        // count.
        var attempt = await _db.FacturacionSubmissions
            .Where(s => s.FacturacionRecordId == facturacionRecordId)
            .CountAsync(ct) + 1;

        // Map only reads its inputs; the database is touched after it returns, so the stored row
        // and the record status always come from the same Mapped value.
        var mapped = Map(submission, corrNif, corrSerie, corrFecha);

        var row = new FacturacionSubmissionEntity
        {
            StoreId = entity.StoreId,
            FacturacionRecordId = facturacionRecordId,
            AttemptNumber = attempt,
            Status = mapped.Status,
            TransportErrorCode = submission.ErrorCode,
            AeatEstadoEnvio = mapped.EstadoEnvio,
            AeatEstadoRegistro = mapped.EstadoRegistro,
            AeatErrorCode = mapped.ErrorCode,
            AeatErrorMessage = Truncate(mapped.ErrorMessage, MaxErrorMessageLength),
            Csv = Truncate(mapped.Csv, MaxCsvLength),
            TimestampPresentacion = mapped.TimestampPresentacion,
            RequestPayload = requestXml?.OuterXml,
            ResponsePayload = submission.ResponseDocument?.OuterXml,
            SubmittedAt = DateTime.UtcNow,
            CompletedAt = DateTime.UtcNow
        };

        // The submission row and the new record status are saved in one SaveChangesAsync call, so
        // either both are written or neither is.
        _db.FacturacionSubmissions.Add(row);
        entity.Status = mapped.Status;
        await _db.SaveChangesAsync(ct);

        // row.Id is read after saving, when the generated key has been filled in.
        return new VerifactuProcessResult(mapped.Status, row.Id, null);
    }

    private static Mapped Map(VerifactuSubmitResult submission, string nif, string numSerie, DateTime fechaExpedicion)
    {
        // ── Transport-level failures ────────────────────────────────────────
        if (submission.ErrorCode != null)
        {
            // Only a SOAP fault is read as a final answer from the agency. Configuration and
            // certificate problems cannot clear by resending, so they are FAILED; any other
            // transport error code is retried.
            switch (submission.ErrorCode)
            {
                case "soap_fault":
                    return MapFault(submission);

                case "endpoint_not_configured":
                case "certificate_not_found":
                case "invalid_certificate":
                case "certificate_expired":
                    return new Mapped("FAILED", ErrorMessage: submission.ErrorMessage);

                default:
                    return new Mapped("RETRY_PENDING", ErrorMessage: submission.ErrorMessage);
            }
        }

        // ── AEAT response body ──────────────────────────────────────────────
        var responseXml = submission.ResponseDocument;
        // A reply that is not a RespuestaRegFactuSistemaFacturacion document carries no verdict,
        // so the record stays retryable rather than rejected.
        if (responseXml == null || !VerifactuResponseParser.IsRespuestaRoot(responseXml))
        {
            return new Mapped("RETRY_PENDING",
                ErrorMessage: "AEAT response is not a RespuestaRegFactuSistemaFacturacion document.");
        }

        var parsed = VerifactuResponseParser.Parse(responseXml);

        // Correlate by the full tuple (emisor NIF + NumSerieFactura + FechaExpedicionFactura),
        // not by NumSerieFactura alone.
        var expectedFecha = fechaExpedicion.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // The reply date is compared as text, so the stored date is formatted as "dd-MM-yyyy"
        // first; 2024-03-05 becomes "05-03-2024". The first matching line wins if several match.
        var line = parsed.Lines.FirstOrDefault(l =>
            l.EmisorNif == nif
            && l.NumSerieFactura == numSerie
            && l.FechaExpedicionFactura == expectedFecha);

        if (line != null)
        {
            // 3000: duplicate registration ("Registro duplicado") - the record IS already
            // registered at AEAT and nothing is lost (e.g. a resend after a lost response).
            // Treat it as an idempotent success.
            if (line.CodigoError == DuplicateRegistrationCode)
            {
                return new Mapped("ACCEPTED", parsed.EstadoEnvio, line.EstadoRegistro, line.CodigoError,
                    line.DescripcionError ?? "Registro duplicado: already registered at AEAT.",
                    parsed.Csv, parsed.TimestampPresentacion);
            }

            // Only the exact strings "Correcto" and "AceptadoConErrores" count as accepted; null
            // or any other value is REJECTED.
            var actual = line.EstadoRegistro switch
            {
                "Correcto" => "ACCEPTED",
                "AceptadoConErrores" => "ACCEPTED_WITH_ERRORS",
                _ => "REJECTED"
            };

            return new Mapped(actual, parsed.EstadoEnvio, line.EstadoRegistro, line.CodigoError,
                line.DescripcionError, parsed.Csv, parsed.TimestampPresentacion);
        }

        // ── No correlated line in the response ──────────────────────────────
        if (parsed.EstadoEnvio == "Incorrecto")
        {
            return new Mapped("REJECTED", parsed.EstadoEnvio,
                ErrorMessage: "Envío rechazado sin línea correlacionada.",
                Csv: parsed.Csv, TimestampPresentacion: parsed.TimestampPresentacion);
        }

        return new Mapped("RETRY_PENDING", parsed.EstadoEnvio,
            ErrorMessage: "Response line does not correlate with the submitted record.");
    }

    private static Mapped MapFault(VerifactuSubmitResult submission)
    {
        // Without a response document there is nothing to parse, so both parts are null and the
        // transport message is used.
        var (faultCode, faultString) = submission.ResponseDocument is not null
            ? VerifactuResponseParser.ParseFault(submission.ResponseDocument)
            : (null, null);

        // When either fault part is present the message uses both; a missing part shows as empty
        // text.
        var detail = faultCode is null && faultString is null
            ? submission.ErrorMessage
            : $"SOAP fault {faultCode}: {faultString}";

        return new Mapped("REJECTED", ErrorMessage: detail);
    }

    /// <summary>
    /// The cut is by UTF-16 code units, so a surrogate pair at the limit can be split.
    /// </summary>
    private static string? Truncate(string? value, int max)
        => value == null || value.Length <= max ? value : value[..max];

    private record Mapped(
        string Status,
        string? EstadoEnvio = null,
        string? EstadoRegistro = null,
        int? ErrorCode = null,
        string? ErrorMessage = null,
        string? Csv = null,
        DateTime? TimestampPresentacion = null);
}

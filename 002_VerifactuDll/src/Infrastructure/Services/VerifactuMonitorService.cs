/*
 * Reads the current store's Verifactu billing records for monitoring and never writes to the
 * database. ListRecordsAsync narrows the store's records by optional status and kind, counts the
 * matches, and loads one page newest first. Each record on that page gets an invoice number read
 * from its JSON payload and a submission count, fetched for the whole page in a single grouped
 * query. GetRecordAsync returns one record of the store with its submissions and events in
 * insertion order, or null. GetStatsAsync counts records per status and adds the store's
 * configuration and certificate details.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Application.Common;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Lectura del registro interno de Verifactu (registros de facturación, envíos y eventos).
/// </summary>
public class VerifactuMonitorService : IVerifactuMonitorService
{
    private readonly VerifactuDbContext _db;
    /// <summary>
    /// Every query here is limited by StoreId from this context, so data from other stores never
    /// appears, even in a lookup by id.
    /// </summary>
    private readonly IVerifactuStoreContext _storeContext;
    private readonly IVerifactuConfiguration _configuration;

    public VerifactuMonitorService(
        VerifactuDbContext db,
        IVerifactuStoreContext storeContext,
        IVerifactuConfiguration configuration)
    {
        _db = db;
        _storeContext = storeContext;
        _configuration = configuration;
    }

    public async Task<PagedResult<VerifactuMonitorRecordDto>> ListRecordsAsync(
        VerifactuMonitorSearchQuery query,
        CancellationToken ct = default)
    {
        var source = _db.FacturacionRecords.Where(r => r.StoreId == _storeContext.StoreId);

        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            // Filter values are trimmed and upper-cased, so " pending " becomes "PENDING". Stored
            // values are compared exactly, so only upper-case stored values can match.
            var status = query.Status.Trim().ToUpperInvariant();
            source = source.Where(r => r.Status == status);
        }

        if (!string.IsNullOrWhiteSpace(query.RecordKind))
        {
            var kind = query.RecordKind.Trim().ToUpperInvariant();
            source = source.Where(r => r.RecordKind == kind);
        }

        // Total antes de paginar: PagedResult.TotalCount debe ser el del filtro, no el de la página.
        var totalCount = await source.CountAsync(ct);

        // A page below 1 becomes 1. A page size outside 1..100 falls back to 20, so 0 or 500 give
        // 20 while 100 stays 100. The result reports these adjusted values, not the requested
        // ones.
        var page = query.Page < 1 ? 1 : query.Page;
        var pageSize = query.PageSize is < 1 or > 100 ? 20 : query.PageSize;

        // Ordering by Id descending puts the newest rows first and gives Skip a stable order: page
        // 3 with size 20 skips 40 rows. A page past the end yields no items but still reports the
        // full total.
        var records = await source
            .OrderByDescending(r => r.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Número de factura: cada RecordPayload identifica la factura original aunque el
        // registro sea una ANULACION (NumSerieFacturaAnulada, el número del payload raíz).
        var recordIds = records.Select(r => r.Id).ToList();

        // This map is keyed by InvoiceId. TryAdd keeps the number from the first record of each
        // invoice on the page, which is the one with the highest Id, and other records of that
        // invoice reuse it.
        var invoiceNumbers = new Dictionary<long, string>();
        foreach (var r in records)
            invoiceNumbers.TryAdd(r.InvoiceId, ExtractInvoiceNumber(r));

        // An empty page skips the database round trip. Records without submissions get no entry
        // here, so GetValueOrDefault reports 0 for them.
        var submissionCounts = recordIds.Count == 0
            ? new Dictionary<long, int>()
            : await _db.FacturacionSubmissions
                .Where(s => recordIds.Contains(s.FacturacionRecordId))
                .GroupBy(s => s.FacturacionRecordId)
                .Select(g => new { RecordId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.RecordId, g => g.Count, ct);

        var items = records.Select(r => new VerifactuMonitorRecordDto(
            r.Id,
            r.InvoiceId,
            invoiceNumbers.GetValueOrDefault(r.InvoiceId),
            r.RecordKind,
            r.Status,
            r.IssuerNif,
            r.PreviousHash,
            r.CurrentHash,
            r.IsFirst,
            submissionCounts.GetValueOrDefault(r.Id),
            r.NextRetryAt,
            r.CreatedAt)).ToList();

        return new PagedResult<VerifactuMonitorRecordDto>(items, totalCount, page, pageSize);
    }

    public async Task<VerifactuMonitorDetailDto?> GetRecordAsync(long id, CancellationToken ct = default)
    {
        // A record that exists but belongs to another store is treated like a missing id and
        // yields null.
        var entity = await _db.FacturacionRecords.FirstOrDefaultAsync(r => r.Id == id && r.StoreId == _storeContext.StoreId, ct);
        if (entity is null)
            return null;

        var invoiceNumber = ExtractInvoiceNumber(entity);

        // The count and the submission list come from separate queries on the same filter.
        var submissionCount = await _db.FacturacionSubmissions
            .CountAsync(s => s.FacturacionRecordId == entity.Id, ct);

        var submissions = await _db.FacturacionSubmissions
            .Where(s => s.FacturacionRecordId == entity.Id)
            .OrderBy(s => s.Id)
            .Select(s => new VerifactuMonitorSubmissionDto(
                s.Id,
                s.AttemptNumber,
                s.Status,
                s.TransportErrorCode,
                s.AeatEstadoEnvio,
                s.AeatEstadoRegistro,
                s.AeatErrorCode,
                s.AeatErrorMessage,
                s.Csv,
                s.SubmittedAt,
                s.CompletedAt))
            .ToListAsync(ct);

        var events = await _db.FacturacionEvents
            .Where(e => e.FacturacionRecordId == entity.Id)
            .OrderBy(e => e.Id)
            .Select(e => new VerifactuMonitorEventDto(
                e.Id,
                e.EventType,
                e.EventData,
                e.CreatedAt))
            .ToListAsync(ct);

        var summary = new VerifactuMonitorRecordDto(
            entity.Id,
            entity.InvoiceId,
            invoiceNumber,
            entity.RecordKind,
            entity.Status,
            entity.IssuerNif,
            entity.PreviousHash,
            entity.CurrentHash,
            entity.IsFirst,
            submissionCount,
            entity.NextRetryAt,
            entity.CreatedAt);

        return new VerifactuMonitorDetailDto(
            summary,
            entity.RecordPayload,
            entity.CanonicalPayload,
            submissions,
            events);
    }

    public async Task<VerifactuMonitorStatsDto> GetStatsAsync(CancellationToken ct = default)
    {
        var groups = await _db.FacturacionRecords
            .Where(r => r.StoreId == _storeContext.StoreId)
            .GroupBy(r => r.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // The local function scans the grouped list, and any status with no records counts as 0.
        // Total adds every group, including statuses not named below, so it can exceed the sum of
        // the seven counts.
        int Count(string status) => groups.FirstOrDefault(g => g.Status == status)?.Count ?? 0;

        var config = await _configuration.GetForStoreAsync(_storeContext.StoreId, ct);

        // Sujeto y caducidad del certificado configurado.
        string? subject = null;
        DateTime? expiration = null;
        // The certificate is parsed only when a configuration exists with a non-blank CertPath.
        // Otherwise, subject and expiration stay null, and a missing configuration reports Enabled
        // false and Environment "SANDBOX".
        if (config is not null && !string.IsNullOrWhiteSpace(config.CertPath))
        {
            (subject, expiration) = VerifactuCertificateInfo.Parse(config.CertPath, config.CertPassword);
        }

        return new VerifactuMonitorStatsDto(
            Pending: Count("PENDING"),
            Submitted: Count("SUBMITTED"),
            Accepted: Count("ACCEPTED"),
            AcceptedWithErrors: Count("ACCEPTED_WITH_ERRORS"),
            Rejected: Count("REJECTED"),
            RetryPending: Count("RETRY_PENDING"),
            Failed: Count("FAILED"),
            Total: groups.Sum(g => g.Count),
            Enabled: config?.Enabled ?? false,
            Environment: config?.Environment ?? "SANDBOX",
            CertificateSubject: subject,
            CertificateExpiration: expiration);
    }

    /// <summary>
    /// A blank payload or malformed JSON yields an empty string instead of an error. ANULACION
    /// records read NumSerieFacturaAnulada, and every other kind reads NumSerieFactura. Exceptions
    /// other than JsonException are not caught here.
    /// </summary>
    private static string ExtractInvoiceNumber(FacturacionRecordEntity entity)
    {
        if (string.IsNullOrWhiteSpace(entity.RecordPayload))
            return string.Empty;

        try
        {
            return entity.RecordKind == "ANULACION"
                ? FacturacionRecordJson.DeserializeAnulacion(entity.RecordPayload).NumSerieFacturaAnulada
                : FacturacionRecordJson.Deserialize(entity.RecordPayload).NumSerieFactura;
        }
        catch (System.Text.Json.JsonException)
        {
            return string.Empty;
        }
    }
}

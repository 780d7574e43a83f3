/*
 * Reads invoice records, submission attempts and events from the store that VfStore opens at a
 * file path, and maps them into view objects for status, listing, detail and QR screens. Each
 * method first checks that the file exists, then opens its own short-lived context and disposes it
 * before returning. Stats combines per-status counts with the sender's in-memory state, List and
 * Detail share Items to attach each record's latest attempt, and Retry is the only method that
 * writes, serialised by a semaphore the caller supplies. Timestamps read from the store are tagged
 * as UTC without any conversion.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Infrastructure.Persistence;
using VerifactuDll.Infrastructure.Services;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Engine;

public static class VfQueries
{
    // DateTime.SpecifyKind es O(1) inmutable; nunca se reasigna ni se usa ToUniversalTime (conversión de zona).
    private static DateTime U(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);
    /// <summary>
    /// Nullable overload: a missing value stays null instead of becoming a default DateTime.
    /// </summary>
    private static DateTime? U(DateTime? t) =>
        t.HasValue ? DateTime.SpecifyKind(t.Value, DateTimeKind.Utc) : null;

    public static VfStats Stats(string? path, VfRuntimeSettings s, VfSenderState? st,
        DateTime? certExpires, DateTime? liveAt = null)
    {
        // Case-insensitive keys mean the fixed uppercase lookups in P still match a status stored
        // in another casing.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var total = 0; FacturacionRecordEntity? oldest = null;
        if (path != null && File.Exists(path))
        {
            using var db = VfStore.Context(path!);
            var q = db.FacturacionRecords.AsNoTracking();
            // The same filtered query feeds both the counts and the oldest-record lookup, so
            // liveAt narrows every figure Stats reports.
            if (liveAt.HasValue) q = q.Where(r => r.CreatedAt >= liveAt.Value);
            // Grouping runs in the query, so one row per status comes back; total adds every
            // status, including any not in the named list.
            foreach (var g in q.GroupBy(r => r.Status).Select(g => new { g.Key, N = g.Count() }))
            { counts[g.Key] = g.N; total += g.N; }
            // "Oldest" means the lowest Id among unsent records, not the earliest CreatedAt.
            oldest = q.Where(r => VfStatus.Unsent.Contains(r.Status)).OrderBy(r => r.Id).FirstOrDefault();
        }
        int P(string k) => counts.GetValueOrDefault(k);
        // When both are set, the block reason wins over the last error.
        var lastErr = st?.Blocked ?? st?.LastError;
        // Unsent is the sum of PENDING, SUBMITTED, RETRY_PENDING and FAILED; the raw error code
        // and its time are exposed only when VfSender.Category yields a category for it.
        return new VfStats(P("PENDING"), P("SUBMITTED"), P("ACCEPTED"), P("ACCEPTED_WITH_ERRORS"),
            P("REJECTED"), P("RETRY_PENDING"), P("FAILED"), total, s.IsOn, s.IsOn ? s.Env : "OFF")
        {
            Unsent = P("PENDING") + P("SUBMITTED") + P("RETRY_PENDING") + P("FAILED"),
            OldestPendingAt = oldest != null ? (DateTime?)U(oldest.CreatedAt) : null,
            OldestPendingNum = oldest == null ? null : NumberOf(oldest),
            LastOkAt = st?.LastOkAtUtc,
            NextAttemptAt = st?.NextAttemptAtUtc,
            Blocked = st?.Blocked,
            LastError = VfSender.Category(lastErr),
            LastErrorCode = VfSender.Category(lastErr) == null ? null : lastErr,
            LastErrorAt = VfSender.Category(lastErr) != null ? st?.LastErrorAtUtc : null,
            LastSendAt = st?.LastSendAtUtc,
            WaitSeconds = st?.WaitSeconds,
            LiveAt = liveAt,
            CertificateExpiresAt = certExpires
        };
    }

    public static VfPage List(string? path, int page, int pageSize, string? status, string? kind,
        DateTime? liveAt = null)
    {
        // Out-of-range input is corrected rather than rejected: page 0 with size 1000 becomes page
        // 1 with size 500.
        page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 1, 500);
        if (path == null || !File.Exists(path))
            return new VfPage(Array.Empty<VfRecordItem>(), 0, page, pageSize);
        using var db = VfStore.Context(path!);
        var q = db.FacturacionRecords.AsNoTracking();
        // Filters are trimmed and uppercased, then compared exactly, so " accepted " matches
        // ACCEPTED.
        if (!string.IsNullOrWhiteSpace(status)) { var st = status.Trim().ToUpperInvariant(); q = q.Where(r => r.Status == st); }
        if (!string.IsNullOrWhiteSpace(kind)) { var k = kind.Trim().ToUpperInvariant(); q = q.Where(r => r.RecordKind == k); }
        // Counted after filtering but before paging, so the total covers every matching record.
        var total = q.Count();
        // Newest first by Id; page 3 of size 50 skips 100 rows.
        var rows = q.OrderByDescending(r => r.Id).Skip((page - 1) * pageSize).Take(pageSize).ToList();
        // Items must run before the context is disposed because it queries submissions through the
        // same db.
        return new VfPage(Items(db, rows, liveAt), total, page, pageSize);
    }

    /// <summary>
    /// Loads the submissions for all given rows in one query, groups them by record in memory and
    /// sorts each group by Id, so the last entry is the latest attempt.
    /// </summary>
    static List<VfRecordItem> Items(VerifactuDbContext db, List<FacturacionRecordEntity> rows, DateTime? liveAt = null)
    {
        var ids = rows.Select(r => r.Id).ToList();
        var subs = db.FacturacionSubmissions.AsNoTracking().Where(x => ids.Contains(x.FacturacionRecordId))
            .ToList().GroupBy(x => x.FacturacionRecordId).ToDictionary(g => g.Key, g => g.OrderBy(x => x.Id).ToList());
        var list = new List<VfRecordItem>();
        foreach (var r in rows)
        {
            // A record with no submissions gets a null list, which gives an attempt count of 0 and
            // null error fields.
            subs.TryGetValue(r.Id, out var attempts);
            var last = attempts?.LastOrDefault();
            // BeforeLive is true only for records created before liveAt; otherwise it is null,
            // never false.
            list.Add(new VfRecordItem(r.Id, r.InvoiceId, NumberOf(r), r.RecordKind, r.Status, r.IssuerNif,
                r.PreviousHash, r.CurrentHash, r.IsFirst, attempts?.Count ?? 0, U(r.CreatedAt))
            {
                InvoiceUid = r.InvoiceUid,
                NextRetryAt = U(r.NextRetryAt),
                TransportErrorCode = last?.TransportErrorCode,
                AeatErrorCode = last?.AeatErrorCode,
                AeatErrorMessage = last?.AeatErrorMessage,
                Csv = last?.Csv,
                BeforeLive = liveAt.HasValue && r.CreatedAt < liveAt.Value ? true : null
            });
        }
        return list;
    }

    /// <summary>
    /// Annulment records carry their number under a different key; a missing or non-string value
    /// and malformed JSON all give null.
    /// </summary>
    public static string? NumberOf(FacturacionRecordEntity r)
    {
        try
        {
            using var doc = JsonDocument.Parse(r.RecordPayload);
            var p = StoredRecords.IsAnulacion(r) ? "NumSerieFacturaAnulada" : "NumSerieFactura";
            return doc.RootElement.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the file or the id does not exist.
    /// </summary>
    public static VfRecordDetail? Detail(string? path, long id, DateTime? liveAt = null)
    {
        if (path == null || !File.Exists(path)) return null;
        using var db = VfStore.Context(path!);
        var r = db.FacturacionRecords.AsNoTracking().FirstOrDefault(x => x.Id == id);
        if (r == null) return null;
        // Building the summary through Items keeps it identical to what List shows for the same
        // record.
        var one = Items(db, new List<FacturacionRecordEntity> { r }, liveAt)[0];
        // Sorting happens in memory after ToList, in ascending Id order; events are handled the
        // same way.
        var subs = db.FacturacionSubmissions.AsNoTracking().Where(x => x.FacturacionRecordId == id).ToList()
            .OrderBy(x => x.Id).Select(x => new VfSubmissionItem(x.Id, x.AttemptNumber, x.Status, x.TransportErrorCode,
                x.AeatEstadoEnvio, x.AeatEstadoRegistro, x.AeatErrorCode, x.AeatErrorMessage, x.Csv,
                U(x.TimestampPresentacion), U(x.SubmittedAt), U(x.CompletedAt), x.RequestPayload, x.ResponsePayload)).ToList();
        var ev = db.FacturacionEvents.AsNoTracking().Where(x => x.FacturacionRecordId == id).ToList()
            .OrderBy(x => x.Id).Select(x => new VfEventItem(x.Id, x.EventType, x.EventData, U(x.CreatedAt))).ToList();
        return new VfRecordDetail(one, r.RecordPayload, r.CanonicalPayload, subs, ev);
    }

    /// <summary>
    /// Failures come back inside VfQr as an error string instead of an exception.
    /// </summary>
    public static VfQr Qr(string? path, string env, long invoiceId)
    {
        if (path == null || !File.Exists(path))
            return new VfQr(null, null, null, null, null, null, null, null, "record_not_found");
        using var db = VfStore.Context(path!);
        // Only ALTA records are considered, and the highest Id wins when an invoice has several.
        var r = db.FacturacionRecords.AsNoTracking()
            .Where(x => x.InvoiceId == invoiceId && x.RecordKind == "ALTA").OrderByDescending(x => x.Id).FirstOrDefault();
        if (r == null) return new VfQr(null, null, null, null, null, null, null, null, "record_not_found");
        var rec = FacturacionRecordJson.Deserialize(r.RecordPayload);
        // When the payload cannot be read, the status, environment and hash are still returned.
        if (rec == null) return new VfQr(null, null, null, null, null, r.Status, env, r.CurrentHash, "record_unreadable");
        var qr = new VerifactuQrPayloadBuilder().Build(new VerifactuQrData(rec.Nif, rec.NumSerieFactura,
            rec.FechaExpedicion, rec.ImporteTotal, null), env);
        // The issue date is formatted as two-digit day, month and four-digit year with the
        // invariant culture; any error from the builder is passed through.
        return new VfQr(qr.Url, rec.Nif, rec.NumSerieFactura, rec.FechaExpedicion.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            rec.ImporteTotal, r.Status, env, r.CurrentHash, qr.Error);
    }

    /// <summary>
    /// Returns null on success, or an error code string; a SUBMITTED record also returns null but
    /// is left unchanged.
    /// </summary>
    public static string? Retry(string? path, long id, SemaphoreSlim writeLock)
    {
        if (path == null || !File.Exists(path)) return "record_not_found";
        // The lock is taken only after the file check and is released in finally, even if the save
        // throws.
        writeLock.Wait();
        try
        {
            using var db = VfStore.Context(path!);
            // Tracked query, so the changes below are persisted by SaveChanges.
            var r = db.FacturacionRecords.FirstOrDefault(x => x.Id == id);
            if (r == null) return "record_not_found";
            if (r.Status is "ACCEPTED" or "ACCEPTED_WITH_ERRORS") return "already_accepted";
            if (r.Status == "SUBMITTED") return null;
            // Any status other than accepted or submitted, such as FAILED or REJECTED, is reset,
            // and clearing NextRetryAt makes it due straight away.
            r.Status = "PENDING"; r.NextRetryAt = null; r.UpdatedAt = DateTime.UtcNow;
            // The event is saved in the same SaveChanges as the status change.
            VfStore.AddEvent(db, r, "MANUAL_REQUEUE", "{}");
            db.SaveChanges();
            return null;
        }
        finally { writeLock.Release(); }
    }
}

/// <summary>
/// Mutable sender status that Stats reads; WaitSeconds starts at 60 and all other fields start
/// empty.
/// </summary>
public sealed class VfSenderState
{
    public int WaitSeconds { get; set; } = 60;
    public DateTime? LastSendAtUtc { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public string? Blocked { get; set; }
    public string? BlockedDetail { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAtUtc { get; set; }
    public DateTime? LastOkAtUtc { get; set; }
    public int LastBatchSize { get; set; }
    public bool LastBatchIncidencia { get; set; }
    public string? LastEstadoEnvio { get; set; }
}

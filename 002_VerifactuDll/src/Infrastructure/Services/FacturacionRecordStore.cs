/*
 * Saves built issuance (ALTA) and cancellation (ANULACION) records as rows in one table. Each row
 * holds the JSON payload, the issuer NIF in normalized form and the hash-chain data. Both add
 * methods run the same steps. They reject a failed or empty hash, reject a second record of the
 * same kind for the same invoice, then insert the row with status PENDING and save at once.
 * Failures come back as error codes in the result rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Persists a computed FacturacionRecord: the JSON snapshot of the build output plus the
/// canonical input and hash result. ALTA and ANULACION records share the table.
/// </summary>
public class FacturacionRecordStore : IFacturacionRecordStore
{
    private readonly VerifactuDbContext _db;

    public FacturacionRecordStore(VerifactuDbContext db)
    {
        _db = db;
    }

    public async Task<FacturacionPersistResult> AddAsync(
        FacturacionRecord record,
        HashChainResult hash,
        long invoiceId,
        long storeId,
        long? createdBy = null,
        string? invoiceUid = null,
        CancellationToken ct = default)
    {
        // A hash with an error or an empty Huella is refused before the database is queried.
        if (hash.Error is not null || string.IsNullOrEmpty(hash.Huella))
            return new FacturacionPersistResult(null, "invalid_hash");

        // Uniqueness is per invoice and record kind, so one invoice can hold one ALTA and one
        // ANULACION row.
        if (await ExistsAsync(invoiceId, "ALTA", ct))
            return new FacturacionPersistResult(null, "duplicate_record");

        var entity = BuildEntity(
            invoiceId, storeId, record.Nif, "ALTA",
            FacturacionRecordJson.Serialize(record), hash, createdBy, invoiceUid);

        _db.FacturacionRecords.Add(entity);
        // The entity's Id is read right after this save to fill the result.
        await _db.SaveChangesAsync(ct);

        return new FacturacionPersistResult(entity.Id, null);
    }

    public async Task<FacturacionPersistResult> AddAnulacionAsync(
        FacturacionAnulacionRecord record,
        HashChainResult hash,
        long invoiceId,
        long storeId,
        long? createdBy = null,
        string? invoiceUid = null,
        CancellationToken ct = default)
    {
        if (hash.Error is not null || string.IsNullOrEmpty(hash.Huella))
            return new FacturacionPersistResult(null, "invalid_hash");

        if (await ExistsAsync(invoiceId, "ANULACION", ct))
            return new FacturacionPersistResult(null, "duplicate_record");

        // For cancellations, the chain is keyed by the NifEmisorAnulado field.
        var entity = BuildEntity(
            invoiceId, storeId, record.NifEmisorAnulado, "ANULACION",
            FacturacionRecordJson.SerializeAnulacion(record), hash, createdBy, invoiceUid);

        _db.FacturacionRecords.Add(entity);
        await _db.SaveChangesAsync(ct);

        return new FacturacionPersistResult(entity.Id, null);
    }

    private Task<bool> ExistsAsync(long invoiceId, string recordKind, CancellationToken ct)
        => _db.FacturacionRecords.AnyAsync(r => r.InvoiceId == invoiceId && r.RecordKind == recordKind, ct);

    private FacturacionRecordEntity BuildEntity(
        long invoiceId, long storeId, string issuerNif, string recordKind, string payload,
        HashChainResult hash, long? createdBy, string? invoiceUid)
    {
        var huella = hash.Huella ?? string.Empty;
        return new FacturacionRecordEntity
        {
            StoreId = storeId,
            InvoiceId = invoiceId,
            InvoiceUid = invoiceUid,
            IssuerNif = issuerNif.Trim().ToUpperInvariant(),
            RecordKind = recordKind,
            RecordPayload = payload,
            CanonicalPayload = hash.CanonicalInput ?? string.Empty,
            PreviousHash = hash.PreviousHash ?? string.Empty,
            CurrentHash = huella,
            IsFirst = hash.IsFirst,
            Status = "PENDING",
            CreatedBy = createdBy
        };
    }
}

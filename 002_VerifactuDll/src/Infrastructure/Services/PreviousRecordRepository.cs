/*
 * Loads the newest stored record for an issuer and rebuilds it as a chain entry carrying its
 * stored hash. A NIF with no rows gives null.
 */
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Finds the previously registered facturacion record for an issuer, ordered by creation time.
/// </summary>
public class PreviousRecordRepository : IPreviousRecordRepository
{
    private readonly VerifactuDbContext _db;

    public PreviousRecordRepository(VerifactuDbContext db)
    {
        _db = db;
    }

    public async Task<FacturacionChainEntry?> GetMostRecentAsync(string issuerNif, CancellationToken ct = default)
    {
        // The NIF is normalized the same way FacturacionRecordStore stores it.
        var nif = (issuerNif ?? string.Empty).Trim().ToUpperInvariant();
        var row = await _db.FacturacionRecords
            .Where(r => r.IssuerNif == nif)
            .OrderByDescending(r => r.CreatedAt)
            .ThenByDescending(r => r.Id)
            .FirstOrDefaultAsync(ct);

        if (row is null) return null;
        // RecordKind picks the deserializer; any kind other than ANULACION is read as an issuance
        // record.
        return row.RecordKind == "ANULACION"
            ? FacturacionChainEntry.FromAnulacion(FacturacionRecordJson.DeserializeAnulacion(row.RecordPayload), row.CurrentHash)
            : FacturacionChainEntry.FromAlta(FacturacionRecordJson.Deserialize(row.RecordPayload), row.CurrentHash);
    }
}

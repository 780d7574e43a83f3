/*
 * Turns a persisted row back into a chain entry. RecordKind picks which JSON shape the payload is
 * read as, and the stored CurrentHash becomes the entry's hash.
 */
using System.Text.Json;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>Conversions between persisted records and native domain records.</summary>
public static class StoredRecords
{
    public static bool IsAnulacion(FacturacionRecordEntity e) =>
        string.Equals(e.RecordKind, "ANULACION", StringComparison.OrdinalIgnoreCase);

    public static FacturacionChainEntry? ToChainEntry(FacturacionRecordEntity e)
    {
        // Returns null when the payload deserializes to null or is malformed JSON, so an
        // unreadable row yields no chain entry.
        try
        {
            return IsAnulacion(e)
                ? FacturacionRecordJson.DeserializeAnulacion(e.RecordPayload) is { } a
                    ? FacturacionChainEntry.FromAnulacion(a, e.CurrentHash) : null
                : FacturacionRecordJson.Deserialize(e.RecordPayload) is { } c
                    ? FacturacionChainEntry.FromAlta(c, e.CurrentHash) : null;
        }
        catch (JsonException) { return null; }
    }
}

/*
 * Serializes issuance and cancellation records to JSON and back, using one shared options instance
 * so stored payloads read back the same way.
 */
using System.Text.Json;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// JSON snapshot of a FacturacionRecord or FacturacionAnulacionRecord, stored as the record payload.
/// </summary>
internal static class FacturacionRecordJson
{
    private static readonly JsonSerializerOptions Options = new();

    public static string Serialize(FacturacionRecord record) => JsonSerializer.Serialize(record, Options);

    /// <summary>
    /// JSON text "null" deserializes to null, which is turned into a JsonException here rather than
    /// returned.
    /// </summary>
    public static FacturacionRecord Deserialize(string json)
        => JsonSerializer.Deserialize<FacturacionRecord>(json, Options)
           ?? throw new JsonException("Failed to deserialize FacturacionRecord.");

    public static string SerializeAnulacion(FacturacionAnulacionRecord record) => JsonSerializer.Serialize(record, Options);

    public static FacturacionAnulacionRecord DeserializeAnulacion(string json)
        => JsonSerializer.Deserialize<FacturacionAnulacionRecord>(json, Options)
           ?? throw new JsonException("Failed to deserialize FacturacionAnulacionRecord.");
}

/*
 * Converts issued and cancellation records to and from the JSON text kept in the queue. Both
 * directions share one options instance, so a round trip uses identical settings.
 */
namespace VerifactuDll.Infrastructure.Services;

using System.Text.Json;
using VerifactuDll.Domain.Verifactu;

/// <summary>
/// Serializa un FacturacionRecord a/desde el registro_json que se guarda en la cola.
/// </summary>
public static class FacturacionRecordJson
{
    /// <summary>
    /// Default settings, reused by all four methods so that what Serialize writes, Deserialize
    /// reads back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new();

    public static string Serialize(FacturacionRecord record) =>
        JsonSerializer.Serialize(record, Options);

    public static FacturacionRecord? Deserialize(string json) =>
        JsonSerializer.Deserialize<FacturacionRecord>(json, Options);

    public static string SerializeAnulacion(FacturacionAnulacionRecord record) =>
        JsonSerializer.Serialize(record, Options);

    public static FacturacionAnulacionRecord? DeserializeAnulacion(string json) =>
        JsonSerializer.Deserialize<FacturacionAnulacionRecord>(json, Options);
}

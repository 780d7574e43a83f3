using VerifactuDll.Domain.Common;

namespace VerifactuDll.Domain.Entities;

/// <summary>
/// Append-only audit entry tied to one record through FacturacionRecordId.
/// </summary>
public class FacturacionEventEntity : Entity, IHasStore
{
    public long StoreId { get; set; }
    /// <summary>
    /// Holds the record's Id, so the record must be saved before its events.
    /// </summary>
    public long FacturacionRecordId { get; set; }

    /// <summary>One of <see cref="FacturacionEventTypes"/>.</summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>JSON snapshot captured alongside the event.</summary>
    public string EventData { get; set; } = "{}";
}

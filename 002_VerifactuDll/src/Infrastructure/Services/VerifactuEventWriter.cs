/*
 * Adds one audit event for a facturación record, serializing the optional data with default JSON
 * options ("{}" when data is null), and saves it straight away.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Central helper so every event has the same shape and is independent of the caller.
/// </summary>
public class VerifactuEventWriter
{
    private readonly VerifactuDbContext _db;

    public VerifactuEventWriter(VerifactuDbContext db)
    {
        _db = db;
    }

    public async Task WriteAsync(long recordId, long storeId, string eventType, object? data = null, CancellationToken ct = default)
    {
        _db.FacturacionEvents.Add(new FacturacionEventEntity
        {
            StoreId = storeId,
            FacturacionRecordId = recordId,
            EventType = eventType,
            EventData = data == null ? "{}" : JsonSerializer.Serialize(data, (JsonSerializerOptions?)null)
        });
        // SaveChangesAsync commits every pending change tracked by this context, not just the new
        // event.
        await _db.SaveChangesAsync(ct);
    }
}

using System.Text.Json;
using VerifactuDll.Application.Ports;

namespace VerifactuGateway;

internal sealed class HostInvoiceStatusUpdater : IVerifactuInvoiceStatusUpdater
{
    private readonly HostPaths _paths;

    public HostInvoiceStatusUpdater(HostPaths paths) => _paths = paths;

    public Task MarkCancelledAsync(long invoiceId, CancellationToken ct = default)
    {
        var path = Path.Combine(_paths.VfDir, "cancelled.json");
        var ids = new List<long>();
        // A read error is thrown rather than starting an empty list, which would overwrite the ids
        // already recorded.
        if (File.Exists(path))
            ids = JsonSerializer.Deserialize<List<long>>(File.ReadAllText(path), HostCfg.Json) ?? new List<long>();

        if (!ids.Contains(invoiceId)) ids.Add(invoiceId);
        File.WriteAllText(path, JsonSerializer.Serialize(ids, HostCfg.Json));
        return Task.CompletedTask;
    }
}

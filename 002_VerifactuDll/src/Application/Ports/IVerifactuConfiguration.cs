/*
 * Ports the application depends on: looking up per-store VERI*FACTU configuration, knowing the
 * current store and optional user, and marking an invoice as cancelled.
 */
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Application.Ports;

public interface IVerifactuConfiguration
{
    Task<VerifactuStoreConfig> GetForStoreAsync(long storeId, CancellationToken ct = default);
}

public interface IVerifactuStoreContext
{
    long StoreId { get; }
}

public interface IVerifactuCurrentUser
{
    long? UserId { get; }
}

public interface IVerifactuInvoiceStatusUpdater
{
    Task MarkCancelledAsync(long invoiceId, CancellationToken ct = default);
}

namespace VerifactuDll.Domain.Common;

/// <summary>
/// Marks rows that belong to one store so they can be filtered or assigned by StoreId.
/// Entities that belong to a store (OSS). Used by StoreTableFilterInterceptor
/// to inject the StoreId filter from FacturacionVerifactuContext.CurrentStoreId.
/// </summary>
public interface IHasStore
{
    /// <summary>
    /// Set by the interceptor filter, so it must match the current store in the context.
    /// </summary>
    long StoreId { get; set; }
}

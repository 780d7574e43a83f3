namespace VerifactuDll.Domain.Common;

/// <summary>
/// Marks rows that belong to one store so they can be filtered or assigned by StoreId.
/// </summary>
public interface IHasStore
{
    long StoreId { get; set; }
}

using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Source (DB or static options) from which the SIF system data is resolved.
/// </summary>
public interface IVerifactuSystemInfoSource
{
    /// <summary>
    /// Returns false with an error message when the store cannot be resolved; check the result
    /// before using systemInfo.
    /// </summary>
    bool TryResolve(long storeId, out FacturacionSystemInfo systemInfo, out string? error);
}

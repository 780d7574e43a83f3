using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Computes the VERI*FACTU hash chain for a <see cref="FacturacionRecord"/>.
/// Provides both a sync <see cref="Compute"/> method and an async
/// <see cref="BuildAsync"/> that resolves the previous hash for the issuer.
/// </summary>
public interface IVerifactuHashChain
{
    /// <summary>
    /// A null previousHash means the record is the first in the issuer's chain.
    /// </summary>
    HashChainResult Compute(FacturacionRecord record, string? previousHash);

    /// <summary>
    /// Looks up the issuer's most recent hash and then computes. Hashes must be stored in order, or
    /// the chain will fork.
    /// </summary>
    Task<HashChainResult> BuildAsync(
        FacturacionRecord record,
        string issuerNif,
        CancellationToken ct = default);

    /// <summary>
    /// Cancellations extend the same chain as alta records.
    /// </summary>
    HashChainResult ComputeAnulacion(FacturacionAnulacionRecord record, string? previousHash);

    Task<HashChainResult> BuildAnulacionAsync(
        FacturacionAnulacionRecord record,
        string issuerNif,
        CancellationToken ct = default);
}

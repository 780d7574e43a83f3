namespace VerifactuDll.Domain.Verifactu;

/// <summary>
/// Repository for accessing the last chained invoicing record of an issuer.
/// </summary>
public interface IPreviousRecordRepository
{
    /// <summary>
    /// Gets the last record of the chain for the issuer based on Id from FacturacionRecord. Null if no previous record exists.
    /// </summary>
    Task<FacturacionChainEntry?> GetMostRecentAsync(string issuerNif, CancellationToken ct = default);
}

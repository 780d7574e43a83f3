/*
 * Persists a record together with the hash-chain result computed for it, linking it to the invoice
 * and store ids and an optional creator and invoice uid.
 */
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

public interface IFacturacionRecordStore
{
    Task<FacturacionPersistResult> AddAsync(
        FacturacionRecord record,
        HashChainResult hash,
        long invoiceId,
        long storeId,
        long? createdBy = null,
        string? invoiceUid = null,
        CancellationToken ct = default);

    /// <summary>
    /// The cancellation counterpart of AddAsync: it takes the same identifiers and hash but an
    /// anulación record.
    /// </summary>
    Task<FacturacionPersistResult> AddAnulacionAsync(
        FacturacionAnulacionRecord record,
        HashChainResult hash,
        long invoiceId,
        long storeId,
        long? createdBy = null,
        string? invoiceUid = null,
        CancellationToken ct = default);
}

using VerifactuDll.Application.Inputs;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Builds a typed VERI*FACTU FacturaAlta record from raw invoice and store data.
/// </summary>
public interface IFacturacionRecordBuilder
{
    /// <summary>
    /// The caller supplies generatedAt, so the builder does not read the clock and the same inputs
    /// always give the same record.
    /// </summary>
    FacturacionResult Build(
        VerifactuInvoiceInput invoice,
        VerifactuStoreInput store,
        FacturacionSystemInfo systemInfo,
        DateTimeOffset generatedAt);
}

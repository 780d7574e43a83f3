/*
 * Contract for building XML from invoicing and cancellation records, each with its huella and
 * previous chain entry.
 */
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

public interface IVerifactuXmlMapper
{
    VerifactuXmlResult Build(FacturacionRecord record, string huella, FacturacionChainEntry previous);
    /// <summary>
    /// Unlike Build, previous may be null here.
    /// </summary>
    VerifactuXmlResult BuildAnulacion(FacturacionAnulacionRecord record, string huella, FacturacionChainEntry? previous);
}

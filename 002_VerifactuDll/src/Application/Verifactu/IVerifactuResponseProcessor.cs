using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Orchestrates the automatic application of AEAT statuses and differences (REM C.2, C.3).
/// Applied to records sent to AEAT (Modality B).
/// </summary>
public interface IVerifactuResponseProcessor
{
    /// <summary>
    /// Updates the record with the AEAT response. For accepted records, regenerates QR.
    /// Requeues if status is AcceptedWithErrors and error indicates out of order (report).
    /// </summary>
    /// <param name="requestXml">Original request XML (e.g. RegFactuSistemaFacturacion) to include in LogFacturacion.</param>
    Task<VerifactuProcessResult> ProcessAsync(long facturacionRecordId, VerifactuSubmitResult submission , System.Xml.XmlDocument? requestXml = null, CancellationToken ct = default);
}

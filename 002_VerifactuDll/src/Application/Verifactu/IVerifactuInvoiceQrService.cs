namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Generates the VERI*FACTU QR payload for a persisted invoice and optionally
/// renders it as a PNG image.
/// </summary>
public interface IVerifactuInvoiceQrService
{
    /// <summary>
    /// Returns the VERI*FACTU QR payload and metadata for the given invoice.
    /// </summary>
    Task<VerifactuInvoiceQrResult> GetPayloadAsync(long invoiceId, CancellationToken ct = default);

    /// <summary>
    /// Returns a rendered PNG image of the VERI*FACTU QR code for the given invoice.
    /// </summary>
    Task<VerifactuInvoiceQrImageResult> GetImageAsync(long invoiceId, int sizePx, CancellationToken ct = default);
}

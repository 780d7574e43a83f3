/*
 * Renders a QR payload string as PNG bytes with QRCoder at error-correction level Q. The requested
 * size must lie between 128 and 1024 pixels and the payload must not be blank. Failures come back
 * as result codes.
 */
using System;
using QRCoder;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

public class VerifactuQrImageGenerator : IVerifactuQrImageGenerator
{
    public int MinSizePx => 128;

    public int MaxSizePx => 1024;

    public int DefaultSizePx => 320;

    public VerifactuQrImageResult GeneratePng(string payload, int sizePx)
    {
        if (sizePx < MinSizePx || sizePx > MaxSizePx)
        {
            return VerifactuQrImageResult.Fail("invalid_size");
        }

        if (string.IsNullOrWhiteSpace(payload))
        {
            return VerifactuQrImageResult.Fail("empty_payload");
        }

        QRCodeData qrData;
        // Any exception thrown while encoding is reported as payload_too_long.
        try
        {
            var generator = new QRCodeGenerator();
            qrData = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q, forceUtf8: false);
        }
        catch (Exception)
        {
            return VerifactuQrImageResult.Fail("payload_too_long");
        }

        var modules = qrData.ModuleMatrix.Count;
        // Each module is the requested size divided by the module count, rounded up and at least 2
        // pixels. For example, 320 px and 33 modules give ceil(9.70) = 10. The drawn image is
        // therefore 330 px wide, while the result still reports the requested 320.
        var pixelsPerModule = Math.Max(2, (int)Math.Ceiling(sizePx / (double)modules));

        using var qrCode = new PngByteQRCode(qrData);
        var png = qrCode.GetGraphic(pixelsPerModule, drawQuietZones: true);
        return VerifactuQrImageResult.Ok(png, sizePx);
    }
}

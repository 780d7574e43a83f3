/*
 * Renders a QR payload string as a PNG, with the implementation advertising its minimum, maximum
 * and default pixel sizes.
 */
namespace VerifactuDll.Application.Verifactu;

public interface IVerifactuQrImageGenerator
{
    int MinSizePx { get; }
    int MaxSizePx { get; }
    int DefaultSizePx { get; }

    VerifactuQrImageResult GeneratePng(string payload, int sizePx);
}

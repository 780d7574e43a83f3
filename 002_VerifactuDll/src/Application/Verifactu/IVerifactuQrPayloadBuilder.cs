/*
 * Builds a QR payload from QR data for the given environment string.
 */
namespace VerifactuDll.Application.Verifactu;

public interface IVerifactuQrPayloadBuilder
{
    VerifactuQrPayloadResult Build(VerifactuQrData data, string environment);
}

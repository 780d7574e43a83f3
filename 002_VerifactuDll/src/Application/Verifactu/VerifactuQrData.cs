namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Datos mínimos para generar la URL de QR cuyo caso de uso no requiere payload XML.
/// </summary>
public sealed record VerifactuQrData(
    string Nif,
    string NumSerie,
    DateTime FechaExpedicion,
    decimal ImporteTotal,
    string? Idioma = null);

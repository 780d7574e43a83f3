using System;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Datos identificativos de la factura que codifica el QR AEAT.
/// <b>Idioma</b> es opcional y puede quedar en <c>null</c>.
/// </summary>
public sealed record VerifactuQrData(
    string Nif,
    string NumSerie,
    DateTime Fecha,
    decimal Importe,
    string? Idioma = null);

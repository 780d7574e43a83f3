using System;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// URL base de la validación del QR en la sede electrónica de la AEAT. El QR apunta a esa dirección.
/// Se resuelve a partir del entorno configurado.
/// </summary>
public static class VerifactuQrEndpoints
{
    public const string Production = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
    public const string Sandbox = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR";

    /// <summary>
    /// Only "PRODUCTION" in any case with surrounding spaces selects production; null, empty or any
    /// other value selects the sandbox.
    /// </summary>
    public static string Resolve(string? environment)
    {
        return (environment ?? string.Empty).Trim().ToUpperInvariant() == "PRODUCTION"
            ? Production
            : Sandbox;
    }
}

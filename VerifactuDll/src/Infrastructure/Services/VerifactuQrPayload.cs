using System.Globalization;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>Resultado del payload QR AEAT. URL solo ASCII; validaciones mínimas (nif/numserie/fecha no vacíos).</summary>
public sealed record VerifactuQrPayloadResult(string? Url, string? Error);

/// <summary>
/// Constructor del payload QR según AEAT: URL de sandbox o de producción según
/// el entorno. Formato: BASE + nif + numserie + fecha (dd-MM-yyyy) + importe
/// (0.00); idioma opcional. Función PURA sobre el dato a codificar — sin DB,
/// dinero ni I/O externo.
/// </summary>
public sealed class VerifactuQrPayloadBuilder
{
    public const string ProductionBase = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
    public const string SandboxBase = "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR";

    public VerifactuQrPayloadResult Build(VerifactuQrData data, string? environment)
    {
        var nif = (data.Nif ?? "").Trim();
        if (nif.Length == 0) return new VerifactuQrPayloadResult(null, "missing_nif");
        var numSerie = (data.NumSerie ?? "").Trim();
        if (numSerie.Length == 0) return new VerifactuQrPayloadResult(null, "missing_numserie");
        // A default DateTime (year 1) is treated as missing since the date has no nullable form.
        if (data.Fecha == default) return new VerifactuQrPayloadResult(null, "invalid_date");

        // Rounded half away from zero so 10.005 becomes 10.01; invariant culture forces a dot
        // separator regardless of server locale.
        var importe = Math.Round(data.Importe, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        // Any environment not recognised as production falls back to the sandbox URL.
        var baseUrl = VerifactuEnvironments.IsProduction(environment) ? ProductionBase : SandboxBase;

        // Date and amount are not escaped because their formats yield only digits, dashes and
        // dots.
        var url = baseUrl
            + "?nif=" + Uri.EscapeDataString(nif)
            + "&numserie=" + Uri.EscapeDataString(numSerie)
            + "&fecha=" + data.Fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            + "&importe=" + importe;

        var idioma = (data.Idioma ?? "").Trim();
        // The language parameter is appended only when non-blank, keeping the URL unchanged
        // otherwise.
        if (idioma.Length > 0)
            url += "&idioma=" + Uri.EscapeDataString(idioma);

        return new VerifactuQrPayloadResult(url, null);
    }
}

/*
 * Builds the validation URL that a QR code encodes from an invoice's NIF, series number, issue
 * date and total. Missing fields return failure codes. The base address depends on the environment
 * string, and only the value "PRODUCTION" selects the production endpoint.
 */
using System;
using System.Globalization;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

public class VerifactuQrPayloadBuilder : IVerifactuQrPayloadBuilder
{
    public VerifactuQrPayloadResult Build(VerifactuQrData data, string environment)
    {
        if (string.IsNullOrWhiteSpace(data.Nif))
        {
            return VerifactuQrPayloadResult.Fail("missing_nif");
        }

        if (string.IsNullOrWhiteSpace(data.NumSerie))
        {
            return VerifactuQrPayloadResult.Fail("missing_numserie");
        }

        // An unset date (the type's default value) is rejected rather than printed.
        if (data.FechaExpedicion == default)
        {
            return VerifactuQrPayloadResult.Fail("invalid_date");
        }

        var baseUrl = VerifactuQrEndpoints.Resolve(environment);
        var fecha = data.FechaExpedicion.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // Formatting is culture-invariant, so 1234.5 becomes "1234.50" and day 5 of month 3
        // becomes "05-03-" followed by the four-digit year. A comma decimal separator is never
        // produced.
        var importe = data.ImporteTotal.ToString("F2", CultureInfo.InvariantCulture);
        var payload =
            $"{baseUrl}?nif={Uri.EscapeDataString(data.Nif.Trim())}" +
            $"&numserie={Uri.EscapeDataString(data.NumSerie.Trim())}" +
            $"&fecha={fecha}" +
            $"&importe={importe}";
        // The language parameter is added only when a non-blank value is given.
        if (!string.IsNullOrWhiteSpace(data.Idioma))
        {
            payload += "&idioma=" + Uri.EscapeDataString(data.Idioma.Trim());
        }

        return VerifactuQrPayloadResult.Ok(payload);
    }
}

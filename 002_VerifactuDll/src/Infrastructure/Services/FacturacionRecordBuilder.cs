/*
 * Turns one invoice and its store into a VeriFactu issuance record, or into a short error code.
 * Build checks the input in a fixed order and returns the first failure it meets through Fail. It
 * then groups the invoice lines by tax rate into the tax breakdown and nudges one base by at most
 * a cent so the breakdown adds up to the rounded total. Last, it assembles the record, stamped
 * with the caller's generatedAt. The static helpers only map the invoice type, resolve customer
 * data from live fields or a JSON snapshot, and round.
 */
using System.Text.Json;
using VerifactuDll.Application.Inputs;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Converts a host invoice snapshot into the VeriFactu RegistroFacturacionAlta aggregate.
/// Performs no I/O and no hash; the caller supplies the generation time.
/// </summary>
public class FacturacionRecordBuilder : IFacturacionRecordBuilder
{
    // Generic operation description used for every record.
    private const string DescripcionOperacionDefault = "Venta de productos y servicios";

    public FacturacionResult Build(
        VerifactuInvoiceInput invoice,
        VerifactuStoreInput store,
        FacturacionSystemInfo systemInfo,
        DateTimeOffset generatedAt)
    {
        // The type code is resolved first because several later checks depend on it: negative
        // totals, the required customer and the referenced invoices.
        var tipoFactura = MapTipoFactura(invoice.InvoiceType, invoice.RectifiedOriginalInvoiceType);
        if (tipoFactura is null)
            return Fail("invalid_invoice_type");

        if (string.IsNullOrWhiteSpace(systemInfo.NombreSistema) || string.IsNullOrWhiteSpace(systemInfo.Version))
            return Fail("missing_system_info");

        var nif = store.TaxId?.Trim();
        if (string.IsNullOrWhiteSpace(nif))
            return Fail("missing_issuer_nif");

        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
            return Fail("missing_series_number");

        if (invoice.IssuedAt is null || invoice.IssuedAt.Value == default)
            return Fail("invalid_date");

        // Only rectificative types (R1, R5) may carry a negative total; every other type with a
        // total below zero fails.
        if (tipoFactura is not ("R1" or "R5") && invoice.Total < 0)
            return Fail("invalid_amount");

        string? destNif = null;
        string? destNombre = null;
        // Customer NIF and name are required for F1, F3 and R1; F2 and R5 records go out with no
        // recipient.
        if (tipoFactura is "F1" or "F3" or "R1")
        {
            destNif = ResolveCustomerNif(invoice);
            if (string.IsNullOrWhiteSpace(destNif))
                return Fail("missing_customer_nif");
            destNombre = ResolveCustomerName(invoice);
            if (string.IsNullOrWhiteSpace(destNombre))
                return Fail("missing_customer_name");
        }

        var sustituidas = invoice.Sustituidas;
        var rectificadas = invoice.Rectificadas;
        if (tipoFactura == "F3" && (sustituidas is null || sustituidas.Count == 0))
            return Fail("missing_substituted_invoice");
        if (tipoFactura is "R1" or "R5" && (rectificadas is null || rectificadas.Count == 0))
            return Fail("missing_rectified_invoice");

        // A fractional rate such as 10.5 is rejected, so breakdown keys are always whole
        // percentages.
        if (invoice.Items.Any(i => i.TaxRate % 1 != 0))
            return Fail("invalid_tax_rate");

        var desglose = BuildDesglose(invoice.Items);
        // An empty Items list yields no breakdown groups and ends here.
        if (desglose.Count == 0)
            return Fail("missing_tax_breakdown");

        var total = Round(invoice.Total);
        var baseSum = desglose.Sum(d => d.BaseImponible);
        var diff = total - baseSum - desglose.Sum(d => d.Cuota);
        // Only a nonzero gap of at most one cent is absorbed. For example, a total of 12.11
        // against base 10.00 plus cuota 2.10 gives diff 0.01, so the base becomes 10.01 while the
        // cuota stays 2.10. Larger gaps are left as they are.
        if (Math.Abs(diff) <= 0.01m && diff != 0)
        {
            // Absorb the rounding diff into the largest base line so the breakdown matches ImporteTotal.
            var si = desglose.IndexOf(desglose.OrderByDescending(d => d.BaseImponible).First());
            desglose[si] = desglose[si] with { BaseImponible = Round(desglose[si].BaseImponible + diff) };
        }

        var cuotaTotal = desglose.Sum(d => d.Cuota);

        var record = new FacturacionRecord
        {
            SistemaInformatico = systemInfo,
            Nif = nif,
            NombreRazon = (store.LegalName ?? store.Name ?? string.Empty).Trim(),
            NumSerieFactura = invoice.InvoiceNumber.Trim(),
            FechaExpedicion = VerifactuTime.StoreDate(invoice.IssuedAt!.Value, store.TimeZone),
            TipoFactura = tipoFactura,
            TipoRectificativa = tipoFactura is "R1" or "R5" ? "I" : null,
            FacturasSustituidas = tipoFactura == "F3" ? sustituidas : null,
            FacturasRectificadas = tipoFactura is "R1" or "R5" ? rectificadas : null,
            NifDestinatario = destNif,
            NombreRazonDestinatario = destNombre,
            DescripcionOperacion = DescripcionOperacionDefault,
            Desglose = desglose,
            CuotaTotal = cuotaTotal,
            ImporteTotal = total,
            FechaHoraHusoGenRegistro = generatedAt
        };

        return new FacturacionResult(record, null);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. RECTIFICATIVE becomes R5 only when the
    /// original was SIMPLIFIED, and R1 otherwise, including a null original. Unknown types return
    /// null.
    /// </summary>
    private static string? MapTipoFactura(string? invoiceType, string? rectifiedOriginalInvoiceType)
    {
        var type = (invoiceType ?? string.Empty).Trim().ToUpperInvariant();
        return type switch
        {
            "COMPLETE" => "F1",
            "SIMPLIFIED" => "F2",
            "SUSTITUTIVE" => "F3",
            "RECTIFICATIVE" => (rectifiedOriginalInvoiceType ?? string.Empty).Trim().ToUpperInvariant() == "SIMPLIFIED" ? "R5" : "R1",
            _ => null
        };
    }

    private static List<FacturacionTaxBreakdown> BuildDesglose(IEnumerable<VerifactuInvoiceLineInput> items)
    {
        return items
            .GroupBy(i => i.TaxRate)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var baseImponible = Round(g.Sum(i => i.Amount));
                var cuota = Round(baseImponible * g.Key / 100m);
                return new FacturacionTaxBreakdown(g.Key, baseImponible, cuota, "S1");
            })
            .ToList();
    }

    private static string? ResolveCustomerNif(VerifactuInvoiceInput invoice)
    {
        // The live document field wins. Otherwise the snapshot's "document" string is used.
        // Malformed JSON, a missing key or a blank value gives null.
        var live = invoice.CustomerDocument?.Trim();
        if (!string.IsNullOrWhiteSpace(live)) return live;

        if (string.IsNullOrWhiteSpace(invoice.CustomerTaxSnapshot)) return null;
        try
        {
            using var doc = JsonDocument.Parse(invoice.CustomerTaxSnapshot);
            if (doc.RootElement.TryGetProperty("document", out var doc0) && doc0.ValueKind == JsonValueKind.String)
            {
                var value = doc0.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch (JsonException) { return null; }
        return null;
    }

    private static string? ResolveCustomerName(VerifactuInvoiceInput invoice)
    {
        // Tried in order: live legal name, live name, snapshot "legalName", snapshot "name". The
        // first non-blank trimmed value wins.
        var live = invoice.CustomerLegalName?.Trim();
        if (!string.IsNullOrWhiteSpace(live)) return live;
        live = invoice.CustomerName?.Trim();
        if (!string.IsNullOrWhiteSpace(live)) return live;

        if (string.IsNullOrWhiteSpace(invoice.CustomerTaxSnapshot)) return null;
        try
        {
            using var doc = JsonDocument.Parse(invoice.CustomerTaxSnapshot);
            foreach (var key in new[] { "legalName", "name" })
            {
                if (doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var snap = value.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(snap)) return snap;
                }
            }
        }
        catch (JsonException) { return null; }
        return null;
    }

    private static FacturacionResult Fail(string error) => new(null, error);

    /// <summary>
    /// Halves round away from zero, so 2.005 becomes 2.01 and -2.005 becomes -2.01.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

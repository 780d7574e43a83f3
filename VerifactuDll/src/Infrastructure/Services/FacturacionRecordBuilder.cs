/*
 * Validates a sale and turns it into one FacturacionRecord, or into a failure code if it can't.
 * Build checks the invoice type, issuer, number, date, total and, where needed, the customer and
 * the original invoices. It then groups the lines by VAT rate and equivalence surcharge and
 * computes the breakdown. Each check returns at its first failure, so only one error code comes
 * back. Text and Num hold the trimming, rounding and formatting helpers that the builder shares
 * with other code.
 */
using System.Text.Json;
using VerifactuDll.Application.Inputs;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Construye un FacturacionRecord a partir de los datos de una venta: facturas completas,
/// simplificadas, sustitutivas y rectificativas.
/// </summary>
public sealed class FacturacionRecordBuilder
{
    // Descripción fija de la operación para todos los registros.
    public const string DefaultDescripcionOperacion = "Venta de productos y servicios";

    /// <summary>
    /// Returns either a record with a null error or a null record with an error code; callers must
    /// check which. The checks run in a fixed order, so input with several problems reports the
    /// earliest one, such as missing_issuer_nif before invalid_date.
    /// </summary>
    public FacturacionBuildResult Build(
        VerifactuInvoiceInput invoice,
        VerifactuStoreInput store,
        FacturacionSystemInfo system,
        DateTimeOffset generatedAt)
    {
        // Blank or whitespace-only types become "", and the match ignores case, so " simplified "
        // is accepted.
        var invoiceType = Text.Clean(invoice.InvoiceType)?.ToUpperInvariant() ?? "";
        if (invoiceType != "SIMPLIFIED" && invoiceType != "COMPLETE" &&
            invoiceType != "SUSTITUTIVE" && invoiceType != "RECTIFICATIVE")
        {
            return Fail("invalid_invoice_type");
        }

        // Una rectificativa de una factura simplificada se registra como R5; el resto de
        // rectificativas, como R1.
        var convertsToInvoice =
            invoiceType == "RECTIFICATIVE" &&
            string.Equals(Text.Clean(invoice.RectifiedOriginalInvoiceType), "SIMPLIFIED",
                StringComparison.OrdinalIgnoreCase);

        var issuerNif = Text.Clean(store.TaxId)?.ToUpperInvariant();
        if (issuerNif is null)
        {
            return Fail("missing_issuer_nif");
        }
        // The legal name is used first; the store's trade name is only a fallback.
        var issuerName = Text.Clean(store.LegalName) ?? Text.Clean(store.Name);
        if (issuerName is null)
        {
            return Fail("missing_issuer_name");
        }

        var number = Text.Clean(invoice.InvoiceNumber);
        if (number is null)
        {
            return Fail("missing_series_number");
        }
        if (invoice.IssuedAt is not { } issuedAt)
        {
            return Fail("invalid_date");
        }

        // Las rectificativas pueden llevar un importe total negativo; el resto de tipos no.
        var isRectification = invoiceType == "RECTIFICATIVE";
        if (!isRectification && invoice.Total < 0m)
        {
            return Fail("invalid_amount");
        }

        // El destinatario es obligatorio en completas, sustitutivas y rectificativas R1.
        string? customerNif = null;
        string? customerName = null;
        // Explicit customer fields take priority; the tax snapshot JSON is parsed only when a
        // customer is required, and only fills the gaps.
        if (invoiceType == "COMPLETE" || invoiceType == "SUSTITUTIVE" || (isRectification && !convertsToInvoice))
        {
            var snapshot = Snapshot.Parse(invoice.TaxSnapshot);
            customerNif = Text.Clean(invoice.CustomerDocument) ?? snapshot.Document;
            customerName = Text.Clean(invoice.CustomerLegalName)
                           ?? Text.Clean(invoice.CustomerName)
                           ?? snapshot.LegalName ?? snapshot.Name;
            if (customerNif is null)
            {
                return Fail("missing_customer_nif");
            }
            customerNif = customerNif.ToUpperInvariant();
            if (customerName is null)
            {
                return Fail("missing_customer_name");
            }
        }

        var tz = store.TimeZone;
        IReadOnlyList<FacturaSustituida>? sustituidas = null;
        IReadOnlyList<FacturaSustituida>? rectificadas = null;
        if (invoiceType == "SUSTITUTIVE")
        {
            sustituidas = Originals(invoice.Sustituidas, issuerNif, tz);
            if (sustituidas is null)
            {
                return Fail("missing_substituted_invoice");
            }
        }

        if (isRectification)
        {
            rectificadas = Originals(invoice.Rectificadas, issuerNif, tz);
            if (rectificadas is null)
            {
                return Fail("missing_rectified_invoice");
            }
        }

        // Agrupa las líneas por tipo impositivo y tipo de recargo de equivalencia.
        var items = invoice.Items ?? Array.Empty<VerifactuInvoiceLineInput>();
        var groups = new List<Group>();
        foreach (var item in items)
        {
            var rate = item.TaxRate;
            // Only whole percentages from 0 to 100 pass: 21.0 is accepted, and 21.5 or -4 fail.
            if (rate < 0m || rate > 100m || rate != decimal.Truncate(rate))
            {
                return Fail("invalid_tax_rate");
            }

            decimal? re = null;
            // A surcharge counts as present if either its rate or its amount is nonzero; an amount
            // of 3 with no rate fails, and so does rate 21 with surcharge 1.4.
            if (item.ReRate.GetValueOrDefault() != 0m || item.ReAmount.GetValueOrDefault() != 0m)
            {
                if (item.ReRate.GetValueOrDefault() == 0m || !ReRates.Valid(rate, item.ReRate!.Value))
                {
                    return Fail("invalid_re_rate");
                }
                re = Num.Normalize(item.ReRate!.Value);
            }

            // Lines with the same VAT rate and the same surcharge (or none) share one group.
            var group = groups.FirstOrDefault(x => x.Rate == rate && x.Re == re);
            if (group is null)
            {
                // The truncated rate keeps the group's rate free of decimal places, so 21.00 is
                // stored as 21.
                group = new Group(decimal.Truncate(rate), re);
                groups.Add(group);
            }
            group.Lines.Add(item);
        }
        if (groups.Count == 0)
        {
            return Fail("missing_tax_breakdown");
        }
        // System info is checked only after the line checks, so a bad line reports its own code
        // first.
        if (system is null || !system.HasAllFields())
        {
            return Fail("missing_system_info");
        }

        // Orden determinista: por tipo impositivo, primero sin recargo y después por tipo de
        // recargo.
        groups = groups.OrderBy(g => g.Rate).ThenBy(g => g.Re.HasValue).ThenBy(g => g.Re ?? 0m).ToList();

        foreach (var group in groups)
        {
            // The base is rounded once, after summing the unrounded line amounts.
            group.Base = Num.Round2(group.Lines.Sum(l => l.Amount));
            group.Cuota = Num.Round2(group.Base * group.Rate / 100m);
            if (group.Re is { } reRate)
            {
                // With no per-line surcharge amounts, the surcharge is taken on the group base,
                // for example base 100 at 5.2 gives 5.20. Otherwise the given line amounts are
                // summed, and any line that lacks one gets its own rounded share.
                group.ReCuota = group.Lines.All(l => l.ReAmount is null)
                    ? Num.Round2(group.Base * reRate / 100m)
                    : Num.Round2(group.Lines.Sum(l => l.ReAmount ?? Num.Round2(l.Amount * reRate / 100m)));
            }
        }

        // Rounding is to two places, away from zero, so 12.345 becomes 12.35 and -12.345 becomes
        // -12.35.
        var totalAmount = Num.Round2(invoice.Total);

        // Si el desglose difiere del total en como mucho un céntimo, la diferencia se lleva a
        // la base mayor.
        var breakdownTotal = groups.Sum(g => g.Base + g.Cuota + (g.ReCuota ?? 0m));
        var difference = totalAmount - breakdownTotal;
        // Example: one group with base 10.00 and cuota 2.10, and a total of 12.11. The difference
        // of 0.01 makes the base 10.01, and the cuota is not recomputed. Differences above one
        // cent are left as they are.
        if (difference != 0m && Math.Abs(difference) <= 0.01m)
        {
            var widest = groups[0];
            foreach (var group in groups)
            {
                // The comparison is strict, so on a tie the first group in the sorted order takes
                // the adjustment.
                if (group.Base > widest.Base)
                {
                    widest = group;
                }
            }
            widest.Base = Num.Round2(widest.Base + difference);
        }

        var desglose = groups.Select(g => new FacturacionDesgloseLine
        {
            TipoImpositivo = g.Rate,
            BaseImponible = g.Base,
            Cuota = g.Cuota,
            CalificacionOperacion = "S1",
            TipoRecargoEquivalencia = g.Re,
            CuotaRecargoEquivalencia = g.ReCuota
        }).ToList();

        // Maps the invoice type to its registry code; the default branch is reached only by
        // RECTIFICATIVE, because other types were rejected earlier.
        var tipoFactura = invoiceType switch
        {
            "SIMPLIFIED" => "F2",
            "COMPLETE" => "F1",
            "SUSTITUTIVE" => "F3",
            _ => convertsToInvoice ? "R5" : "R1"
        };

        var record = new FacturacionRecord
        {
            SistemaInformatico = system,
            Nif = issuerNif,
            NombreRazon = issuerName,
            NumSerieFactura = number,
            FechaExpedicion = VerifactuTime.StoreDate(invoice.IssuedAt!.Value, tz),
            TipoFactura = tipoFactura,
            NifDestinatario = customerNif,
            NombreRazonDestinatario = customerName,
            // Las rectificativas se registran por diferencias ("I").
            TipoRectificativa = isRectification ? "I" : null,
            FacturasSustituidas = sustituidas,
            FacturasRectificadas = rectificadas,
            DescripcionOperacion = DefaultDescripcionOperacion,
            Desglose = desglose,
            CuotaTotal = Num.Round2(desglose.Sum(d => d.Cuota + (d.CuotaRecargoEquivalencia ?? 0m))),
            ImporteTotal = totalAmount,
            FechaHoraHusoGenRegistro = generatedAt
        };

        return new FacturacionBuildResult(record, null);
    }

    private static FacturacionBuildResult Fail(string code) => new(null, code);

    /// <summary>
    /// Null rows and rows with no number are skipped, and a row without an issuer NIF takes the
    /// invoice issuer's NIF. A null list, or one with no usable rows, gives null, which Build
    /// reports as a missing original invoice.
    /// </summary>
    private static IReadOnlyList<FacturaSustituida>? Originals(
        IReadOnlyList<FacturaSustituida>? rows, string issuerNif, string tz)
    {
        if (rows is null)
        {
            return null;
        }
        var list = new List<FacturaSustituida>();
        foreach (var row in rows)
        {
            if (row is null)
            {
                continue;
            }
            var number = Text.Clean(row.NumSerieFacturaEmisor);
            if (number is null)
            {
                continue;
            }
            var nif = Text.Clean(row.NIFEmisor)?.ToUpperInvariant() ?? issuerNif;
            list.Add(new FacturaSustituida(nif, number, row.FechaExpedicionFacturaEmisor));
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Mutable accumulator for one rate and surcharge pair; Base, Cuota and ReCuota are filled in
    /// only after all the lines are grouped.
    /// </summary>
    private sealed class Group
    {
        public Group(decimal rate, decimal? re)
        {
            Rate = rate;
            Re = re;
        }

        public decimal Rate { get; }

        public decimal? Re { get; }

        public List<VerifactuInvoiceLineInput> Lines { get; } = new();

        public decimal Base { get; set; }

        public decimal Cuota { get; set; }

        public decimal? ReCuota { get; set; }
    }

    /// <summary>
    /// A default Snapshot has every field null, so every failure path simply falls through to the
    /// next fallback in Build.
    /// </summary>
    private readonly record struct Snapshot(string? Document, string? LegalName, string? Name)
    {
        public static Snapshot Parse(string? json)
        {
            // Null, blank, invalid JSON and non-object roots all give an empty snapshot rather
            // than an exception.
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return default;
                }
                return new Snapshot(
                    Get(doc.RootElement, "document"),
                    Get(doc.RootElement, "legalName"),
                    Get(doc.RootElement, "name"));
            }
            catch (JsonException)
            {
                return default;
            }
        }

        static string? Get(JsonElement root, string name)
        {
            // Property names match without regard to case, and the first string-valued match wins;
            // values that are not strings are skipped.
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    return Text.Clean(property.Value.GetString());
                }
            }
            return null;
        }
    }
}

/// <summary>
/// Para cada tipo de IVA, los únicos tipos de Recargo de Equivalencia válidos.
/// </summary>
public static class ReRates
{
    /// <summary>
    /// Si el recargo es uno de los admitidos para ese tipo de IVA. IvaRate/ReRate son
    /// porcentajes decimales exactos, así que la comparación es directa.
    /// </summary>
    public static bool Valid(decimal ivaRate, decimal reRate) => ivaRate switch
    {
        4m => reRate is 0.5m,
        10m => reRate is 1.4m,
        21m => reRate is 5.2m or 1.75m,
        _ => false
    };
}

internal static class Text
{
    public static string? Clean(string? s)
    {
        // Trims the value and turns whitespace-only strings into null, so one null check covers
        // both absent and blank input.
        if (s is null) return null;
        s = s.Trim();
        return s.Length == 0 ? null : s;
    }
}

internal static class Num
{
    public static decimal Round2(decimal v)
    {
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Quita los ceros de relleno de la escala para que los tipos queden compactos.
    /// </summary>
    public static decimal Normalize(decimal v) => v / 1.0000000000000000000000000000m;

    /// <summary>
    /// Always prints two decimals with a dot, for example 5 becomes "5.00".
    /// </summary>
    public static string Amount(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing zeros: 21 becomes "21", 5.2 becomes "5.2" and 1.75 becomes "1.75".
    /// </summary>
    public static string Rate(decimal v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public static string Date(DateTime d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints the offset as well, for example "2024-01-31T10:00:00+01:00" style output with zzz
    /// giving +hh:mm.
    /// </summary>
    public static string DateTimeHuso(DateTimeOffset t) =>
        t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Both public builders produce one document with a shared skeleton. It holds a root and header,
 * then a RegistroFactura wrapper with a RegistroAlta or RegistroAnulacion. That wrapper contains
 * the chaining block, system information, the generation timestamp, the hash type and the hash.
 * The hash and previous chain entry come from the caller and are written as given, so the caller
 * must compute them first. Output element order follows the order of the append calls. Missing
 * system info or a blank hash yields no document and the code "invalid_record".
 */
using System.Globalization;
using System.Xml;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Builds a Verifactu submission XML document from a record using the official AEAT SuministroLR namespace convention.
/// </summary>
public class VerifactuXmlMapper : IVerifactuXmlMapper
{
    /// <summary>
    /// Elements made by Sum use this URI with prefix sum; only the root, Cabecera and
    /// RegistroFactura are made that way.
    /// </summary>
    private const string SuministroLrNs = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
    /// <summary>
    /// Every other element, including all text leaves, uses this URI with prefix sum1.
    /// </summary>
    private const string SuministroInformacionNs = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
    private const string IdVersion = "1.0";
    /// <summary>
    /// Written as TipoHuella in every record of either kind.
    /// </summary>
    private const string TipoHuellaSha256 = "01";
    /// <summary>
    /// Every Desglose line gets this tax code and the next regime key, whatever the record holds.
    /// </summary>
    private const string ImpuestoIva = "01";
    private const string ClaveRegimenGeneral = "01";

    /// <summary>
    /// Returns the document with a null error on success, or a null document with "invalid_record"
    /// when system info is missing or the hash is blank; other fields are written without checks.
    /// </summary>
    public VerifactuXmlResult Build(FacturacionRecord record, string huella, FacturacionChainEntry previous)
    {
        if (record.SistemaInformatico is null || string.IsNullOrWhiteSpace(huella))
        {
            return new VerifactuXmlResult(null, "invalid_record");
        }

        var doc = new XmlDocument();
        var root = Sum(doc, "RegFactuSistemaFacturacion");
        // Declaring both prefixes on the root lets descendants with the same prefix and URI
        // serialize without their own xmlns attributes.
        root.SetAttribute("xmlns:sum", SuministroLrNs);
        root.SetAttribute("xmlns:sum1", SuministroInformacionNs);
        doc.AppendChild(root);

        var cab = Sum(doc, "Cabecera");
        var oblig = Sum1(doc, "ObligadoEmision");
        AppendText(doc, oblig, "NombreRazon", record.NombreRazon);
        AppendText(doc, oblig, "NIF", record.Nif);
        cab.AppendChild(oblig);
        root.AppendChild(cab);

        // The wrappers are attached before being filled; later appends still show up because the
        // elements are shared by reference.
        var regFactura = Sum(doc, "RegistroFactura");
        var alta = Sum1(doc, "RegistroAlta");
        regFactura.AppendChild(alta);
        root.AppendChild(regFactura);

        AppendText(doc, alta, "IDVersion", IdVersion);
        var idFactura = Sum1(doc, "IDFactura");
        // The issuer NIF also identifies the invoice, matching the header's NIF.
        AppendText(doc, idFactura, "IDEmisorFactura", record.Nif);
        AppendText(doc, idFactura, "NumSerieFactura", record.NumSerieFactura);
        AppendText(doc, idFactura, "FechaExpedicionFactura", Fecha(record.FechaExpedicion));
        alta.AppendChild(idFactura);
        AppendText(doc, alta, "NombreRazonEmisor", record.NombreRazon);
        AppendText(doc, alta, "TipoFactura", record.TipoFactura);
        // Written only when non-blank, so records without it omit the element.
        if (!string.IsNullOrWhiteSpace(record.TipoRectificativa))
        {
            AppendText(doc, alta, "TipoRectificativa", record.TipoRectificativa);
        }

        // A null or empty list omits the whole block; each entry becomes one IDFacturaRectificada.
        if (record.FacturasRectificadas is { Count: > 0 })
        {
            var fr = Sum1(doc, "FacturasRectificadas");
            foreach (var f in record.FacturasRectificadas)
            {
                var idf = Sum1(doc, "IDFacturaRectificada");
                AppendText(doc, idf, "IDEmisorFactura", f.NIFEmisor);
                AppendText(doc, idf, "NumSerieFactura", f.NumSerieFacturaEmisor);
                AppendText(doc, idf, "FechaExpedicionFactura", Fecha(f.FechaExpedicionFacturaEmisor));
                fr.AppendChild(idf);
            }
            alta.AppendChild(fr);
        }

        if (record.FacturasSustituidas is { Count: > 0 })
        {
            var fs = Sum1(doc, "FacturasSustituidas");
            foreach (var f in record.FacturasSustituidas)
            {
                var idf = Sum1(doc, "IDFacturaSustituida");
                AppendText(doc, idf, "IDEmisorFactura", f.NIFEmisor);
                AppendText(doc, idf, "NumSerieFactura", f.NumSerieFacturaEmisor);
                AppendText(doc, idf, "FechaExpedicionFactura", Fecha(f.FechaExpedicionFacturaEmisor));
                fs.AppendChild(idf);
            }
            alta.AppendChild(fs);
        }

        AppendText(doc, alta, "DescripcionOperacion", record.DescripcionOperacion);

        // Needs both NIF and name; if either is blank, the whole Destinatarios block is left out.
        if (!string.IsNullOrWhiteSpace(record.NifDestinatario) && !string.IsNullOrWhiteSpace(record.NombreRazonDestinatario))
        {
            var destinatarios = Sum1(doc, "Destinatarios");
            var dest = Sum1(doc, "IDDestinatario");
            AppendText(doc, dest, "NombreRazon", record.NombreRazonDestinatario);
            AppendText(doc, dest, "NIF", record.NifDestinatario);
            destinatarios.AppendChild(dest);
            alta.AppendChild(destinatarios);
        }

        // Always appended, so an empty Desglose list yields an empty Desglose element.
        var desglose = Sum1(doc, "Desglose");
        foreach (var detail in record.Desglose)
        {
            var det = Sum1(doc, "DetalleDesglose");
            AppendText(doc, det, "Impuesto", ImpuestoIva);
            AppendText(doc, det, "ClaveRegimen", ClaveRegimenGeneral);
            AppendText(doc, det, "CalificacionOperacion", detail.CalificacionOperacion);
            AppendText(doc, det, "TipoImpositivo", TipoImpositivo(detail.TipoImpositivo));
            AppendText(doc, det, "BaseImponibleOimporteNoSujeto", Importe(detail.BaseImponible));
            AppendText(doc, det, "CuotaRepercutida", Importe(detail.Cuota));
            desglose.AppendChild(det);
        }
        alta.AppendChild(desglose);

        AppendText(doc, alta, "CuotaTotal", Importe(record.CuotaTotal));
        AppendText(doc, alta, "ImporteTotal", Importe(record.ImporteTotal));

        var enc = Sum1(doc, "Encadenamiento");
        // A null previous entry marks this as the first record of the chain; otherwise the earlier
        // record's identifiers and its hash are copied into RegistroAnterior.
        if (previous is null)
        {
            AppendText(doc, enc, "PrimerRegistro", "S");
        }
        else
        {
            var reg = Sum1(doc, "RegistroAnterior");
            AppendText(doc, reg, "IDEmisorFactura", previous.IdEmisorFactura);
            AppendText(doc, reg, "NumSerieFactura", previous.NumSerieFactura);
            AppendText(doc, reg, "FechaExpedicionFactura", Fecha(previous.FechaExpedicionFactura));
            AppendText(doc, reg, "Huella", previous.Huella);
            enc.AppendChild(reg);
        }
        alta.AppendChild(enc);

        // The guard at the top ensures this is non-null.
        AppendSistemaInformatico(doc, alta, record.SistemaInformatico);

        // Generation timestamp, hash type and hash close the record, in that order.
        AppendText(doc, alta, "FechaHoraHusoGenRegistro", FechaHora(record.FechaHoraHusoGenRegistro));
        AppendText(doc, alta, "TipoHuella", TipoHuellaSha256);
        AppendText(doc, alta, "Huella", huella);

        return new VerifactuXmlResult(doc, null);
    }

    /// <summary>
    /// Same checks and skeleton as Build, but the header NIF is the annulled invoice's issuer, and
    /// there is no description, breakdown, recipient or totals.
    /// </summary>
    public VerifactuXmlResult BuildAnulacion(FacturacionAnulacionRecord record, string huella, FacturacionChainEntry previous)
    {
        if (record.SistemaInformatico is null || string.IsNullOrWhiteSpace(huella))
        {
            return new VerifactuXmlResult(null, "invalid_record");
        }

        var doc = new XmlDocument();
        var root = Sum(doc, "RegFactuSistemaFacturacion");
        root.SetAttribute("xmlns:sum", SuministroLrNs);
        root.SetAttribute("xmlns:sum1", SuministroInformacionNs);
        doc.AppendChild(root);

        var cab = Sum(doc, "Cabecera");
        var oblig = Sum1(doc, "ObligadoEmision");
        AppendText(doc, oblig, "NombreRazon", record.NombreRazon);
        AppendText(doc, oblig, "NIF", record.NifEmisorAnulado);
        cab.AppendChild(oblig);
        root.AppendChild(cab);

        var regFactura = Sum(doc, "RegistroFactura");
        var anulacion = Sum1(doc, "RegistroAnulacion");
        regFactura.AppendChild(anulacion);
        root.AppendChild(regFactura);

        AppendText(doc, anulacion, "IDVersion", IdVersion);
        var idFactura = Sum1(doc, "IDFactura");
        // Annulment uses the Anulada-suffixed element names inside IDFactura, while
        // RegistroAnterior keeps the plain names.
        AppendText(doc, idFactura, "IDEmisorFacturaAnulada", record.NifEmisorAnulado);
        AppendText(doc, idFactura, "NumSerieFacturaAnulada", record.NumSerieFacturaAnulada);
        AppendText(doc, idFactura, "FechaExpedicionFacturaAnulada", Fecha(record.FechaExpedicionFacturaAnulada));
        anulacion.AppendChild(idFactura);

        var enc = Sum1(doc, "Encadenamiento");
        if (previous is null)
        {
            AppendText(doc, enc, "PrimerRegistro", "S");
        }
        else
        {
            var reg = Sum1(doc, "RegistroAnterior");
            AppendText(doc, reg, "IDEmisorFactura", previous.IdEmisorFactura);
            AppendText(doc, reg, "NumSerieFactura", previous.NumSerieFactura);
            AppendText(doc, reg, "FechaExpedicionFactura", Fecha(previous.FechaExpedicionFactura));
            AppendText(doc, reg, "Huella", previous.Huella);
            enc.AppendChild(reg);
        }
        anulacion.AppendChild(enc);

        AppendSistemaInformatico(doc, anulacion, record.SistemaInformatico);

        AppendText(doc, anulacion, "FechaHoraHusoGenRegistro", FechaHora(record.FechaHoraHusoGenRegistro));
        AppendText(doc, anulacion, "TipoHuella", TipoHuellaSha256);
        AppendText(doc, anulacion, "Huella", huella);

        return new VerifactuXmlResult(doc, null);
    }

    /// <summary>
    /// Writes the nine system fields in a fixed order; both builders call it after Encadenamiento.
    /// </summary>
    private static void AppendSistemaInformatico(XmlDocument doc, XmlElement parent, FacturacionSystemInfo info)
    {
        var sistema = Sum1(doc, "SistemaInformatico");
        AppendText(doc, sistema, "NombreRazon", info.NombreRazon);
        AppendText(doc, sistema, "NIF", info.NifDesarrollador);
        AppendText(doc, sistema, "NombreSistemaInformatico", info.NombreSistema);
        AppendText(doc, sistema, "IdSistemaInformatico", info.IdSistemaInformatico);
        AppendText(doc, sistema, "Version", info.Version);
        AppendText(doc, sistema, "NumeroInstalacion", info.NumeroInstalacion);
        AppendText(doc, sistema, "TipoUsoPosibleSoloVerifactu", info.TipoUsoPosibleSoloVerifactu);
        AppendText(doc, sistema, "TipoUsoPosibleMultiOT", info.TipoUsoPosibleMultiOT);
        AppendText(doc, sistema, "IndicadorMultiplesOT", info.IndicadorMultiplesOT);
        parent.AppendChild(sistema);
    }

    private static XmlElement Sum(XmlDocument doc, string name) =>
        doc.CreateElement("sum", name, SuministroLrNs);

    private static XmlElement Sum1(XmlDocument doc, string name) =>
        doc.CreateElement("sum1", name, SuministroInformacionNs);

    /// <summary>
    /// Always creates the element in the sum1 namespace, whatever the parent's namespace, taking
    /// the document from the parent.
    /// </summary>
    private static void AppendText(XmlDocument doc, XmlElement parent, string name, string value)
    {
        var e = parent.OwnerDocument!.CreateElement("sum1", name, SuministroInformacionNs);
        e.InnerText = value;
        parent.AppendChild(e);
    }

    /// <summary>
    /// Drops the time of day and writes day-month-year with dashes, in invariant culture.
    /// </summary>
    private static string Fecha(DateTime date) => date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the value's own offset instead of converting it; an offset of two hours renders as
    /// +02:00.
    /// </summary>
    private static string FechaHora(DateTimeOffset dt) => dt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Two fixed decimals with a period and no grouping, so 1234.5 becomes "1234.50".
    /// </summary>
    private static string Importe(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 21.00 gives "21", 5.50 gives "5.5", 0 gives
    /// "0".
    /// </summary>
    private static string TipoImpositivo(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

}

/*
 * Builds the RegFactuSistemaFacturacion submission XML from domain records. Build and
 * BuildAnulacion each produce a one-record document, while BuildBatch emits one RegistroFactura
 * per item under a shared Cabecera. All three use a private Writer that owns the XmlDocument and
 * places elements in one of two namespaces by prefix. AppendAlta and AppendAnulacion fill a
 * registro in a fixed order and share Chain, which links to the previous record's hash, and
 * Sistema. Build and BuildAnulacion report incomplete input through an error string rather than an
 * exception.
 */
using System.Xml;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// The builders set exactly one of the two properties, and the only error value they produce is
/// invalid_record.
/// </summary>
public sealed record VerifactuXmlResult(XmlDocument? Document, string? Error);

/// <summary>Maps native records into the official RegFactuSistemaFacturacion XML (SuministroLR.xsd).</summary>
public sealed class VerifactuXmlMapper
{
    /// <summary>
    /// Writer.El maps the prefix sum to this namespace and every other prefix to
    /// NsSuministroInformacion.
    /// </summary>
    public const string NsSuministroLR =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
    public const string NsSuministroInformacion =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";

    public const string IdVersion = "1.0";
    public const string TipoHuellaSha256 = "01";

    public VerifactuXmlResult Build(FacturacionRecord rec, string huella, FacturacionChainEntry? previous)
    {
        // An empty Desglose is rejected here because AppendAlta iterates it to write one
        // DetalleDesglose per line.
        if (rec == null || rec.SistemaInformatico == null || string.IsNullOrWhiteSpace(huella) ||
            rec.Desglose == null || rec.Desglose.Count == 0)
            return new VerifactuXmlResult(null, "invalid_record");

        var w = new Writer();
        // The issuer's name and NIF also fill ObligadoEmision in the Cabecera, and the null
        // argument omits RemisionVoluntaria.
        var root = w.Root(rec.NombreRazon, rec.Nif, null);
        var reg = w.El(w.El(root, "sum", "RegistroFactura"), "sum1", "RegistroAlta");
        AppendAlta(w, reg, rec, huella, previous);
        return new VerifactuXmlResult(w.Doc, null);
    }

    public VerifactuXmlResult BuildAnulacion(
        FacturacionAnulacionRecord rec, string huella, FacturacionChainEntry? previous)
    {
        // There is no Desglose check because an anulación carries only the cancelled invoice's
        // identity.
        if (rec == null || rec.SistemaInformatico == null || string.IsNullOrWhiteSpace(huella))
            return new VerifactuXmlResult(null, "invalid_record");

        var w = new Writer();
        // The NIF of the cancelled invoice's issuer is used as the obligado in the header.
        var root = w.Root(rec.NombreRazon, rec.NifEmisorAnulado, null);
        var reg = w.El(w.El(root, "sum", "RegistroFactura"), "sum1", "RegistroAnulacion");
        AppendAnulacion(w, reg, rec, huella, previous);
        return new VerifactuXmlResult(w.Doc, null);
    }

    /// <summary>Batch document (up to N records + optional RemisionVoluntaria/Incidencia=S).</summary>
    public XmlDocument BuildBatch(
        string obligadoNombre, string obligadoNif, bool incidencia,
        IReadOnlyList<BatchItem> items)
    {
        var w = new Writer();
        // When incidencia is true, the Cabecera gets RemisionVoluntaria with Incidencia=S; when
        // false, that block is omitted.
        var root = w.Root(obligadoNombre, obligadoNif, incidencia ? "S" : null);
        // An item with neither record leaves an empty RegistroFactura, and when both are set only
        // Alta is written.
        foreach (var it in items)
        {
            var factura = w.El(root, "sum", "RegistroFactura");
            if (it.Alta != null) AppendAlta(w, w.El(factura, "sum1", "RegistroAlta"),
                it.Alta, it.Huella, it.Previous);
            else if (it.Anulacion != null) AppendAnulacion(w, w.El(factura, "sum1", "RegistroAnulacion"),
                it.Anulacion, it.Huella, it.Previous);
        }
        return w.Doc;
    }

    /// <summary>
    /// Huella is this item's own hash, and a null Previous makes the item the first in its chain
    /// (PrimerRegistro=S).
    /// </summary>
    public sealed record BatchItem(
        FacturacionRecord? Alta, FacturacionAnulacionRecord? Anulacion,
        string Huella, FacturacionChainEntry? Previous);

    /// <summary>
    /// Document order follows call order, so reordering these calls reorders the output elements
    /// and can make the document fail schema validation.
    /// </summary>
    private static void AppendAlta(Writer w, XmlElement reg, FacturacionRecord rec,
        string huella, FacturacionChainEntry? previous)
    {
        w.Txt(reg, "IDVersion", IdVersion);
        var idFactura = w.El(reg, "sum1", "IDFactura");
        w.Txt(idFactura, "IDEmisorFactura", rec.Nif);
        w.Txt(idFactura, "NumSerieFactura", rec.NumSerieFactura);
        w.Txt(idFactura, "FechaExpedicionFactura", Num.Date(rec.FechaExpedicion));
        w.Txt(reg, "NombreRazonEmisor", rec.NombreRazon);
        w.Txt(reg, "TipoFactura", rec.TipoFactura);
        if (!string.IsNullOrEmpty(rec.TipoRectificativa))
            w.Txt(reg, "TipoRectificativa", rec.TipoRectificativa);

        // The property pattern skips both null and empty lists, so no empty container element is
        // written.
        if (rec.FacturasRectificadas is { Count: > 0 })
        {
            var fr = w.El(reg, "sum1", "FacturasRectificadas");
            foreach (var f in rec.FacturasRectificadas) Original(w, w.El(fr, "sum1", "IDFacturaRectificada"), f);
        }
        if (rec.FacturasSustituidas is { Count: > 0 })
        {
            var fs = w.El(reg, "sum1", "FacturasSustituidas");
            foreach (var f in rec.FacturasSustituidas) Original(w, w.El(fs, "sum1", "IDFacturaSustituida"), f);
        }
        w.Txt(reg, "DescripcionOperacion", rec.DescripcionOperacion);
        // Destinatarios is written only when a recipient NIF exists, and a missing recipient name
        // becomes an empty NombreRazon element rather than being omitted.
        if (!string.IsNullOrWhiteSpace(rec.NifDestinatario))
        {
            var id = w.El(w.El(reg, "sum1", "Destinatarios"), "sum1", "IDDestinatario");
            w.Txt(id, "NombreRazon", rec.NombreRazonDestinatario ?? "");
            w.Txt(id, "NIF", rec.NifDestinatario);
        }
        var des = w.El(reg, "sum1", "Desglose");
        foreach (var dl in rec.Desglose)
        {
            var det = w.El(des, "sum1", "DetalleDesglose");
            w.Txt(det, "Impuesto", TipoHuellaSha256); // 01 = IVA
            w.Txt(det, "ClaveRegimen", TipoHuellaSha256); // 01 = General
            w.Txt(det, "CalificacionOperacion", dl.CalificacionOperacion);
            w.Txt(det, "TipoImpositivo", Num.Rate(dl.TipoImpositivo));
            w.Txt(det, "BaseImponibleOimporteNoSujeto", Num.Amount(dl.BaseImponible));
            w.Txt(det, "CuotaRepercutida", Num.Amount(dl.Cuota));
            // Recargo fields appear only when the rate is set, and a missing
            // CuotaRecargoEquivalencia is written as the formatted amount 0.
            if (dl.TipoRecargoEquivalencia.HasValue)
            {
                w.Txt(det, "TipoRecargoEquivalencia", Num.Rate(dl.TipoRecargoEquivalencia.Value));
                w.Txt(det, "CuotaRecargoEquivalencia", Num.Amount(dl.CuotaRecargoEquivalencia ?? 0m));
            }
        }
        // The totals are taken from the record as given and are not recomputed from the Desglose
        // lines.
        w.Txt(reg, "CuotaTotal", Num.Amount(rec.CuotaTotal));
        w.Txt(reg, "ImporteTotal", Num.Amount(rec.ImporteTotal));
        Chain(w, reg, previous);
        Sistema(w, reg, rec.SistemaInformatico);
        w.Txt(reg, "FechaHoraHusoGenRegistro", Num.DateTimeHuso(rec.FechaHoraHusoGenRegistro));
        w.Txt(reg, "TipoHuella", TipoHuellaSha256);
        w.Txt(reg, "Huella", huella.Trim());
    }

    /// <summary>
    /// An anulación has no breakdown or totals, only the cancelled invoice's identity with
    /// Anulada-suffixed element names, then chaining, system data and hash in the same order as an
    /// alta.
    /// </summary>
    private static void AppendAnulacion(Writer w, XmlElement reg,
        FacturacionAnulacionRecord rec, string huella, FacturacionChainEntry? previous)
    {
        w.Txt(reg, "IDVersion", IdVersion);
        var idFactura = w.El(reg, "sum1", "IDFactura");
        w.Txt(idFactura, "IDEmisorFacturaAnulada", rec.NifEmisorAnulado);
        w.Txt(idFactura, "NumSerieFacturaAnulada", rec.NumSerieFacturaAnulada);
        w.Txt(idFactura, "FechaExpedicionFacturaAnulada", Num.Date(rec.FechaExpedicionFacturaAnulada));
        Chain(w, reg, previous);
        Sistema(w, reg, rec.SistemaInformatico);
        w.Txt(reg, "FechaHoraHusoGenRegistro", Num.DateTimeHuso(rec.FechaHoraHusoGenRegistro));
        w.Txt(reg, "TipoHuella", TipoHuellaSha256);
        w.Txt(reg, "Huella", huella.Trim());
    }

    /// <summary>
    /// Rectified and substituted invoices share this shape, and only the container element chosen
    /// by the caller differs.
    /// </summary>
    private static void Original(Writer w, XmlElement el, FacturaSustituida f)
    {
        w.Txt(el, "IDEmisorFactura", f.NIFEmisor);
        w.Txt(el, "NumSerieFactura", f.NumSerieFacturaEmisor);
        w.Txt(el, "FechaExpedicionFactura", Num.Date(f.FechaExpedicionFacturaEmisor));
    }

    /// <summary>
    /// With a previous entry, its identity and Huella are copied as given. For example, previous
    /// number A-1 with hash H yields RegistroAnterior containing A-1 and H.
    /// </summary>
    private static void Chain(Writer w, XmlElement reg, FacturacionChainEntry? previous)
    {
        var enc = w.El(reg, "sum1", "Encadenamiento");
        if (previous == null) w.Txt(enc, "PrimerRegistro", "S");
        else
        {
            var anterior = w.El(enc, "sum1", "RegistroAnterior");
            w.Txt(anterior, "IDEmisorFactura", previous.IdEmisorFactura);
            w.Txt(anterior, "NumSerieFactura", previous.NumSerieFactura);
            w.Txt(anterior, "FechaExpedicionFactura", Num.Date(previous.FechaExpedicionFactura));
            w.Txt(anterior, "Huella", previous.Huella);
        }
    }

    /// <summary>
    /// Every field is always written, and a null value becomes an empty element through Txt.
    /// </summary>
    private static void Sistema(Writer w, XmlElement reg, FacturacionSystemInfo s)
    {
        var el = w.El(reg, "sum1", "SistemaInformatico");
        w.Txt(el, "NombreRazon", s.NombreRazon);
        w.Txt(el, "NIF", s.NifDesarrollador);
        w.Txt(el, "NombreSistemaInformatico", s.NombreSistema);
        w.Txt(el, "IdSistemaInformatico", s.IdSistemaInformatico);
        w.Txt(el, "Version", s.Version);
        w.Txt(el, "NumeroInstalacion", s.NumeroInstalacion);
        w.Txt(el, "TipoUsoPosibleSoloVerifactu", s.TipoUsoPosibleSoloVerifactu);
        w.Txt(el, "TipoUsoPosibleMultiOT", s.TipoUsoPosibleMultiOT);
        w.Txt(el, "IndicadorMultiplesOT", s.IndicadorMultiplesOT);
    }

    /// <summary>
    /// Each instance builds one document, since Root appends the document element and a second Root
    /// call would try to add a second root.
    /// </summary>
    private sealed class Writer
    {
        /// <summary>
        /// With PreserveWhitespace set, saving writes the nodes as built and adds no indentation.
        /// </summary>
        public readonly XmlDocument Doc = new() { PreserveWhitespace = true };

        public XmlElement Root(string nombre, string nif, string? incidencia)
        {
            var root = Doc.CreateElement("sum", "RegFactuSistemaFacturacion", NsSuministroLR);
            // Declaring both prefixes on the root lets every descendant reuse them instead of
            // carrying its own xmlns attribute.
            root.SetAttribute("xmlns:sum", NsSuministroLR);
            root.SetAttribute("xmlns:sum1", NsSuministroInformacion);
            Doc.AppendChild(root);
            var cabecera = El(root, "sum", "Cabecera");
            var obligado = El(cabecera, "sum1", "ObligadoEmision");
            Txt(obligado, "NombreRazon", nombre);
            Txt(obligado, "NIF", nif);
            if (incidencia != null) Txt(El(cabecera, "sum1", "RemisionVoluntaria"), "Incidencia", incidencia);
            return root;
        }

        public XmlElement El(XmlElement parent, string prefix, string name)
        {
            var ns = prefix == "sum" ? NsSuministroLR : NsSuministroInformacion;
            var e = Doc.CreateElement(prefix, name, ns);
            parent.AppendChild(e);
            return e;
        }

        public void Txt(XmlElement parent, string name, string value)
        {
            // Leaf values always take the sum1 prefix regardless of the parent's prefix. Null
            // becomes empty text and surrounding whitespace is trimmed, so " A-1 " is written as
            // A-1.
            var child = El(parent, "sum1", name);
            child.AppendChild(Doc.CreateTextNode((value ?? "").Trim()));
        }
    }
}

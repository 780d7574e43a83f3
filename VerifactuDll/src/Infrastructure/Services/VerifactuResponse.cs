/*
 * Reads AEAT synchronous SOAP response documents into immutable records, matching elements by
 * local name only so namespace prefixes do not affect lookups. Find searches the whole tree for
 * the response root or the SOAP Fault, while Child looks only at direct children. Child returns
 * null for a null parent, so nested lookups chain without checks. Parse, ParseDetails,
 * ParseTiempoEspera and ParseFault each locate their own starting element, so they can be called
 * in any order on the same document. Line builds the per-line record that both Parse and
 * ParseDetails use.
 */
using System.Globalization;
using System.Xml;

namespace VerifactuDll.Infrastructure.Services;

public sealed record VerifactuResponseLine(
    string? EmisorNif,
    string? NumSerieFactura,
    string? FechaExpedicionFactura,
    string? EstadoRegistro,
    int? CodigoError,
    string? DescripcionError);

/// <summary>One response line with its operation type, duplicate status and raw line XML.</summary>
public sealed record VerifactuResponseLineDetail(
    VerifactuResponseLine Line,
    string? TipoOperacion,
    bool Duplicado,
    string? EstadoDuplicado,
    string Xml);

/// <summary>AEAT sync response submitted envelope.</summary>
public sealed record VerifactuResponse(
    string? EstadoEnvio,
    string? Csv,
    string? TimestampPresentacion,
    IReadOnlyList<VerifactuResponseLine> Lines);

/// <summary>Parses synchronous SOAP response bodies.</summary>
public static class VerifactuResponseParser
{
    /// <summary>Root element of the AEAT response document.</summary>
    public const string RootName = "RespuestaRegFactuSistemaFacturacion";

    /// <summary>Cheap detection that the XML body is an RF-3 response.</summary>
    public static bool IsRespuestaRoot(XmlDocument doc) => Find(doc.DocumentElement, RootName) is not null;

    /// <summary>Full parse of the submitted response.</summary>
    public static VerifactuResponse Parse(XmlDocument doc)
    {
        var root = Find(doc.DocumentElement, RootName);
        // A document without the response root gives an empty response with null fields instead of
        // throwing.
        if (root is null) return new VerifactuResponse(null, null, null, []);
        var lines = new List<VerifactuResponseLine>();
        foreach (var line in Children(root, "RespuestaLinea")) lines.Add(Line(line));
        // If DatosPresentacion is absent, the inner Child receives null and the timestamp becomes
        // null.
        var pres = Child(Child(root, "DatosPresentacion"), "TimestampPresentacion")?.InnerText;
        return new VerifactuResponse(Child(root, "EstadoEnvio")?.InnerText, Child(root, "CSV")?.InnerText, pres, lines);
    }

    /// <summary>Optional retry hint from a response body.</summary>
    public static int? ParseTiempoEspera(XmlDocument doc)
    {
        var root = Find(doc.DocumentElement, RootName);
        // The root may be null here; Child then returns null and the method returns null.
        var raw = Child(root, "TiempoEsperaEnvio")?.InnerText?.Trim();
        // Blank, non-integer or negative values give null; for example " 60 " trims to 60 seconds
        // and "-5" gives null.
        if (string.IsNullOrEmpty(raw) || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            return null;
        return seconds;
    }

    public static IReadOnlyList<VerifactuResponseLineDetail> ParseDetails(XmlDocument doc)
    {
        var root = Find(doc.DocumentElement, RootName);
        var details = new List<VerifactuResponseLineDetail>();
        // Returns an empty list, not null, when the root is missing.
        if (root is null) return details;
        foreach (var line in Children(root, "RespuestaLinea"))
        {
            // Duplicado is true whenever RegistroDuplicado exists, even if its
            // EstadoRegistroDuplicado child is missing and the status stays null.
            var dup = Child(line, "RegistroDuplicado");
            details.Add(new VerifactuResponseLineDetail(
                Line(line),
                Child(Child(line, "Operacion"), "TipoOperacion")?.InnerText?.Trim(),
                dup is not null,
                Child(dup, "EstadoRegistroDuplicado")?.InnerText?.Trim(),
                line.OuterXml));
        }
        return details;
    }

    /// <summary>SOAP Fault extraction from an XML body.</summary>
    public static (string? FaultCode, string? FaultString) ParseFault(XmlDocument doc)
    {
        // Fault is matched anywhere under the document element, so a prefixed soap:Fault is found,
        // but faultcode and faultstring must be its direct children.
        var fault = Find(doc.DocumentElement, "Fault");
        return fault is null ? (null, null) : (Child(fault, "faultcode")?.InnerText, Child(fault, "faultstring")?.InnerText);
    }

    private static VerifactuResponseLine Line(XmlElement l)
    {
        var id = Child(l, "IDFactura");
        // Only the error code is trimmed; the other text fields keep their original whitespace.
        var ce = Child(l, "CodigoErrorRegistro")?.InnerText?.Trim();
        // A missing or non-numeric code gives null rather than zero; for example "12" parses to
        // 12.
        int? err = int.TryParse(ce, NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : null;
        return new VerifactuResponseLine(Child(id, "IDEmisorFactura")?.InnerText,
            Child(id, "NumSerieFactura")?.InnerText,
            Child(id, "FechaExpedicionFactura")?.InnerText,
            Child(l, "EstadoRegistro")?.InnerText,
            err,
            Child(l, "DescripcionErrorRegistro")?.InnerText);
    }

    private static XmlElement? Find(XmlElement? e, string localName)
    {
        if (e is null) return null;
        // This is a depth-first search in document order that checks the element itself first, so
        // the first match wins.
        if (e.LocalName == localName) return e;
        foreach (var n in e.ChildNodes)
            if (n is XmlElement c && Find(c, localName) is { } found) return found;
        return null;
    }

    private static XmlElement? Child(XmlElement? e, string localName)
    {
        if (e is null) return null;
        foreach (var n in e.ChildNodes)
            if (n is XmlElement c && c.LocalName == localName) return c;
        return null;
    }

    /// <summary>
    /// Lazily yields matches in document order; unlike Child, e must not be null.
    /// </summary>
    private static IEnumerable<XmlElement> Children(XmlElement e, string localName)
    {
        foreach (var n in e.ChildNodes)
            if (n is XmlElement c && c.LocalName == localName) yield return c;
    }
}

using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Resolver de <see cref="System.Xml.Schema.XmlSchemaSet"/> que carga los XSDs embebidos en el ensamblado.
/// Cuando el XSD principal declara <c>xs:import schemaLocation="../common/xmldsig-core-schema-v1.1.0.xsd"</c>,
/// este resolver traduce la URI relativa a la resource embebida del ensamblado y evita tocar filesystem.
/// </summary>
public sealed class EmbeddedResourceXmlResolver : XmlResolver
{
    private readonly Assembly _assembly;

    public EmbeddedResourceXmlResolver(Assembly assembly)
    {
        _assembly = assembly;
    }

    public override ICredentials? Credentials { set { /* nada que hacer */ } }

    /// <summary>
    /// Only the file name of the URI is used, so any directory prefix such as "../common/" is
    /// ignored when matching.
    /// </summary>
    public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
    {
        // Extraer nombre del fichero (p.ej. xmldsig-core-schema-v1.1.0.xsd).
        string candidate = absoluteUri.IsAbsoluteUri
            ? absoluteUri.AbsolutePath
            : absoluteUri.ToString();

        string fileName = Path.GetFileName(candidate.TrimEnd('/'));
        // The first resource whose name ends in "." plus the file name wins; two embedded files
        // sharing a name resolve to whichever is listed first.
        string? fullResourceName = _assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));

        if (fullResourceName is null)
        {
            // A missing schema throws rather than returning null, so schema compilation fails at
            // once.
            throw new FileNotFoundException(
                $"Embedded XSD resource not found for '{absoluteUri}'.", fileName);
        }

        return _assembly.GetManifestResourceStream(fullResourceName);
    }

    public override bool SupportsType(Uri absoluteUri, Type? type)
    {
        // Only stream requests are accepted, matching the stream returned by GetEntity.
        return type == typeof(Stream);
    }
}

/*
 * Validates an XmlDocument against a schema set compiled once from the embedded SuministroLR.xsd
 * and reports each error-severity problem with its line and position. Validate serializes the
 * document to text and reads it through a validating reader, collecting errors instead of stopping
 * at the first. The compiled set is shared through a Lazy, so a missing resource or a compile
 * failure surfaces on the first Validate call.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Validates the built Suministro XML against the official AEAT XSDs, which are embedded as
/// resources. Imports are served from the embedded resources via the resolver, so validation
/// works offline.
/// </summary>
public sealed class VerifactuSchemaValidator : IVerifactuXmlValidator
{
    private const string BaseUri =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";

    /// <summary>
    /// Default Lazy mode is thread-safe and caches an exception, so a failed compile is rethrown on
    /// every later call.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> SchemaSet = new(CompileSchemas);

    public VerifactuXmlValidationResult Validate(XmlDocument document)
    {
        var errors = new List<VerifactuXmlError>();

        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = SchemaSet.Value
        };
        // Warnings are dropped and never make the result invalid.
        settings.ValidationEventHandler += (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                errors.Add(new VerifactuXmlError(
                    e.Exception.LineNumber, e.Exception.LinePosition, e.Exception.Message));
            }
        };

        try
        {
            // Positions refer to the OuterXml text, not any original source file.
            using var reader = XmlReader.Create(new StringReader(document.OuterXml), settings);
            while (reader.Read()) { }
        }
        catch (XmlException ex)
        {
            // Malformed XML ends reading, and this error is appended after any schema errors
            // already collected.
            errors.Add(new VerifactuXmlError(ex.LineNumber, ex.LinePosition, ex.Message));
        }

        return new VerifactuXmlValidationResult(errors.Count == 0, errors);
    }

    private static XmlSchemaSet CompileSchemas()
    {
        var assembly = typeof(VerifactuSchemaValidator).Assembly;

        var set = new XmlSchemaSet();
        set.XmlResolver = new EmbeddedResourceXmlResolver(assembly);

        using var stream = OpenEmbedded(assembly, "SuministroLR.xsd");
        // The base URI lets relative imports in the XSD resolve to absolute locations before they
        // reach the resolver.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }, BaseUri);
        set.Add(targetNamespace: null, schemaDocument: reader);
        set.Compile();
        return set;
    }

    private static Stream OpenEmbedded(Assembly assembly, string fileName)
    {
        // Matching on the dotted suffix ignores the namespace prefix in resource names, and the
        // first match wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));

        return resourceName != null
            ? assembly.GetManifestResourceStream(resourceName)!
            : throw new FileNotFoundException(
                $"Embedded XSD resource '{fileName}' not found in {assembly.GetName().Name}.");
    }
}

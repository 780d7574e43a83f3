/*
 * Validates an XmlDocument against two schema files carried as assembly resources, which are
 * compiled once into a process-wide XmlSchemaSet on first use of Instance. A nested resolver maps
 * every requested URI to a resource by file name alone, so schema imports load from the assembly.
 * Validate serializes the document to text and streams it through a validating reader. It collects
 * error-severity events and parse failures into a result.
 */
using System.Xml;
using System.Xml.Schema;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>XSD validation against the embedded official AEAT Verifactu schemas.</summary>
public sealed class VerifactuSchemaValidator
{
    private readonly XmlSchemaSet _set;

    /// <summary>
    /// Lazy defaults to thread-safe single construction, so the schemas are read and compiled at
    /// most once per process.
    /// </summary>
    private static readonly Lazy<VerifactuSchemaValidator> Shared = new(() =>
        new VerifactuSchemaValidator());

    public static VerifactuSchemaValidator Instance => Shared.Value;

    private VerifactuSchemaValidator()
    {
        var resolver = new EmbeddedResolver();
        _set = new XmlSchemaSet { XmlResolver = resolver };
        foreach (var name in new[] { "SuministroLR.xsd", "RespuestaSuministro.xsd" })
        {
            using var stream = EmbeddedResolver.Open(name);
            // The fixed local base URI gives each schema an absolute location, so relative imports
            // inside it go through ResolveUri and GetEntity to sibling resources.
            using var r = XmlReader.Create(stream, new XmlReaderSettings
            {
                XmlResolver = resolver,
                DtdProcessing = DtdProcessing.Prohibit
            }, "https://schemas.local/" + name);
            _set.Add(XmlSchema.Read(r, null));
        }
        // Compiling after both schemas are added resolves their cross-references once, so every
        // validating reader can use the set directly.
        _set.Compile();
    }

    public VerifactuSchemaValidationResult Validate(XmlDocument doc)
    {
        var errors = new List<VerifactuSchemaError>();
        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = _set,
            DtdProcessing = DtdProcessing.Prohibit,
            // Prevent the instance document from triggering external resolution.
            XmlResolver = null
        };
        // Warnings are requested, but the handler keeps only errors, so a warning never fails
        // validation. Having a handler also stops the reader from throwing on validation errors.
        settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
        settings.ValidationEventHandler += (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
                errors.Add(new VerifactuSchemaError(
                    e.Exception?.LineNumber ?? 0, e.Exception?.LinePosition ?? 0, e.Message));
        };

        try
        {
            // Because validation reads OuterXml, reported line and position numbers refer to that
            // serialized text.
            using var reader = XmlReader.Create(new StringReader(doc.OuterXml), settings);
            while (reader.Read()) { /* drain validation */ }
        }
        catch (XmlException ex)
        {
            // A malformed-XML exception stops reading and is recorded after any errors collected
            // before it.
            errors.Add(new VerifactuSchemaError(ex.LineNumber, ex.LinePosition, ex.Message));
        }
        // The result is valid only when no error was recorded.
        return new VerifactuSchemaValidationResult(errors.Count == 0, errors);
    }

    private sealed class EmbeddedResolver : XmlResolver
    {
        /// <summary>
        /// Resource names take the fixed VerifactuCore.Schemas. prefix, and a missing resource
        /// throws instead of returning null.
        /// </summary>
        public static Stream Open(string fileName) =>
            typeof(VerifactuSchemaValidator).Assembly.GetManifestResourceStream(
                $"VerifactuCore.Schemas.{fileName}") ??
            throw new FileNotFoundException("embedded schema missing: " + fileName);

        public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            var fileName = Path.GetFileName(absoluteUri.AbsolutePath);
            if (fileName.Equals("xmldsig-core-schema.xsd", StringComparison.OrdinalIgnoreCase))
            {
                using var raw = Open(fileName);
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Parse,
                    XmlResolver = null
                };
                using var sourceReader = XmlReader.Create(raw, settings);
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(sourceReader);
                // The XMLDSig root DTD is not required for schema components and
                // would otherwise need an external-entity resolver at runtime.
                if (doc.DocumentType is not null) doc.RemoveChild(doc.DocumentType);
                // The cleaned document is re-saved into memory, and Position is rewound so the
                // schema reader starts at the first byte.
                var ms = new MemoryStream();
                doc.Save(ms);
                ms.Position = 0;
                return ms;
            }
            return Open(fileName);
        }

        /// <summary>
        /// A null base falls back to the local root, so relative references still resolve to an
        /// absolute URI that GetEntity can reduce to a file name.
        /// </summary>
        public override Uri? ResolveUri(Uri? baseUri, string? relativeUri) =>
            base.ResolveUri(baseUri ?? new Uri("https://schemas.local/"), relativeUri);
    }
}

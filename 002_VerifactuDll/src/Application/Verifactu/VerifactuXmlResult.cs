/*
 * Holds either a built XML document or an error text, plus one named error value.
 */
using System.Xml;

namespace VerifactuDll.Application.Verifactu;

public sealed record VerifactuXmlResult(XmlDocument? Document, string? Error)
{
    public const string InvalidRecord = "invalid_record";
}

/*
 * Contract that checks an XmlDocument and returns a VerifactuXmlValidationResult.
 */
using System.Xml;
using System.Xml.Schema;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Application.Verifactu;

public interface IVerifactuXmlValidator
{
    VerifactuXmlValidationResult Validate(XmlDocument document);
}

/*
 * Reports XML validation as a flag and a list of errors with line and position; the flag is set on
 * its own, not computed from the list.
 */
using System.Collections.Generic;

namespace VerifactuDll.Application.Verifactu;

public sealed record VerifactuXmlError(int LineNumber, int LinePosition, string Message);

public sealed record VerifactuXmlValidationResult(
    bool IsValid,
    IReadOnlyList<VerifactuXmlError> Errors);

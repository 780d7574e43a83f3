/*
 * Wraps a submission response document together with an optional error code and message.
 */
using System.Xml;

namespace VerifactuDll.Application.Verifactu;

public sealed record VerifactuSubmitResult(
    XmlDocument? ResponseDocument,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// True exactly when ErrorCode is null, whatever ResponseDocument or ErrorMessage hold.
    /// </summary>
    public bool Success => ErrorCode is null;
}

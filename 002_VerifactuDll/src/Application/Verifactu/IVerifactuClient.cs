using System.Xml;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Sends a SuministroLR request to the AEAT VERI*FACTU API and returns the parsed response.
/// </summary>
public interface IVerifactuClient
{
    /// <summary>
    /// The registro XML is passed in already built; the client only sends it and parses the reply.
    /// </summary>
    Task<VerifactuSubmitResult> SubmitAsync(
        XmlDocument registroXml,
        VerifactuClientRequest request,
        CancellationToken ct = default);
}

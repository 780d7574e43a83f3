namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Canonical VeriFactu SOAP endpoints published by AEAT. VeriFactu issues no service key —
/// authentication is mutual TLS with the client certificate.
/// </summary>
public static class VerifactuEndpoints
{
    public const string ProductionIndividual = "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
    public const string ProductionSello = "https://www10.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
    public const string SandboxIndividual = "https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
    public const string SandboxSello = "https://prewww10.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>
    /// Only "PRODUCTION" (case-insensitive, trimmed) selects production; null, empty or any other
    /// value resolves to the sandbox.
    /// </summary>
    public static string Resolve(string environment, bool useSello = false)
    {
        var prod = string.Equals((environment ?? string.Empty).Trim(), "PRODUCTION", StringComparison.OrdinalIgnoreCase);
        return prod
            ? (useSello ? ProductionSello : ProductionIndividual)
            : (useSello ? SandboxSello : SandboxIndividual);
    }
}

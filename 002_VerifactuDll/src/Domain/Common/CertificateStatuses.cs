/*
 * Three uppercase status strings for a certificate: valid, close to expiry, or expired.
 */
namespace VerifactuDll.Domain.Common;

/// <summary>Values of FacturacionStore.CertificateStatus/LastCertificateVerificationStatus.</summary>
public static class CertificateStatuses
{
    public const string Ok = "OK";
    public const string ExpiringSoon = "EXPIRING_SOON";
    public const string Expired = "EXPIRED";
}

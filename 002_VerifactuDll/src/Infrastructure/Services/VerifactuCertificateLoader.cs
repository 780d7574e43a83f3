/*
 * Loads a PKCS#12 certificate from disk with an exportable key, and writes a plain-text report on
 * a loaded certificate. The report covers its identity, its validity window, whether its private
 * key can be reached, and its key usage.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Loads a PKCS#12 (.p12/.pfx) certificate with the options required by the AEAT sender.
/// </summary>
/// <remarks>
/// The certificate is loaded with <see cref="X509KeyStorageFlags.Exportable"/> so its private
/// key remains available to the signer.
/// </remarks>
public static class VerifactuCertificateLoader
{
    public static X509Certificate2 Load(string certPath, string password)
    {
        // A blank path fails fast with FileNotFoundException instead of reaching
        // File.ReadAllBytes.
        if (string.IsNullOrWhiteSpace(certPath))
            throw new FileNotFoundException("VeriFactu certificate path is empty.", certPath);

        // A wrong password or a malformed file surfaces as the loader's CryptographicException,
        // which is not caught here.
        return X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(certPath), password, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Returns a multi-line diagnostic report about a loaded certificate.
    /// </summary>
    public static string Diagnose(X509Certificate2 cert)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Subject: {cert.Subject}");
        sb.AppendLine($"Issuer: {cert.Issuer}");
        sb.AppendLine($"Thumbprint: {cert.Thumbprint}");
        sb.AppendLine($"HasPrivateKey: {cert.HasPrivateKey}");
        sb.AppendLine($"NotBefore: {cert.NotBefore:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"NotAfter: {cert.NotAfter:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Archived: {cert.Archived}");

        if (cert.HasPrivateKey)
        {
            try
            {
                // RSA is tried first and ECDSA only when no RSA key is returned. If neither is
                // returned, the key is reported as not accessible.
                var rsa = cert.GetRSAPrivateKey();
                if (rsa is not null)
                {
                    sb.AppendLine($"RSA KeySize: {rsa.KeySize} bits");
                    sb.AppendLine("Private key: ACCESSIBLE");
                }
                else
                {
                    var ecdsa = cert.GetECDsaPrivateKey();
                    sb.AppendLine(ecdsa is not null ? "ECDSA Private key: ACCESSIBLE" : "Private key: NULL (not accessible)");
                }
            }
            catch (Exception ex)
            {
                // Key access errors are written into the report, so Diagnose still returns text.
                sb.AppendLine($"Private key: ERROR - {ex.GetType().Name}: {ex.Message}");
            }
        }
        else
            sb.AppendLine("Private key: NOT PRESENT (HasPrivateKey=false)");

        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value == "2.5.29.15")
                sb.AppendLine($"KeyUsage: {ext.Format(false)}");
        }

        return sb.ToString();
    }
}

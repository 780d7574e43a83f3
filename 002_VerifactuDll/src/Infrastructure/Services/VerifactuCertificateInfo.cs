using System.Security.Cryptography.X509Certificates;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Reads non-sensitive information from the host's VeriFactu P12 certificate: its expiry date and
/// an operational state (OK / EXPIRING_SOON / EXPIRED). Never exposes the private key.
/// </summary>
internal static class VerifactuCertificateInfo
{
    // Certificates expiring within this window are reported as EXPIRING_SOON.
    private const int ExpiringSoonDays = 60;

    /// <summary>
    /// Reads the certificate at <paramref name="path"/> (with <paramref name="password"/>) and
    /// returns its operational state and expiry. Returns (null, null) when the file cannot be
    /// read or the password is rejected.
    /// </summary>
    public static (string? State, DateTime? ExpiresAt) Parse(string path, string? password)
    {
        if (string.IsNullOrWhiteSpace(path)) return (null, null);

        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException)
        { return (null, null); }

        try
        {
            // EphemeralKeySet keeps the private key out of persistent storage while the expiry is
            // read.
            using var cert = X509CertificateLoader.LoadPkcs12(bytes, password, X509KeyStorageFlags.EphemeralKeySet);
            var expiresAt = cert.NotAfter.ToUniversalTime();
            // TimeSpan.Days truncates toward zero. Anything under a full day left counts as 0 and
            // is reported EXPIRED. Example: 60 days and 23 hours left counts as 60, which is
            // EXPIRING_SOON.
            var days = (expiresAt - DateTime.UtcNow).Days;
            var state = days <= 0 ? "EXPIRED" : days <= ExpiringSoonDays ? "EXPIRING_SOON" : "OK";
            return (state, expiresAt);
        }
        catch (System.Security.Cryptography.CryptographicException)
        { return (null, null); }
    }
}

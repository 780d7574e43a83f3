using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VerifactuDll.Engine
{
    /// <summary>
    /// Carga del certificado de cliente (fichero .pfx/.p12) con
    /// <c>System.Security.Cryptography</c>.
    /// </summary>
    public static class VfCertificates
    {
        /// <summary>
        /// Carga el PFX y comprueba que se puede abrir con la contraseña, que incluye
        /// clave privada y que no ha caducado. <c>Reason</c> es null si todo va bien;
        /// si no, uno de estos errores:
        /// <list type="bullet">
        ///   <item>certificate_not_found: fichero inexistente o ilegible</item>
        ///   <item>certificate_password_wrong: contraseña incorrecta o fichero no válido</item>
        ///   <item>certificate_no_private_key: ningún certificado del fichero tiene clave privada</item>
        ///   <item>certificate_expired: el certificado con clave privada ha caducado</item>
        /// </list>
        /// </summary>
        public static (VfCertificate Cert, string Reason, string Detail) Load(string path, string password, DateTime? nowUtc = null)
        {
            // A blank path and a missing file give the same reason, so callers cannot tell an
            // unconfigured certificate from a deleted one.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return (null, "certificate_not_found", "No hay certificado configurado.");
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                // A file that exists but cannot be read, for example because it is locked or
                // access is denied, is still reported as not found.
                return (null, "certificate_not_found", ex.Message);
            }

            return FromBytes(bytes, password, nowUtc);
        }

        /// <summary>
        /// Igual que <see cref="Load"/>, pero a partir de los bytes del PFX en memoria.
        /// </summary>
        public static (VfCertificate Cert, string Reason, string Detail) FromBytes(byte[] bytes, string password, DateTime? nowUtc = null)
        {
            X509Certificate2Collection col;
            try
            {
                // A null password is loaded as an empty one. Any CryptographicException, whether
                // from a wrong password or a malformed file, is mapped to password_wrong.
                col = X509CertificateLoader.LoadPkcs12Collection(bytes, password ?? "",
                    X509KeyStorageFlags.UserKeySet);
            }
            catch (CryptographicException ex)
            {
                return (null, "certificate_password_wrong", ex.Message);
            }

            // The first certificate with a private key is taken as the leaf. If several have keys,
            // collection order decides which one is used.
            X509Certificate2 leaf = null;
            foreach (X509Certificate2 c in col)
            {
                if (c.HasPrivateKey) { leaf = c; break; }
            }
            if (leaf == null)
            {
                // On every failure path the whole collection is disposed, because no VfCertificate
                // will take ownership of it.
                foreach (X509Certificate2 c in col)
                {
                    c.Dispose();
                }
                return (null, "certificate_no_private_key", null);
            }

            DateTime now = nowUtc ?? DateTime.UtcNow;
            // The comparison is done in UTC on both sides. A certificate expiring exactly at now
            // is still accepted.
            if (leaf.NotAfter.ToUniversalTime() < now)
            {
                // The date is formatted with the invariant culture, so the detail reads like
                // "Caducado 2030-01-31" whatever the machine locale is.
                string d = "Caducado " + leaf.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (X509Certificate2 c in col)
                {
                    c.Dispose();
                }
                return (null, "certificate_expired", d);
            }

            // On success the collection is not disposed. The returned VfCertificate receives the
            // leaf together with the collection.
            return (new VfCertificate(leaf, col), null, null);
        }
    }
}

using System.Security.Cryptography.X509Certificates;

namespace VerifactuDll.Engine;

/// <summary>Loaded certificate bundle: leaf + full chain for XML signature embedding.</summary>
public sealed record VfCertificate(X509Certificate2 Leaf, X509Certificate2Collection All) : IDisposable
{
    /// <summary>
    /// Only the members of All are disposed. Leaf is released here only if it is one of them.
    /// </summary>
    public void Dispose()
    {
        foreach (var c in All) c.Dispose();
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalviZo;

/// <summary>
/// 协助门禁 HR1：SyraLor 从许可云为本机识别码取来，经 --lic 或 stdin "lic TOKEN" 交给本程序。
/// A token is "HR1." + base64url(JSON {"rdev":"123456789","exp":unix seconds}) + "." + base64url of the
/// 64-byte P-256 signature (r||s, SHA-256) of the text before the last dot.
/// </summary>
internal static class RemoteLicense
{
    /// <summary>
    /// The licence cloud's P-256 public key (X||Y, base64). It is not part of these sources; while it is
    /// empty no token verifies.
    /// </summary>
    const string CloudKey = "";

    /// <summary>
    /// True for a token the cloud signed for this device that has not expired, with exp in Unix seconds.
    /// Otherwise why tells the first check that failed: shape, sig, dev or exp.
    /// </summary>
    public static bool Check(string? token, out long exp, out string why)
    {
        exp = 0; why = "shape";
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3 || parts[0] != "HR1") return false;
        byte[] body, sig;
        try { body = B64u(parts[1]); sig = B64u(parts[2]); } catch (FormatException) { return false; }
        why = "sig";
        if (!Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig)) return false;
        why = "shape";
        string rdev;
        try { using var d = JsonDocument.Parse(body); rdev = d.RootElement.GetProperty("rdev").GetString() ?? ""; exp = d.RootElement.GetProperty("exp").GetInt64(); }
        catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException) { return false; }
        why = "dev";
        if (rdev != Program.DeviceId) return false;
        why = "exp";
        if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
        why = "";
        return true;
    }

    static bool Verify(byte[] data, byte[] sig)
    {
        var k = Convert.FromBase64String(CloudKey);
        if (k.Length != 64 || sig.Length != 64) return false;
        try
        {
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = k.Take(32).ToArray(), Y = k.Skip(32).ToArray() } });
            return ec.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is CryptographicException || e is PlatformNotSupportedException || e is NotImplementedException) { return false; }
    }

    static byte[] B64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}

/*
 * Reads the installer's JSON start file into an immutable record and retries up to three times
 * when reading or parsing fails. A local lookup finds keys case-insensitively and returns strings
 * trimmed and numbers or booleans as raw text. Empty or whitespace values become null, and the
 * nif, sysNif and multiOt codes are upper-cased. A missing file, a root that is not an object, or
 * an empty normalized env yields null rather than an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VerifactuDll.Engine;

/// <summary>
/// Start settings written by the installer: environment, go-live time,
/// identity of the taxpayer and the software, and the service endpoints.
/// </summary>
public sealed record VfStartFile(
    string Env,
    DateTime? LiveAtUtc,
    string? Nif,
    string? SysNif,
    string? SysName,
    string? SoftwareName,
    string? SoftwareId,
    string? MultiOt,
    string? StoreType,
    string? LegalDate,
    string? StartedBy,
    string? EndpointSandbox,
    string? EndpointProduction,
    string? TestServerThumbprint,
    int InstallSeq)
{
    /// <summary>
    /// Robust loader: tolerates the file being briefly locked, handles
    /// a UTF-8 BOM, comments, trailing commas, and both JSON and PowerShell
    /// ConvertTo-Json casing. Returns null if the file is missing/invalid.
    /// </summary>
    public static VfStartFile? TryLoad(string path)
    {
        // Three attempts, 60 ms apart, so a locked or half-written file delays the caller by
        // roughly 180 ms before null is returned.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Checked inside the loop, so a file that disappears between attempts ends the
                // load with null at once.
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                var r = doc.RootElement;
                if (r.ValueKind != JsonValueKind.Object) return null;

                static string? S(JsonElement root, string k)
                {
                    // Linear scan: if two keys differ only in case, the first one in document
                    // order wins. Objects, arrays and JSON null give null.
                    foreach (var p in root.EnumerateObject())
                    {
                        if (!string.Equals(p.Name, k, StringComparison.OrdinalIgnoreCase)) continue;
                        return p.Value.ValueKind switch
                        {
                            JsonValueKind.String => p.Value.GetString()?.Trim(),
                            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => p.Value.GetRawText(),
                            _ => null,
                        };
                    }
                    return null;
                }

                var env = VfEnv.Normalize(S(r, "env"));
                if (env.Length == 0) return null; // env gate is mandatory

                DateTime? liveAt = null;
                var liveStr = S(r, "liveAt");
                // With AssumeUniversal, a time without an offset such as 10:00 is taken as 10:00
                // UTC, while 10:00+01:00 becomes 09:00 UTC. An unparseable value silently leaves
                // LiveAtUtc null.
                if (!string.IsNullOrWhiteSpace(liveStr) &&
                    DateTimeOffset.TryParse(liveStr, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var live))
                    liveAt = live.UtcDateTime;

                var seq = 1;
                // Values that are not integers or are out of range fall back to 1; for example
                // "0", "12000" or "5.0" give 1. A JSON number 5 arrives as raw text "5" and is
                // accepted.
                if (int.TryParse(S(r, "installSeq"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
                    && s is >= 1 and <= 9999) seq = s;

                return new VfStartFile(
                    Env: env,
                    LiveAtUtc: liveAt,
                    Nif: Blank(S(r, "nif"))?.ToUpperInvariant(),
                    SysNif: Blank(S(r, "sysNif"))?.ToUpperInvariant(),
                    SysName: Blank(S(r, "sysName")),
                    SoftwareName: Blank(S(r, "softwareName")),
                    SoftwareId: Blank(S(r, "softwareId")),
                    MultiOt: Blank(S(r, "multiOt"))?.ToUpperInvariant(),
                    StoreType: Blank(S(r, "storeType")),
                    LegalDate: Blank(S(r, "legalDate")),
                    StartedBy: Blank(S(r, "startedBy")),
                    EndpointSandbox: Blank(S(r, "endpointSandbox")),
                    EndpointProduction: Blank(S(r, "endpointProduction")),
                    TestServerThumbprint: Blank(S(r, "testServerThumbprint")),
                    InstallSeq: seq);
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(60);
            }
            catch (UnauthorizedAccessException)
            {
                // Denied access is retried like a lock.
                System.Threading.Thread.Sleep(60);
            }
            catch (JsonException)
            {
                // Half-written by a concurrent writer: retry briefly.
                System.Threading.Thread.Sleep(60);
            }
        }
        // Reached only when all three attempts threw.
        return null;
    }

    /// <summary>
    /// Turns whitespace-only values into null, so callers need to test only for null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

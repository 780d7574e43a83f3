/*
 * Holds the gateway's file locations and its configuration model. Load reads the settings file
 * with fallbacks, Save writes it back indented, and ApplySystemInfo copies system identity values
 * into process environment variables.
 */
using System.Text.Json;

namespace VerifactuGateway;

internal sealed record HostPaths(string DataDir, string VfDir, string CfgPath, string DbPath, int Port);

internal sealed class HostCfg
{
    /// <summary>
    /// Shared by request parsing, responses and Load. It omits null members when writing and
    /// matches property names regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Used only by Save. It writes nulls, so empty fields appear as null in the file.
    /// </summary>
    public static readonly JsonSerializerOptions JsonPretty = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public bool Enabled { get; set; }
    public string Environment { get; set; } = "SANDBOX";
    public string? CertPath { get; set; }
    public string? CertPassword { get; set; }
    public string? SysNif { get; set; }
    public string? SysNombreRazon { get; set; }

    public static HostCfg Load(string path)
    {
        try
        {
            // A missing file, an unreadable file or invalid JSON all yield defaults: Enabled false
            // and environment SANDBOX.
            if (!File.Exists(path)) return new HostCfg();
            var text = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<HostCfg>(text, Json) ?? new HostCfg();
            if (string.IsNullOrWhiteSpace(cfg.Environment)) cfg.Environment = "SANDBOX";

            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    // When no certificate path is set or its file is gone, a cert.pfx beside the
                    // configuration file is used instead. Errors here keep the loaded values.
                    if (string.IsNullOrWhiteSpace(cfg.CertPath) || !File.Exists(cfg.CertPath))
                    {
                        var canonical = Path.Combine(dir, "cert.pfx");
                        if (File.Exists(canonical)) cfg.CertPath = canonical;
                    }
                }
            }
            catch { }

            return cfg;
        }
        catch
        {
            return new HostCfg();
        }
    }

    public void Save(string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonPretty));
    }

    /// <summary>
    /// Calls without overwrite keep any non-blank variable already set. The NIF and company name
    /// are always replaced, with the trimmed configured value or a fixed default when that value is
    /// blank.
    /// </summary>
    public static void ApplySystemInfo(HostCfg cfg)
    {
        SetEnv("VERIFACTU_SYS_NOMBRE", "TORRELOR POS");
        SetEnv("VERIFACTU_SYS_ID", "HS");
        SetEnv("VERIFACTU_SYS_VERSION", "3.5");
        SetEnv("VERIFACTU_SYS_SOLO_VERIFACTU", "S");
        SetEnv("VERIFACTU_SYS_MULTI_OT", "N");
        SetEnv("VERIFACTU_SYS_INDICADOR_MULTI_OT", "N");
        SetEnv("VERIFACTU_SYS_NUMERO_INSTALACION", "INST-000001");
        SetEnv("VERIFACTU_SYS_NIF", string.IsNullOrWhiteSpace(cfg.SysNif) ? "X1234567L" : cfg.SysNif.Trim(),
            overwrite: true);
        SetEnv("VERIFACTU_SYS_NOMBRE_RAZON",
            string.IsNullOrWhiteSpace(cfg.SysNombreRazon) ? "NOMBRE EJEMPLO" : cfg.SysNombreRazon.Trim(),
            overwrite: true);
    }

    private static void SetEnv(string key, string value, bool overwrite = false)
    {
        if (!overwrite && !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(key))) return;
        System.Environment.SetEnvironmentVariable(key, value);
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRo;

/// <summary>config.json de la VM</summary>
public sealed class GwConfig
{
    public bool Enabled { get; set; }
    /// <summary>SANDBOX|PRODUCTION</summary>
    public string Environment { get; set; } = "SANDBOX";
    public string CertPath { get; set; }
    public string CertPassword { get; set; }
    public string SysNif { get; set; }
    public string SysNombreRazon { get; set; }
    public string BoundMachine { get; set; }
    public string BoundHw { get; set; }
    public string CertThumbprint { get; set; }
    public string CertFileName { get; set; }

    static readonly JsonSerializerOptions ReadOpts = new() { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip };
    static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Never returns null. A missing file or malformed JSON gives a default config
    /// (disabled, SANDBOX); an IOException is retried 3 times, 50 ms apart. After that a reader gets
    /// the default, but a load for a save throws, so the save never replaces a config it could not read.
    /// </summary>
    public static GwConfig Load(string path, bool forSave = false)
    {
        for (int i = 0; i < 3; i++)
        {
            try
            {
                if (!File.Exists(path)) return new GwConfig();
                var json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<GwConfig>(json, ReadOpts) ?? new GwConfig();
                // ruta de certificado portable: rellenar desde cert.pfx junto al config si falta / no existe
                var dir = Path.GetDirectoryName(path);
                // An absent or stale CertPath is replaced by cert.pfx in the config's directory,
                // but only if that file exists; otherwise the stale value is kept.
                if (string.IsNullOrWhiteSpace(cfg.CertPath) || !File.Exists(cfg.CertPath))
                {
                    var relocated = Path.Combine(dir, "cert.pfx");
                    if (File.Exists(relocated)) cfg.CertPath = relocated;
                }
                return cfg;
            }
            catch (IOException) when (!forSave || i < 2) { System.Threading.Thread.Sleep(50); }
            catch (JsonException) { return new GwConfig(); }
        }
        return new GwConfig();
    }

    /// <summary>
    /// Writes a sibling .tmp and then moves it over the target, so a reader never sees a
    /// half-written config.
    /// </summary>
    public void Save(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, WriteOpts));
        File.Move(tmp, path, true);
    }
}

/*
 * Builds the VeriFactu engine's runtime settings from files in the data directory's verifactu
 * folder. The constructor fixes the paths, the machine number and the hardware fingerprint once.
 * It gives VfStore a provider that rereads the config environment, and gives VfSender the Current
 * method, so each settings request re-evaluates the files. Current layers config.json, a cached
 * start.json and the sticky production marker, and hands out the certificate only when the machine
 * seal matches. The start.json cache is the only in-memory state that changes after construction,
 * and a lock guards it.
 */
using System.Globalization;
using System.Text.Json;
using VerifactuDll.Engine;

namespace SyneRo;

/// <summary>
/// Runtime settings backed by the on-box config (no kv.json). The VerifactuDll
/// engine reads everything through Func providers, so we can keep the VM's own
/// settings file while reusing the exact same send/store pipeline.
/// </summary>
public sealed class GwRuntime
{
    public string DataDir { get; }
    public string VfDir { get; }
    public string CfgPath { get; }
    public string StartPath { get; }
    public string StickyPath { get; }
    public string LastAeatPath { get; }
    public int Port { get; }
    public string Version { get; }
    /// <summary>Physical 8-digit machine number (seal checked against config).</summary>
    public string Machine { get; }
    public string Hardware { get; }
    /// <summary>Fuerza el entorno de pruebas: nunca envía a producción.</summary>
    public bool TestMode { get; }

    public VfStore Store { get; }
    public VfSender Sender { get; }

    /// <summary>
    /// Guards _start and _startStamp together, so a reader never pairs a new stamp with an old
    /// parsed file.
    /// </summary>
    readonly object _gate = new();
    VfStartFile _start;
    (DateTime Time, long Length) _startStamp = (DateTime.MinValue, -1L);

    public GwRuntime(string dataDir, int port, string version, bool testMode, Action<string> log)
    {
        TestMode = testMode;
        DataDir = dataDir;
        VfDir = Path.Combine(dataDir, "verifactu");
        Directory.CreateDirectory(VfDir);
        CfgPath = Path.Combine(VfDir, "config.json");
        StartPath = Path.Combine(VfDir, "start.json");
        StickyPath = Path.Combine(VfDir, "production-started.json");
        LastAeatPath = Path.Combine(VfDir, "last-aeat.txt");
        Port = port;
        Version = version;
        Machine = GwMachine.Number(dataDir);
        Hardware = GwMachine.Hardware();

        // This provider reads only config.json's Environment, each time it is called. It is not
        // affected by start.json, the sticky flag or TestMode.
        Store = new VfStore(VfDir, Machine,
                            () => GwConfig.Load(CfgPath).Environment, log);
        // Current is passed as a method group, so the sender recomputes the settings on every call
        // instead of holding a snapshot.
        Sender = new VfSender(Store, Current, log: log);
    }

    public GwConfig Config(bool forSave = false) => GwConfig.Load(CfgPath, forSave);

    public VfStartFile Start()
    {
        lock (_gate)
        {
            try
            {
                var fi = new FileInfo(StartPath);
                // A missing file gets the same stamp as the initial value. A first call with no
                // start.json therefore loads nothing and returns null. The file is reparsed only
                // when its write time or length changes.
                var stamp = fi.Exists ? (fi.LastWriteTimeUtc, fi.Length) : (DateTime.MinValue, -1L);
                if (stamp != _startStamp)
                {
                    _start = fi.Exists ? VfStartFile.TryLoad(StartPath) : null;
                    _startStamp = stamp;
                }
            }
            catch (IOException) { }
            // After an IOException the previously cached result is returned unchanged.
            return _start;
        }
    }

    /// <summary>Sticky production flag: once set, never reverts to sandbox.</summary>
    public (bool WasProd, DateTime? LiveAt) Sticky()
    {
        try
        {
            // The marker file's existence alone means production. Unreadable or invalid JSON still
            // gives (true, null), and only a missing file gives false.
            if (!File.Exists(StickyPath)) return (false, null);
            using var j = JsonDocument.Parse(File.ReadAllText(StickyPath));
            var r = j.RootElement;
            // liveAt counts only as an ISO-like string parsed in invariant culture and treated as
            // UTC. A missing, non-string or unparsable value gives null.
            DateTime? at = r.TryGetProperty("liveAt", out var a) && a.ValueKind == JsonValueKind.String
                && DateTime.TryParse(a.GetString(), CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : null;
            return (true, at);
        }
        catch (Exception) { return (true, null); }
    }

    public void MarkProductionStarted(DateTime? liveAt)
    {
        // The first call wins and later calls are no-ops, so the recorded liveAt is never
        // overwritten. The temp-file-then-move pattern keeps a partial write from leaving a
        // truncated marker.
        if (File.Exists(StickyPath)) return;
        var tmp = StickyPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new
        {
            liveAt = liveAt?.ToString("o", CultureInfo.InvariantCulture),
            markedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
        }));
        File.Move(tmp, StickyPath, true);
    }

    public VfRuntimeSettings Current()
    {
        var cfg = Config();
        var start = Start();
        var sticky = Sticky();
        // When the config is sealed to another machine or hardware, the certificate path and
        // password are passed as null.
        bool seal = GwMachine.Matches(cfg, Machine, Hardware);

        var rt = new VfRuntimeSettings
        {
            Version = Version,
            CertPath = seal ? cfg.CertPath : null,
            CertPassword = seal ? cfg.CertPassword : null,
        };
        // When start.json is present it takes precedence over config.json for the environment, the
        // NIFs and the endpoints. Absent fields fall back to the defaults written here, and any
        // MultiOt other than "S" becomes "N".
        if (start != null)
        {
            rt = rt with
            {
                Env = start.Env,
                LiveAtUtc = start.LiveAtUtc,
                LockedNif = start.Nif,
                SysNif = start.SysNif,
                SysName = start.SysName,
                SoftwareName = start.SoftwareName ?? "TORRELOR POS",
                SoftwareId = start.SoftwareId ?? "HS",
                MultiOt = start.MultiOt == "S" ? "S" : "N",
                SandboxEndpoint = start.EndpointSandbox ?? "https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP",
                ProductionEndpoint = start.EndpointProduction ?? "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP",
                TestServerThumbprint = start.TestServerThumbprint,
                Source = "start.json",
                StoreType = start.StoreType,
                LegalDate = start.LegalDate,
                StartedBy = start.StartedBy,
                InstallSeq = start.InstallSeq
            };
        }
        else
        {
            // No start.json → environment and system data come from config.json.
            string envc = VfEnv.Normalize(cfg.Environment);
            // A disabled config gives "OFF". Otherwise any normalized value other than PRODUCTION
            // becomes SANDBOX.
            rt = rt with
            {
                Env = cfg.Enabled ? (envc == "PRODUCTION" ? "PRODUCTION" : "SANDBOX") : "OFF",
                SysNif = string.IsNullOrWhiteSpace(cfg.SysNif) ? null : cfg.SysNif.Trim().ToUpperInvariant(),
                SysName = string.IsNullOrWhiteSpace(cfg.SysNombreRazon) ? null : cfg.SysNombreRazon.Trim(),
                Source = "config.json"
            };
        }

        // TestMode returns before the sticky guard, so it overrides even a recorded production
        // start. Env is lowered to SANDBOX and ProductionEndpoint is pointed at the sandbox
        // endpoint.
        if (TestMode)
            return rt with
            {
                Env = rt.Env == "PRODUCTION" ? "SANDBOX" : rt.Env,
                ProductionEndpoint = rt.SandboxEndpoint,
                TestMode = true
            };

        // Sticky guard: never let a production record revert to sandbox
        if (sticky.WasProd && rt.Env != "PRODUCTION")
            rt = rt with { Env = "PRODUCTION", LiveAtUtc = rt.LiveAtUtc ?? sticky.LiveAt };

        // The sticky guard also lifts "OFF" to PRODUCTION. LiveAtUtc keeps start.json's value and
        // uses the marker's only when that value is missing.
        return rt;
    }

    /// <summary>Last real AEAT response: local heartbeat file (survives restarts).</summary>
    public string ReadLastAeat()
    {
        // Returns null when the file is missing or unreadable.
        try { return File.Exists(LastAeatPath) ? File.ReadAllText(LastAeatPath).Trim() : null; }
        catch (IOException) { return null; }
    }

    public string TouchLastAeat()
    {
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // A failed write is ignored, but the timestamp is still returned, so the caller's view can
        // be ahead of the file.
        try { File.WriteAllText(LastAeatPath, now); } catch (IOException) { }
        return now;
    }
}

/*
 * Identifies the machine in two ways. Number gives an 8-digit ID: it uses the torrelor_machine_req
 * entry of a kv.json when that holds eight digits, and otherwise hashes device-id.txt. Hardware
 * gives a "w1:"-prefixed fingerprint of the Windows MachineGuid. Matches checks both values
 * against the BoundMachine and BoundHw seal stored in GwConfig.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SyneRo;

/// <summary>Machine: the shop-visible 8-digit number + DPAPI machine seal.</summary>
public static class GwMachine
{
    public static string Number(string dataDir)
    {
        // 1) 8 cifras en kv.json (torrelor_machine_req). Es la fuente canónica del ID físico;
        //    se busca en store\kv.json y en kv.json dentro del directorio de datos.
        string req = ReadMachineReq(Path.Combine(dataDir, "store", "kv.json"))
                  ?? ReadMachineReq(Path.Combine(dataDir, "kv.json"));
        // The store\kv.json value wins over the one in the data directory, and a value only counts
        // when it yields exactly eight digits.
        if (req != null) return req;

        // 2) Fallback: derivar del device-id.
        string id = "";
        try
        {
            var p = Path.Combine(dataDir, "device-id.txt");
            // The BOM is stripped between the two trims, so a file saved with a UTF-8 signature
            // and stray whitespace hashes the same as the bare ID.
            if (File.Exists(p)) id = File.ReadAllText(p).Trim().TrimStart('\uFEFF').Trim();
        }
        catch (IOException) { }
        return FromDeviceId(id);
    }

    public static string FromDeviceId(string id)
    {
        // This is 32-bit FNV-1a over the UTF-16 chars, and unchecked lets the multiply wrap modulo
        // 2^32. The modulo maps h into 10000000..99999999, so the result always has exactly 8
        // digits: a remainder of 0 gives 10000000 and one of 89999999 gives 99999999.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in id) { h ^= c; h *= 16777619; }
            return (10000000u + h % 90000000u).ToString(CultureInfo.InvariantCulture);
        }
    }

    static string ReadMachineReq(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("torrelor_machine_req", out var el)) return null;
            // Takes a JSON string's text, or any other token's raw text, and keeps its first eight
            // ASCII digits. For example, "1234-5678" yields 12345678, and fewer than eight digits
            // yields null so Number falls back.
            string raw = el.ValueKind == System.Text.Json.JsonValueKind.String
                ? el.GetString() ?? "" : el.GetRawText();
            // cifras puras, máx 8 (ignora comillas/espacios)
            var sb = new StringBuilder();
            foreach (char c in raw) if (char.IsAsciiDigit(c) && sb.Length < 8) sb.Append(c);
            return sb.Length == 8 ? sb.ToString() : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Hardware fingerprint: HKLM MachineGuid (truncated hash).</summary>
    public static string Hardware()
    {
        string guid = "";
        try
        {
            // The explicit 64-bit view means a 32-bit process reads the real MachineGuid rather
            // than a redirected key. Any failure leaves guid empty, and the machine name is used
            // instead.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception) { }
        if (guid.Length == 0) guid = Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("torrelor-vf|" + guid));
        // Keeps the first 32 uppercase hex chars, which are 16 of the 32 SHA-256 bytes.
        return "w1:" + Convert.ToHexString(hash)[..32];
    }

    public static bool Matches(GwConfig cfg, string machine, string hardware)
    {
        var want = Digits(cfg.BoundMachine);
        // An empty or digit-free BoundMachine means no seal. Otherwise the number must match
        // exactly. BoundHw is compared only when it has the "w1:" form that Hardware produces, so
        // a BoundHw in any other format is not checked.
        if (want.Length == 0) return true;                        // legacy config.json sin sello
        if (want != machine) return false;
        if (cfg.BoundHw != null && cfg.BoundHw.StartsWith("w1:", StringComparison.Ordinal)
            && cfg.BoundHw != hardware) return false;
        return true;
    }

    public static string Digits(string s)
    {
        var sb = new StringBuilder();
        // Null becomes an empty string, and at most eight digits are kept, the same length Number
        // produces.
        foreach (char c in s ?? "") if (char.IsAsciiDigit(c) && sb.Length < 8) sb.Append(c);
        return sb.ToString();
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalviZo;

/// <summary>主人的设置，存为 %LOCALAPPDATA%\ZalviZo\settings.json。内嵌模式不落盘（无系统存储）。</summary>
internal sealed class HostSettings
{
    public string Lang { get; set; } = "";
    public bool AllowRemote { get; set; } = true;
    public bool Unattended { get; set; }
    public bool AutoStart { get; set; }
    /// <summary>Hash(DeviceId, fixed password); "" = no fixed password.</summary>
    public string FixedHash { get; set; } = "";
    public List<TrustEntry> Trusted { get; set; } = new();

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviZo");
    static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static HostSettings Load()
    {
        try { return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        if (Embed.On) return;
        lock (this) { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
    }

    /// <summary>SHA-256 of "deviceId:secret" as 64 lowercase hex characters; the device ID salts it.</summary>
    public static string Hash(string deviceId, string secret)
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(deviceId + ":" + secret));
        var sb = new StringBuilder(64);
        foreach (var b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>登录后自动启动：HKCU Run 里写入（或删掉）一条隐藏启动的命令。</summary>
    public static void ApplyAutoStart(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) k.SetValue("ZalviZo", "\"" + typeof(HostSettings).Assembly.Location + "\" --hidden");
        else k.DeleteValue("ZalviZo", false);
    }
}

/// <summary>一台受信设备：只存令牌的哈希。</summary>
internal sealed class TrustEntry
{
    public string Hash { get; set; } = "";
    public string Name { get; set; } = "";
    public string Dev { get; set; } = "";
    public string Ip { get; set; } = "";
    /// <summary>The first 16 hex of FixedHash when the token was issued.</summary>
    public string FixedRef { get; set; } = "";
    public DateTime Created { get; set; }
    public DateTime Exp { get; set; }
    public DateTime LastUsed { get; set; }
}

internal sealed class HistoryEntry
{
    public DateTime Ts { get; set; }
    public string Name { get; set; } = "";
    public string Dev { get; set; } = "";
    public string Ip { get; set; } = "";
    public double Minutes { get; set; }
    /// <summary>ok, kick, no, timeout, badpass, off or busy; shown through L "r_" + Result.</summary>
    public string Result { get; set; } = "";
}

/// <summary>控制记录：每次请求一行 JSON，追加在 history.jsonl。</summary>
internal static class History
{
    static readonly object lk = new();
    static string FilePath => Path.Combine(HostSettings.Dir, "history.jsonl");

    public static IEnumerable<HistoryEntry> Load()
    {
        var r = new List<HistoryEntry>();
        lock (lk)
        {
            if (!File.Exists(FilePath)) return r;
            foreach (var line in File.ReadAllLines(FilePath))
                try { var e = JsonSerializer.Deserialize<HistoryEntry>(line); if (e != null) r.Add(e); } catch { }
        }
        return r;
    }

    public static void Add(string name, string dev, string ip, double minutes, string result)
    {
        var e = new HistoryEntry { Ts = DateTime.Now, Name = name, Dev = dev, Ip = ip, Minutes = minutes, Result = result };
        lock (lk) { Directory.CreateDirectory(HostSettings.Dir); File.AppendAllText(FilePath, JsonSerializer.Serialize(e) + "\n"); }
    }
}

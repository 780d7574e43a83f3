/*
 * Issues random codes to remote callers and keeps only a hash of each in the saved config. A hash
 * is accepted only while its entry is unexpired and tied to the current first 16 hex characters of
 * FixedHash. Issue, Touch, Revoke and RevokeAll change the shared Trusted list under one lock and
 * save; all but Touch then call Program.SendAuth outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
namespace ZalviZo;
/// <summary>让对方程序永久受信的令牌。RemoteHost 生成随机码、本机只存其哈希、90 天有效；对方把码粘贴进 RemoteWeb 本机即持续受信。</summary>
internal static class Trust { public const int Days = 90; private const int Max = 30;
    /// <summary>
    /// Guards the Trusted list, LastUsed writes and the Save calls that follow them.
    /// </summary>
    static readonly object lk = new();
    /// <summary>令牌绑定"本次授权码"（= FixedHash 前 16 hex）：FixedHash 变 → FixedRef 变 → 旧令牌自动失效（验证时剔除）。</summary>
    private static string FixedRef => Program.Cfg.FixedHash.Length < 16 ? "" : Program.Cfg.FixedHash[..16];
    /// <summary>内嵌模式禁用永久受信（无系统存储）。</summary>
    public static List<TrustEntry> Valid() { if (Embed.On || FixedRef.Length == 0) return new(); lock (lk) return [.. Program.Cfg.Trusted.Where(e => e.Exp > DateTime.Now && e.FixedRef == FixedRef)]; }
    /// <summary>取有效令牌的哈希。</summary>
    public static string[] Hashes() => [.. Valid().Select(e => e.Hash)];
    /// <summary>查找有效令牌（哈希须为 64 位）。</summary>
    public static TrustEntry? Find(string hash) => hash.Length == 64 ? Valid().FirstOrDefault(e => e.Hash == hash) : null;
    /// <summary>生成令牌（码仅此刻返回一次），存哈希并限制数量（超出时删最久未使用）。</summary>
    public static (string code, DateTime exp) Issue(string name, string dev, string ip) { var rb = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rb); var code = Convert.ToBase64String(rb).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var e = new TrustEntry { Hash = HostSettings.Hash(Program.DeviceId, code), Name = name, Dev = dev, Ip = ip, Created = DateTime.Now, LastUsed = DateTime.Now, Exp = DateTime.Now.AddDays(Days), FixedRef = FixedRef };
        // Expired and stale-FixedRef entries are dropped before adding. Then least recently used
        // entries are evicted: 30 live plus the new one gives 31, so the oldest LastUsed goes.
        lock (lk) { var l = Program.Cfg.Trusted; l.RemoveAll(x => x.Exp <= DateTime.Now || x.FixedRef != FixedRef); l.Add(e); while (l.Count > Max) l.Remove(l.OrderBy(x => x.LastUsed).First()); Program.Cfg.Save(); } Program.SendAuth(); return (code, e.Exp); }
    /// <summary>对方使用令牌连入时更新最近使用时间。</summary>
    public static void Touch(TrustEntry e) { lock (lk) { e.LastUsed = DateTime.Now; try { Program.Cfg.Save(); } catch { } } }
    /// <summary>清除受信成员。</summary>
    public static void Revoke(string hash) { lock (lk) { Program.Cfg.Trusted.RemoveAll(x => x.Hash == hash); Program.Cfg.Save(); } Program.SendAuth(); }
    /// <summary>
    /// Clears every entry, expired ones too; if Save throws, SendAuth is skipped.
    /// </summary>
    public static void RevokeAll() { lock (lk) { Program.Cfg.Trusted.Clear(); Program.Cfg.Save(); } Program.SendAuth(); } }

using System;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Provides Spain VeriFactu local-time formatting and store-day conversion helpers.
/// On Linux/macOS uses IANA "Europe/Madrid"; on Windows uses the system ID
/// "Romance Standard Time" which also handles CET/CEST (daylight saving) correctly.
/// </summary>
public static class VerifactuTime
{
    /// <summary> 默认时区（IANA 标识，Linux/macOS 使用）。 </summary>
    public const string DefaultTimeZoneId = "Europe/Madrid";

    /// <summary>
    /// Windows 使用的系统 ID（正确处理 CEST/CET 切换）。
    /// </summary>
    private const string WindowsTimeZoneId = "Romance Standard Time";

    /// <summary>
    /// 从环境变量 VERIFACTU_TIMEZONE 读取时区 ID，未设置时回退到默认值。
    /// </summary>
    public static string ResolveTimeZoneId()
    {
        var v = Environment.GetEnvironmentVariable("VERIFACTU_TIMEZONE");
        return string.IsNullOrWhiteSpace(v) ? DefaultTimeZoneId : v.Trim();
    }

    /// <summary> Gets the current local time in the Madrid VeriFactu time zone. </summary>
    public static DateTimeOffset Now(string? timeZoneId = null)
    {
        var tz = ResolveTimeZone(timeZoneId);
        // The result carries the zone's offset for that instant, +01:00 in winter and +02:00 in
        // summer.
        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
    }

    /// <summary>
    /// Current time formatted for VeriFactu XML, including the local UTC offset
    /// required by AEAT validation.
    /// </summary>
    public static string NowForVerifactu(string? timeZoneId = null) =>
        Now(timeZoneId).ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Format a UTC-stored <see cref="DateTime"/> (EF Core stores UTC) into the
    /// VeriFactu local-time representation, preserving AEAT's offset requirement.
    /// </summary>
    public static DateTimeOffset FromUtc(DateTime utc, string? timeZoneId = null)
    {
        var tz = ResolveTimeZone(timeZoneId);
        // An Unspecified kind is taken as UTC, never as server local time; a Local kind is
        // converted to UTC first.
        var normalized = utc.Kind switch
        {
            DateTimeKind.Utc => utc,
            DateTimeKind.Local => utc.ToUniversalTime(),
            _ => DateTime.SpecifyKind(utc, DateTimeKind.Utc)
        };
        return TimeZoneInfo.ConvertTime(new DateTimeOffset(normalized), tz);
    }

    /// <summary> Returns the store's local calendar date for a UTC database value. </summary>
    public static DateTime StoreDate(DateTime utc, string? timeZoneId = null) =>
        FromUtc(utc, timeZoneId).Date;

    /// <summary>
    /// Converts a Spain local date into a half-open UTC range suitable for database
    /// range comparisons without locale-dependent DATE casting.
    /// </summary>
    public static (DateTime FromUtc, DateTime ToUtc) StoreDayRangeFromLocalDate(
        DateTime storeDate,
        string? timeZoneId = null)
    {
        var tz = ResolveTimeZone(timeZoneId);
        // Unspecified kind lets ConvertTimeToUtc read the value as local to tz rather than to the
        // server. A midnight that falls in a skipped DST hour makes it throw.
        var localFrom = DateTime.SpecifyKind(storeDate.Date, DateTimeKind.Unspecified);
        var fromUtc = TimeZoneInfo.ConvertTimeToUtc(localFrom, tz);
        // The range ends at the next local midnight, so on DST change days it spans 23 or 25 hours.
        var toUtc = TimeZoneInfo.ConvertTimeToUtc(localFrom.AddDays(1), tz);
        return (fromUtc, toUtc);
    }

    /// <summary> Returns the half-open UTC range for a store's local calendar day. </summary>
    public static (DateTime FromUtc, DateTime ToUtc) StoreDayRangeUtc(
        DateTime utc,
        string? timeZoneId = null)
    {
        // Round trip: 2024-03-30T23:30Z is 00:30 on 31 March in Madrid, giving a range that starts
        // at 2024-03-30T23:00Z.
        return StoreDayRangeFromLocalDate(StoreDate(utc, timeZoneId), timeZoneId);
    }

    /// <summary>
    /// Resolves a TimeZoneInfo. On Windows, requests for "Europe/Madrid" are mapped
    /// to the equivalent system ID "Romance Standard Time" (both use CET/CEST).
    /// </summary>
    private static TimeZoneInfo ResolveTimeZone(string? timeZoneId)
    {
        // An explicit zone argument overrides VERIFACTU_TIMEZONE, which itself overrides the
        // default.
        var requested = string.IsNullOrWhiteSpace(timeZoneId)
            ? ResolveTimeZoneId()
            : timeZoneId.Trim();

        // On Windows, "Romance Standard Time" is the equivalent of "Europe/Madrid".
        // Try it first for the default timezone.
        if (OperatingSystem.IsWindows()
            && string.Equals(requested, DefaultTimeZoneId, StringComparison.OrdinalIgnoreCase))
        {
            // If the Windows ID cannot be found, lookup falls back to "Europe/Madrid", which newer
            // .NET on Windows can also resolve.
            try { return TimeZoneInfo.FindSystemTimeZoneById(WindowsTimeZoneId); }
            catch (TimeZoneNotFoundException) { /* fall through */ }
            catch (InvalidTimeZoneException) { /* fall through */ }
        }

        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(requested);
        }
        catch (TimeZoneNotFoundException)
        {
            // On Linux, "Romance Standard Time" doesn't exist; map it back to Madrid.
            if (string.Equals(requested, WindowsTimeZoneId, StringComparison.OrdinalIgnoreCase))
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(DefaultTimeZoneId); }
                catch (TimeZoneNotFoundException) { /* fall through */ }
                catch (InvalidTimeZoneException) { /* fall through */ }
            }

            // Any other unknown ID ends here; callers get InvalidOperationException, not the
            // TimeZoneInfo exceptions.
            throw new InvalidOperationException(
                "无法找到 VeriFactu 时区 '" + requested + "'。" +
                " 请确认系统已安装时区数据库（tzdata），" +
                " 或检查 VERIFACTU_TIMEZONE 配置。");
        }
        catch (InvalidTimeZoneException ex)
        {
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException(
                "VeriFactu 时区 '" + requested + "' 无效。", ex);
        }
    }
}

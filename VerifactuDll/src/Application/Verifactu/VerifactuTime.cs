using System;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Single source of truth for VERI*FACTU time semantics: the default regulatory
/// zone is Peninsula Spanish time, and the registered instant and the stored
/// invoice date must materialise the same calendar day even when the server/DB
/// lives in another timezone. Inputs and outputs are UTC; conversion happens only here.
/// </summary>
public static class VerifactuTime
{
    public const string DefaultTimeZoneId = "Europe/Madrid";

    /// <summary>Trimmed id or, when absent, the regulatory zone.</summary>
    public static string ResolveTimeZoneId(string? timeZoneId = null) =>
        string.IsNullOrWhiteSpace(timeZoneId) ? DefaultTimeZoneId : timeZoneId.Trim();

    /// <summary>
    /// The store's zone via the host's system time zone database. Throws a typed
    /// <see cref="InvalidOperationException"/> for an unknown id so a bad store zone
    /// fails the request with a non-blank message.
    /// </summary>
    public static TimeZoneInfo Zone(string timeZoneId)
    {
        var id = ResolveTimeZoneId(timeZoneId);
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Only lookup failures are wrapped; the message always carries the resolved id, so a
            // blank store zone reports the default id rather than an empty one.
            throw new InvalidOperationException("unknown_time_zone: " + id, ex);
        }
    }

    /// <summary>
    /// Local values are shifted to UTC, but Unspecified ones are relabelled without conversion, so
    /// callers must already pass UTC wall-clock values.
    /// </summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    /// <summary>UTC instant expressed in the store's local zone
    /// (DateTimeOffset keeps the local wall clock and the ±HH:MM offset).</summary>
    public static DateTimeOffset FromUtc(DateTime utc, string timeZoneId)
    {
        var zone = Zone(timeZoneId);
        var u = AsUtc(utc);
        // The offset is taken at the instant itself, so a summer instant gets +02:00 and a winter
        // one +01:00 in Europe/Madrid.
        return new DateTimeOffset(u).ToOffset(zone.GetUtcOffset(u));
    }

    /// <summary>Store-local calendar day at local midnight.</summary>
    public static DateTime StoreDate(DateTime utc, string timeZoneId)
    {
        var local = FromUtc(utc, timeZoneId);
        // Unspecified kind keeps the stored date from being shifted again by a server or DB in
        // another zone; 23:30 UTC on 31 Dec is 1 Jan locally (+01:00).
        return new DateTime(local.Year, local.Month, local.Day, 0, 0, 0, DateTimeKind.Unspecified);
    }

    /// <summary>UTC bounds of the store-local day containing <paramref name="utc"/>,
    /// as a half-open <c>[start, end)</c> window.</summary>
    public static (DateTime start, DateTime end) StoreDayRangeUtc(DateTime utc, string timeZoneId)
    {
        var localDate = StoreDate(utc, timeZoneId);
        return StoreDayRangeFromLocalDate(localDate, timeZoneId);
    }

    /// <summary>Same half-open UTC window for a store-local <paramref name="localDate"/>.</summary>
    public static (DateTime start, DateTime end) StoreDayRangeFromLocalDate(
        DateTime localDate, string timeZoneId)
    {
        var zone = Zone(timeZoneId);
        var local = new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Unspecified);
        var start = TimeZoneInfo.ConvertTimeToUtc(local, zone);
        // The end is the next local midnight, so on DST change days the range spans 23 or 25 hours.
        return (start, TimeZoneInfo.ConvertTimeToUtc(local.AddDays(1), zone));
    }
}

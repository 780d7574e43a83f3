using VerifactuDll.Domain.Entities;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Shared retry/backoff policy for VeriFactu submissions.
/// </summary>
internal static class VerifactuRetryPolicy
{
    public const int MaxAttempts = 8;

    public static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxDelay = TimeSpan.FromHours(4);

    /// <summary>
    /// Exponential backoff delay before the NEXT attempt, given how many attempts were already
    /// completed: 30s, 1m, 2m, ... capped at <see cref="MaxDelay"/>. The shift is clamped so it
    /// can never overflow, and the tick product is capped via <see cref="Math.Min(long,long)"/>.
    /// </summary>
    public static TimeSpan DelayForAttempt(int completedAttempts)
    {
        // Zero or negative counts get the base delay instead of a fractional shift.
        if (completedAttempts < 1)
            return BaseDelay;

        // Clamping to 30 keeps the shifted tick count within a long; with 30 s as 300,000,000
        // ticks, a shift of 30 is about 3.2e17. Seven completed attempts give 30 s × 64 = 32 min,
        // and the 4-hour cap applies from the ninth shift on.
        var shift = Math.Min(completedAttempts - 1, 30);
        var ticks = Math.Min(BaseDelay.Ticks << shift, MaxDelay.Ticks);
        return TimeSpan.FromTicks(ticks);
    }
}

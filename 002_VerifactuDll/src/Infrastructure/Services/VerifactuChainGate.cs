namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Serialises VeriFactu chain work per issuer: one action at a time for each issuer NIF.
/// </summary>
public static class VerifactuChainGate
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    /// <summary>
    /// One semaphore per trimmed, upper-cased NIF, so differently cased NIFs share a gate.
    /// Semaphores stay in the dictionary for the life of the process. Cancellation during the wait
    /// throws without taking the gate, and release happens even when the action throws.
    /// </summary>
    public static async Task<T> WithLockAsync<T>(string issuerNif, Func<Task<T>> action, CancellationToken ct = default)
    {
        var key = issuerNif.Trim().ToUpperInvariant();
        var gate = Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            return await action();
        }
        finally
        {
            gate.Release();
        }
    }
}

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Contadores de la cola Veri*Factu.
/// </summary>
public sealed record VerifactuQueueStats(
    int Pending,
    int Submitted,
    int Accepted,
    int AcceptedWithErrors,
    int Rejected,
    int RetryPending,
    int Failed);

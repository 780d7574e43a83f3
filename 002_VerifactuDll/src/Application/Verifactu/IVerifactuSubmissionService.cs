namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Orchestrator for sending records to AEAT (Modality B).
/// Gets the queue, sends each record, processes the response and handles retries.
/// </summary>
public interface IVerifactuSubmissionService
{
    /// <summary>
    /// Processes the records in the queue: retrieves, sends to AEAT and processes the response for each one.
    /// Only when the client is connectable.
    /// </summary>
    Task<SubmissionCycleResult> ProcessDueAsync(CancellationToken ct = default);

    /// <summary>
    /// Processes a specific record: requests cleanup, sends to AEAT and processes the response.
    /// </summary>
    Task<VerifactuProcessResult> SubmitAsync(long facturacionRecordId, CancellationToken ct = default);

    /// <summary>
    /// Processes the record if it is eligible for retry (queue requeue + submit pipeline).
    /// </summary>
    Task<VerifactuRetryResult> RetryAsync(long facturacionRecordId, CancellationToken ct = default);

    /// <summary>
    /// Requeues records that remain in 'processing' from previous operation (after restart or shutdown).
    /// </summary>
    Task<int> RequeueInterruptedAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets queue and retries statistics only by EverAccepted=0 (no per-day logic).
    /// </summary>
    Task<VerifactuQueueStats> GetStatsAsync(CancellationToken ct = default);
}

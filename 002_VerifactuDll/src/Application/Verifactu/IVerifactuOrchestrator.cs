/*
 * Both operations take the store input alongside either the invoice input or the cancellation
 * input, and both report through the same orchestration result type.
 */
using VerifactuDll.Application.Inputs;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Orchestrates the submission and cancellation of VERI*FACTU records.
/// </summary>
public interface IVerifactuOrchestrator
{
    Task<VerifactuOrchestrationResult> EnqueueAsync(
        VerifactuInvoiceInput invoice,
        VerifactuStoreInput store,
        CancellationToken ct = default);

    /// <summary>
    /// Cancellation takes its own input type rather than the full invoice input.
    /// </summary>
    Task<VerifactuOrchestrationResult> CancelAsync(
        VerifactuCancellationInput input,
        VerifactuStoreInput store,
        CancellationToken ct = default);
}

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Executes a lightweight probe against the VERI*FACTU endpoint to verify connectivity.
/// </summary>
public interface IVerifactuConnectionTestService
{
    /// <summary>
    /// Checks connectivity without submitting a real record.
    /// </summary>
    Task<VerifactuConnectionTestResult> TestAsync(CancellationToken ct = default);
}

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Resultado de poner en cola un registro para envío a Veri*Factu.
/// </summary>
public sealed record VerifactuOrchestrationResult(
    long? RecordId,
    string? Error)
{
    /// <summary>
    /// Crea un resultado exitoso.
    /// </summary>
    /// <param name="recordId">Id del registro en cola.</param>
    public static VerifactuOrchestrationResult Ok(long recordId)
        => new(recordId, null);

    /// <summary>
    /// Crea un resultado fallido.
    /// </summary>
    /// <param name="error">Mensaje de error en castellano.</param>
    public static VerifactuOrchestrationResult Fail(string error)
        => new(null, error);
}

namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Resultado de procesar un registro de la cola de Veri*Factu.
/// </summary>
public sealed record VerifactuProcessResult(
    string Status,
    long? SubmissionId,
    string? Error)
{
    /// <summary>
    /// Indica que la operación se completó sin error técnico; no confundir con
    /// la aceptación fiscal del envío.
    /// </summary>
    public bool Success => Error is null;

    /// <summary>Registro no encontrado.</summary>
    public const string RecordNotFound = "record_not_found";

    /// <summary>Registro omitido por regla de negocio.</summary>
    public const string Skipped = "skipped";
}

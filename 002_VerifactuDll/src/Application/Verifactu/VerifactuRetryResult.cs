namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Resultado de reencolar un verifactu para reintento inmediato.
/// </summary>
public sealed record VerifactuRetryResult(
    long? RecordId,
    string? Error)
{
    /// <summary>Indica que hubo éxito.</summary>
    public bool Success => Error == null;
    /// <summary>Motivo: registro inexistente.</summary>
    public const string RecordNotFound = "record_not_found";
    /// <summary>Motivo: ya está aceptado; no tiene sentido reintentar.</summary>
    public const string AlreadyAccepted = "already_accepted";
    /// <summary>Motivo: ya está en cola, no hay nada que reintentar.</summary>
    public const string AlreadyQueued = "already_queued";
}

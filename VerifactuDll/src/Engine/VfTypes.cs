namespace VerifactuDll.Engine;

/// <summary>
/// Estado real de la base de datos (entorno, ruta y origen).
/// </summary>
public sealed record VfDbInfo(
    string Env,                          // "SANDBOX" | "PROD"
    string? Path,                        // ruta absoluta completa (o null)
    string? Origin,                      // "COPIED" | "CREATED" | "ARCHIVED"
    string? NumeroInstalacion,
    DateTime ClaimedAtUtc,
    DateTime? LiveAtUtc,
    string? ArchivedTo,
    string? Nif,                         // NIF vinculado
    int InstallSeq);

/// <summary>
/// RecordId and Error are both nullable, so callers should check them rather than assume an id
/// exists. Duplicate reports whether the record was a duplicate.
/// </summary>
public sealed record VfEnqueueResult(
    long? RecordId,
    string? Error = null,
    bool Duplicate = false);

/// <summary>Una página de registros, los más nuevos primero.</summary>
public sealed record VfPage(IReadOnlyList<VfRecordItem> Items, int Total, int Page, int PageSize);

/// <summary>Un registro con sus payloads, sus intentos de envío y sus eventos.</summary>
public sealed record VfRecordDetail(
    VfRecordItem Record,
    string RecordPayload,
    string CanonicalPayload,
    IReadOnlyList<VfSubmissionItem> Submissions,
    IReadOnlyList<VfEventItem> Events);

public sealed record VfSubmissionItem(
    long Id,
    int AttemptNumber,
    string Status,
    string? TransportErrorCode,
    string? AeatEstadoEnvio,
    string? AeatEstadoRegistro,
    int? AeatErrorCode,
    string? AeatErrorMessage,
    string? Csv,
    DateTime? TimestampPresentacion,
    DateTime SubmittedAt,
    DateTime? CompletedAt,
    string? RequestPayload,
    string? ResponsePayload);

public sealed record VfEventItem(long Id, string EventType, string EventData, DateTime CreatedAt);

/// <summary>
/// Datos del QR de una factura; con Error, los demás campos pueden quedar en null.
/// </summary>
public sealed record VfQr(
    string? Url,
    string? Nif,
    string? NumSerie,
    string? Fecha,
    decimal? Importe,
    string? Status,
    string? Environment,
    string? Hash,
    string? Error);

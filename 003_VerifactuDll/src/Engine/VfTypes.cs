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
    string? Error,
    bool Duplicate);

using System.Security.Cryptography.X509Certificates;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Verifactu;

/// <summary>Resultado del registro de documento en la cola de envío.</summary>
public sealed record FacturacionResult(FacturacionRecord? Record, string? Error);

/// <summary>Resultado del cálculo de hash encadenado.</summary>
public sealed record HashChainResult(
    string? Huella,
    string? PreviousHash,
    string? CanonicalInput,
    bool IsFirst,
    string? Error)
{
    /// <summary>
    /// Error code for a failed previous hash; compare Error against this constant rather than a
    /// literal so producer and callers stay in step.
    /// </summary>
    public const string InvalidPreviousHash = "invalid_previous_hash";
}

/// <summary>Resultado de la prueba de conectividad con AEAT.</summary>
public sealed record VerifactuConnectionTestResult(bool Success, string? Error, string? Detail)
{
    public static VerifactuConnectionTestResult Ok(string? detail = null) =>
        new(true, null, detail);

    public static VerifactuConnectionTestResult Fail(string error, string? detail = null) =>
        new(false, error, detail);
}

/// <summary>Resumen de un ciclo de procesamiento de la cola.</summary>
public sealed record SubmissionCycleResult(
    int Processed,
    int Skipped,
    int Accepted,
    int AcceptedWithErrors,
    int Rejected,
    int RetryPending,
    int Failed)
{
    /// <summary>
    /// Shared all-zero summary for a cycle with nothing to process; a record is immutable, so one
    /// instance can be reused safely.
    /// </summary>
    public static SubmissionCycleResult Empty { get; } =
        new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>Solicitud al cliente para envío a AEAT.</summary>
public sealed record VerifactuClientRequest(
    string EndpointUrl,
    X509Certificate2 ClientCertificate,
    TimeSpan Timeout)
{
    /// <summary>
    /// Fallback of thirty seconds when the caller supplies no timeout; the constructor itself does
    /// not apply it.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
}

/// <summary>Resultado de generación de código QR de cotejo para Verifactu.</summary>
public sealed record VerifactuInvoiceQrImageResult(byte[]? Png, string? Error)
{
    /// <summary>
    /// Success carries the PNG bytes and a null Error; Fail below is the reverse, so exactly one of
    /// the two is set.
    /// </summary>
    public static VerifactuInvoiceQrImageResult Ok(byte[] png) => new(png, null);
    public static VerifactuInvoiceQrImageResult Fail(string error) => new(null, error);
}

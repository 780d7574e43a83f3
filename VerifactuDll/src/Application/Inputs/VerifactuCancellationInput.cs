namespace VerifactuDll.Application.Inputs;

/// <summary>Cancellation request for a previously issued chained record.</summary>
public sealed record VerifactuCancellationInput(
    long InvoiceId,
    string InvoiceNumber,
    DateTime IssuedAt,
    string Status,
    string? InvoiceUid = null);

/*
 * Carries the data needed to cancel one invoice; only InvoiceUid defaults to null when omitted.
 */
using System;

namespace VerifactuDll.Application.Inputs;

public sealed record VerifactuCancellationInput(
    long InvoiceId,
    string? InvoiceNumber,
    DateTime? IssuedAt,
    string? Status,
    string? InvoiceUid = null);

/*
 * Immutable invoice data, with its lines and any replaced or rectified invoices, that the record
 * builder and the orchestrator both take alongside the store input.
 */
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Inputs;

public sealed record VerifactuInvoiceInput(
    long InvoiceId,
    string InvoiceType,
    string? InvoiceNumber,
    DateTime? IssuedAt,
    decimal Total,
    string? CustomerDocument,
    string? CustomerLegalName,
    string? CustomerName,
    string? CustomerTaxSnapshot,
    IReadOnlyList<VerifactuInvoiceLineInput>? Items,
    IReadOnlyList<FacturaSustituida>? Sustituidas = null,
    IReadOnlyList<FacturaSustituida>? Rectificadas = null,
    string? RectifiedOriginalInvoiceType = null,
    string? InvoiceUid = null);

/// <summary>
/// One invoice line, carrying its amount and the tax rate that applies to it.
/// </summary>
public sealed record VerifactuInvoiceLineInput(decimal Amount, decimal TaxRate);

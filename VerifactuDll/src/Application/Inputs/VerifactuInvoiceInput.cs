using System;
using System.Collections.Generic;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Application.Inputs;

/// <summary>
/// ReRate and ReAmount are optional and may be null.
/// </summary>
public sealed record VerifactuInvoiceLineInput(
    decimal Amount,
    decimal TaxRate,
    decimal? ReRate = null,
    decimal? ReAmount = null);

/// <summary>
/// One sales document handed to the Verifactu facade.
/// </summary>
public sealed record VerifactuInvoiceInput(
    long InvoiceId,
    string InvoiceType,
    string InvoiceNumber,
    // Fecha de operación de la factura; puede omitirse.
    DateTime? IssuedAt,
    decimal Total,
    string? CustomerDocument,
    string? CustomerLegalName,
    string CustomerName,
    string TaxSnapshot,
    IReadOnlyList<VerifactuInvoiceLineInput> Items,
    // Historical identifiers of the invoices replaced by this one (IDFacturaSustituida).
    IReadOnlyList<FacturaSustituida>? Sustituidas = null,
    // Historical identifiers of the original invoices corrected/rectified by this record.
    IReadOnlyList<FacturaSustituida>? Rectificadas = null,
    string? RectifiedOriginalInvoiceType = null,
    string? InvoiceUid = null);

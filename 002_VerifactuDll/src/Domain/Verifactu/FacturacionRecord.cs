/*
 * Immutable data for one invoice issuance record: issuer and optional recipient identity, invoice
 * number, date and type, rectification and substitution references, the tax breakdown, totals and
 * the record's generation timestamp with offset. `required` forces callers to assign those members
 * in the object initializer, but nothing here checks their content, so empty strings or mismatched
 * totals are not rejected.
 */
using System;
using System.Collections.Generic;

namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionRecord
{
    public required FacturacionSystemInfo SistemaInformatico { get; init; }
    public required string Nif { get; init; }
    public required string NombreRazon { get; init; }
    public required string NumSerieFactura { get; init; }
    public required DateTime FechaExpedicion { get; init; }
    public required string TipoFactura { get; init; }
    public string? NifDestinatario { get; init; }
    public string? NombreRazonDestinatario { get; init; }
    public string? TipoRectificativa { get; init; }
    /// <summary>
    /// Optional: null and an empty list are both allowed and are not told apart here.
    /// </summary>
    public IReadOnlyList<FacturaSustituida>? FacturasSustituidas { get; init; }
    public IReadOnlyList<FacturaSustituida>? FacturasRectificadas { get; init; }
    public required string DescripcionOperacion { get; init; }
    public required IReadOnlyList<FacturacionTaxBreakdown> Desglose { get; init; }
    /// <summary>
    /// Stored as given; nothing in this type checks it against the sum of the Desglose entries.
    /// </summary>
    public required decimal CuotaTotal { get; init; }
    public required decimal ImporteTotal { get; init; }
    public required DateTimeOffset FechaHoraHusoGenRegistro { get; init; }
}

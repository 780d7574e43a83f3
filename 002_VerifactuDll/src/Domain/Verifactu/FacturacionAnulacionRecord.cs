/*
 * Immutable data describing one invoice cancellation: the identity of the cancelled invoice
 * (issuer NIF, series number, issue date), the issuer's name, system info and the record's
 * generation timestamp with offset.
 */
using System;

namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionAnulacionRecord
{
    public required FacturacionSystemInfo SistemaInformatico { get; init; }
    public required string NombreRazon { get; init; }
    public required string NifEmisorAnulado { get; init; }
    public required string NumSerieFacturaAnulada { get; init; }
    public required DateTime FechaExpedicionFacturaAnulada { get; init; }
    public required DateTimeOffset FechaHoraHusoGenRegistro { get; init; }
}

/*
 * Builds a chain link from either an issuance or a cancellation record, keeping only the invoice
 * identity and a hash value that the caller computes elsewhere and passes in.
 */
using System;

namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionChainEntry(string IdEmisorFactura, string NumSerieFactura, DateTime FechaExpedicionFactura, string Huella)
{
    public static FacturacionChainEntry FromAlta(FacturacionRecord record, string huella) =>
        new(record.Nif, record.NumSerieFactura, record.FechaExpedicion, huella);

    /// <summary>
    /// Uses the cancelled invoice's NIF, number and date, so a cancellation entry has the same
    /// shape as one made from the issuance it cancels.
    /// </summary>
    public static FacturacionChainEntry FromAnulacion(FacturacionAnulacionRecord record, string huella) =>
        new(record.NifEmisorAnulado, record.NumSerieFacturaAnulada, record.FechaExpedicionFacturaAnulada, huella);
}

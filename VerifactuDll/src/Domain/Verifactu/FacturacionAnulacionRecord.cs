/*
 * An immutable cancellation record that identifies an earlier invoice by its issuer NIF, series
 * number and issue date, and carries the generating system and a registration timestamp with
 * offset.
 */
using VerifactuDll.Domain.Common;

namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionAnulacionRecord
{
	/// <summary>
	/// Defaults to null!, so callers must set it in an initializer.
	/// </summary>
	public FacturacionSystemInfo  SistemaInformatico          { get; init; } = null!;

	public string? NombreRazon                         { get; init; } = "";
	public string NifEmisorAnulado                     { get; init; } = "";
	public string NumSerieFacturaAnulada               { get; init; } = "";
	public DateTime FechaExpedicionFacturaAnulada      { get; init; }

	public DateTimeOffset FechaHoraHusoGenRegistro     { get; init; }
}

/*
 * Defines the invoice-issue record, its per-rate tax breakdown lines, the two record-kind codes,
 * and the chain entry reduced from a stored record. FromAlta and FromAnulacion both fill the same
 * positional fields. An issue supplies its Nif, series number and issue date. A cancellation
 * supplies the annulled issuer, series number and issue date. Both kinds therefore form one chain,
 * each with its fingerprint and timestamp.
 */
using VerifactuDll.Domain.Common;

namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionRecord
{
	public FacturacionSystemInfo  SistemaInformatico          { get; init; } = null!;

	public string?  Nif              { get; init; } = "";
	public string?  NombreRazon      { get; init; } = "";
	public string NumSerieFactura    { get; init; } = "";
	public DateTime FechaExpedicion  { get; init; }
	public string TipoFactura        { get; init; } = "";

	public string? NifDestinatario          { get; init; }
	public string? NombreRazonDestinatario  { get; init; }

	public string? TipoRectificativa                             { get; init; }
	/// <summary>
	/// Both invoice lists and Desglose default to empty arrays, so an unset list reads as empty
	/// rather than null.
	/// </summary>
	public IReadOnlyList<FacturaSustituida> FacturasSustituidas  { get; init; } = Array.Empty<FacturaSustituida>();
	public IReadOnlyList<FacturaSustituida> FacturasRectificadas { get; init; } = Array.Empty<FacturaSustituida>();

	public string DescripcionOperacion          { get; init; } = "";
	public IReadOnlyList<FacturacionDesgloseLine> Desglose { get; init; } = Array.Empty<FacturacionDesgloseLine>();
	public decimal CuotaTotal                             { get; init; }
	public decimal ImporteTotal                           { get; init; }
	public DateTimeOffset FechaHoraHusoGenRegistro        { get; init; }
}

/// <summary>
/// Una línea del desglose por tipo impositivo, con su recargo de equivalencia si lo hay.
/// </summary>
public sealed record FacturacionDesgloseLine
{
	public decimal TipoImpositivo                    { get; init; }
	public decimal BaseImponible                     { get; init; }
	public decimal Cuota                             { get; init; }
	public string CalificacionOperacion              { get; init; } = "";
	/// <summary>
	/// Both surcharge fields are nullable, unlike the rate, base and quota above.
	/// </summary>
	public decimal? TipoRecargoEquivalencia          { get; init; }
	public decimal? CuotaRecargoEquivalencia         { get; init; }
}

public static class FacturacionRecordKinds
{
	public const string Alta     = "ALTA";
	public const string Anulacion = "ANULACION";
}

/// <summary>
/// Entrada mínima del encadenamiento, extraída del registro guardado.
/// </summary>
public sealed record FacturacionChainEntry(
	string   IdEmisorFactura,
	string   NumSerieFactura,
	DateTime FechaExpedicionFactura,
	string   Huella)
{
	/// <summary>
	/// Init-only and nullable, so an entry built only through the positional constructor leaves it
	/// null, while both factory methods copy the record's timestamp.
	/// </summary>
	public DateTimeOffset? FechaHoraHusoGenRegistro { get; init; }

	/// <summary>
	/// Nif is read with the null-forgiving operator, so a null Nif passes unchecked into
	/// IdEmisorFactura.
	/// </summary>
	public static FacturacionChainEntry FromAlta(FacturacionRecord rec, string huella) =>
		new(rec.Nif!, rec.NumSerieFactura, rec.FechaExpedicion, huella)
		{
			FechaHoraHusoGenRegistro = rec.FechaHoraHusoGenRegistro,
		};

	public static FacturacionChainEntry FromAnulacion(FacturacionAnulacionRecord rec, string huella) =>
		new(rec.NifEmisorAnulado, rec.NumSerieFacturaAnulada, rec.FechaExpedicionFacturaAnulada, huella)
		{
			FechaHoraHusoGenRegistro = rec.FechaHoraHusoGenRegistro,
		};
}

/*
 * Immutable value record for one tax line: rate, taxable base, tax amount and an operation
 * qualifier string. The constructor stores the values unchecked, so Cuota is never computed from
 * the rate and base.
 */
namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionTaxBreakdown
{
    public decimal TipoImpositivo { get; init; }
    public decimal BaseImponible { get; init; }
    public decimal Cuota { get; init; }
    public string CalificacionOperacion { get; init; }

    public FacturacionTaxBreakdown(decimal TipoImpositivo, decimal BaseImponible, decimal Cuota, string CalificacionOperacion)
    {
        this.TipoImpositivo = TipoImpositivo;
        this.BaseImponible = BaseImponible;
        this.Cuota = Cuota;
        this.CalificacionOperacion = CalificacionOperacion;
    }

    /// <summary>
    /// Unpacks the four values positionally, in constructor order.
    /// </summary>
    public void Deconstruct(out decimal TipoImpositivo, out decimal BaseImponible, out decimal Cuota, out string CalificacionOperacion)
    {
        TipoImpositivo = (this.TipoImpositivo);
        BaseImponible = (this.BaseImponible);
        Cuota = (this.Cuota);
        CalificacionOperacion = (this.CalificacionOperacion);
    }
}

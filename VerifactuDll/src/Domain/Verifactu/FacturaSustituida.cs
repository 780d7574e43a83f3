/*
 * Immutable record that identifies the replaced invoice by issuer NIF, series number and issue
 * date. The values are stored as given, without any checks.
 */
namespace VerifactuDll.Domain.Verifactu;

/// <summary>
/// Original invoice being replaced by a substitutive rectification.
/// </summary>
public sealed record FacturaSustituida
{
    public string NIFEmisor { get; init; }
    public string NumSerieFacturaEmisor { get; init; }
    public DateTime FechaExpedicionFacturaEmisor { get; init; }

    public FacturaSustituida(string NIFEmisor, string NumSerieFacturaEmisor, DateTime FechaExpedicionFacturaEmisor)
    {
        this.NIFEmisor = NIFEmisor;
        this.NumSerieFacturaEmisor = NumSerieFacturaEmisor;
        this.FechaExpedicionFacturaEmisor = FechaExpedicionFacturaEmisor;
    }

    /// <summary>
    /// Unpacks the three identifying values positionally in constructor order, for example var
    /// (nif, num, fecha) = sustituida.
    /// </summary>
    public void Deconstruct(out string NIFEmisor, out string NumSerieFacturaEmisor, out DateTime FechaExpedicionFacturaEmisor)
    {
        NIFEmisor = (this.NIFEmisor);
        NumSerieFacturaEmisor = (this.NumSerieFacturaEmisor);
        FechaExpedicionFacturaEmisor = (this.FechaExpedicionFacturaEmisor);
    }
}

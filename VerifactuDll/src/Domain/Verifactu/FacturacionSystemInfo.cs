/*
 * Immutable record describing the invoicing software installation: the producer's name and NIF,
 * the system name, identifier, version and installation number, and three usage indicator strings.
 * The constructor stores all nine values without validation, so an instance may hold null or blank
 * values. HasAllFields puts the nine values into an array and returns false as soon as one is
 * null, empty or whitespace; for example, Version = " " gives false even though every other field
 * is filled. Deconstruct hands the same nine values back in constructor order.
 */
namespace VerifactuDll.Domain.Verifactu;

public sealed record FacturacionSystemInfo
{
    public string NombreRazon { get; init; }
    public string NifDesarrollador { get; init; }
    public string NombreSistema { get; init; }
    public string IdSistemaInformatico { get; init; }
    public string Version { get; init; }
    public string NumeroInstalacion { get; init; }
    public string TipoUsoPosibleSoloVerifactu { get; init; }
    public string TipoUsoPosibleMultiOT { get; init; }
    public string IndicadorMultiplesOT { get; init; }

    /// <summary>
    /// Parameter names match the properties, so this.X is what tells the property from the
    /// argument; no argument is trimmed or checked.
    /// </summary>
    public FacturacionSystemInfo(
        string NombreRazon,
        string NifDesarrollador,
        string NombreSistema,
        string IdSistemaInformatico,
        string Version,
        string NumeroInstalacion,
        string TipoUsoPosibleSoloVerifactu,
        string TipoUsoPosibleMultiOT,
        string IndicadorMultiplesOT)
    {
        this.NombreRazon = NombreRazon;
        this.NifDesarrollador = NifDesarrollador;
        this.NombreSistema = NombreSistema;
        this.IdSistemaInformatico = IdSistemaInformatico;
        this.Version = Version;
        this.NumeroInstalacion = NumeroInstalacion;
        this.TipoUsoPosibleSoloVerifactu = TipoUsoPosibleSoloVerifactu;
        this.TipoUsoPosibleMultiOT = TipoUsoPosibleMultiOT;
        this.IndicadorMultiplesOT = IndicadorMultiplesOT;
    }

    /// <summary>
    /// True when none of the nine values is null or blank.
    /// </summary>
    public bool HasAllFields() => new[] { NombreRazon, NifDesarrollador, NombreSistema, IdSistemaInformatico, Version,
        NumeroInstalacion, TipoUsoPosibleSoloVerifactu, TipoUsoPosibleMultiOT, IndicadorMultiplesOT }.All(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Returns the nine values positionally in the same order as the constructor parameters.
    /// </summary>
    public void Deconstruct(out string NombreRazon, out string NifDesarrollador, out string NombreSistema, out string IdSistemaInformatico, out string Version, out string NumeroInstalacion, out string TipoUsoPosibleSoloVerifactu, out string TipoUsoPosibleMultiOT, out string IndicadorMultiplesOT)
    {
        NombreRazon = (this.NombreRazon);
        NifDesarrollador = (this.NifDesarrollador);
        NombreSistema = (this.NombreSistema);
        IdSistemaInformatico = (this.IdSistemaInformatico);
        Version = (this.Version);
        NumeroInstalacion = (this.NumeroInstalacion);
        TipoUsoPosibleSoloVerifactu = (this.TipoUsoPosibleSoloVerifactu);
        TipoUsoPosibleMultiOT = (this.TipoUsoPosibleMultiOT);
        IndicadorMultiplesOT = (this.IndicadorMultiplesOT);
    }
}

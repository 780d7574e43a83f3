/*
 * Lists the accepted TipoFactura codes and checks a candidate against them.
 */
namespace VerifactuDll.Domain.Verifactu;

/// <summary>
/// VeriFactu TipoFactura codes.
/// </summary>
public static class FacturacionTipoFactura
{
    public const string F1 = "F1";
    public const string F2 = "F2";
    public const string F3 = "F3";
    public const string R1 = "R1";
    public const string R5 = "R5";

    public static readonly IReadOnlyList<string> All = new[] { F1, F2, F3, R1, R5 };

    /// <summary>
    /// Trims and upper-cases before matching, so " f1 " passes; null, empty or blank input returns
    /// false.
    /// </summary>
    public static bool IsValid(string? tipo)
        => !string.IsNullOrWhiteSpace(tipo) && All.Contains(tipo.Trim().ToUpperInvariant());
}

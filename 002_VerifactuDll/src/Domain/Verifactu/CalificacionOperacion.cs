/*
 * Holds the four accepted qualification codes and checks a candidate against them.
 */
namespace VerifactuDll.Domain.Verifactu;

public static class CalificacionOperacion
{
    public const string S1 = "S1";
    public const string S2 = "S2";
    public const string N1 = "N1";
    public const string N2 = "N2";

    public static readonly IReadOnlyList<string> All = new[] { S1, S2, N1, N2 };

    /// <summary>
    /// Trims and upper-cases before matching, so " s1 " passes, while null or blank input fails.
    /// </summary>
    public static bool IsValid(string tipo) =>
        !string.IsNullOrWhiteSpace(tipo) && All.Contains(tipo.Trim().ToUpperInvariant());
}

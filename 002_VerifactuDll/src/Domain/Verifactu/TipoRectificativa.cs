/*
 * Holds the two rectification type codes and a check that trims and upper-cases input, so " s " is
 * accepted.
 */
namespace VerifactuDll.Domain.Verifactu;

public static class TipoRectificativa
{
    public const string Sustitucion = "S";
    public const string Rectificacion = "I";

    public static readonly IReadOnlyList<string> All = new[] { Sustitucion, Rectificacion };

    public static bool IsValid(string? tipo)
        => !string.IsNullOrWhiteSpace(tipo) && All.Contains(tipo.Trim().ToUpperInvariant());
}

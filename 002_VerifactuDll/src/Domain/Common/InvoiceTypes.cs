namespace VerifactuDll.Domain.Common;

/// <summary>
/// Supported invoice categories for the billing DLL.
/// </summary>
public static class InvoiceTypes
{
    public const string Simplified = "SIMPLIFIED";
    public const string Complete = "COMPLETE";
    public const string Rectificative = "RECTIFICATIVE";
    /// <summary>
    /// Pairs with TipoRectificativa.Sustitucion, while Rectificative pairs with Rectificacion.
    /// </summary>
    public const string Sustitutive = "SUSTITUTIVE";

    public static readonly IReadOnlyList<string> All = new[] { Simplified, Complete, Rectificative, Sustitutive };
}

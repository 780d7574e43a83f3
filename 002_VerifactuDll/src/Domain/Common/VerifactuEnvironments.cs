namespace VerifactuDll.Domain.Common;

/// <summary>
/// AEAT VeriFactu endpoints supported by the billing DLL.
/// </summary>
public static class VerifactuEnvironments
{
    /// <summary>
    /// Selects which AEAT endpoint is used; unknown strings are not in All.
    /// </summary>
    public const string Sandbox = "SANDBOX";
    public const string Production = "PRODUCTION";

    public static readonly IReadOnlyList<string> All = new[] { Sandbox, Production };
}

namespace VerifactuDll.Domain.Common;

/// <summary>
/// VeriFactu record types supported by the billing DLL.
/// </summary>
public static class FacturacionRecordKinds
{
    /// <summary>
    /// Stored values; RecordKind defaults to Alta.
    /// </summary>
    public const string Alta = "ALTA";
    public const string Anulacion = "ANULACION";

    public static readonly IReadOnlyList<string> All = new[] { Alta, Anulacion };
}

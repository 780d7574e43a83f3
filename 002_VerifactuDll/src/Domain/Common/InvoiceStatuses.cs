namespace VerifactuDll.Domain.Common;

/// <summary>
/// Lifecycle states for a domain Invoice.
/// Independent from the VeriFactu submission status.
/// </summary>
public static class InvoiceStatuses
{
    public const string Draft = "DRAFT";
    public const string Issued = "ISSUED";
    public const string Rectified = "RECTIFIED";
    /// <summary>
    /// Spelling of the stored text matches InvoiceTypes.Sustitutive; changing it breaks existing
    /// rows.
    /// </summary>
    public const string Sustituted = "SUSTITUTED";
    public const string Cancelled = "CANCELLED";

    public static readonly IReadOnlyList<string> All = new[] { Draft, Issued, Rectified, Sustituted, Cancelled };
}

using VerifactuDll.Domain.Common;

namespace VerifactuDll.Domain.Entities;

/// <summary>
/// Canonical VeriFactu record.
/// </summary>
public class FacturacionRecordEntity : Entity, IHasStore
{
    /// <summary>
    /// InvoiceId and InvoiceUid both identify the source invoice; InvoiceUid has no default and
    /// stays null until assigned.
    /// </summary>
    public long StoreId { get; set; }
    public long InvoiceId { get; set; }
    public string InvoiceUid { get; set; }

    /// <summary>NIF of the billing issuer.</summary>
    public string IssuerNif { get; set; } = string.Empty;

    /// <summary>ALTA or ANULACION (see <see cref="FacturacionRecordKinds"/>).</summary>
    public string RecordKind { get; set; } = FacturacionRecordKinds.Alta;

    /// <summary>
    /// When true, PreviousHash stays empty; VerifactuHuella.Empty represents it.
    /// </summary>
    public bool IsFirst { get; set; }

    /// <summary>Serialized domain object.</summary>
    public string RecordPayload { get; set; } = string.Empty;

    /// <summary>Fixed hash-fields string used for CurrentHash computation.</summary>
    public string CanonicalPayload { get; set; } = string.Empty;

    /// <summary>CurrentHash of the previous chained record (empty when IsFirst).</summary>
    public string PreviousHash { get; set; } = string.Empty;

    /// <summary>
    /// Expected to satisfy VerifactuHuella.IsValid once computed; empty until then.
    /// </summary>
    public string CurrentHash { get; set; } = string.Empty;

    /// <summary>See <see cref="VerifactuStatuses"/>.</summary>
    public string Status { get; set; } = VerifactuStatuses.Pending;

    /// <summary>Earliest time the submission worker may try again.</summary>
    public DateTime? NextRetryAt { get; set; }

    /// <summary>
    /// Null when no user is recorded.
    /// </summary>
    public long? CreatedBy { get; set; }
}

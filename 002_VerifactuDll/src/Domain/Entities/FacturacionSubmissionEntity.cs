using VerifactuDll.Domain.Common;

namespace VerifactuDll.Domain.Entities;

/// <summary>
/// One row per attempt to deliver a record to AEAT.
/// </summary>
public class FacturacionSubmissionEntity : Entity, IHasStore
{
    public long StoreId { get; set; }
    public long FacturacionRecordId { get; set; }

    /// <summary>
    /// Counts attempts for the same FacturacionRecordId; used to tell each delivery row apart.
    /// </summary>
    public int AttemptNumber { get; set; }

    /// <summary>PENDING, SUBMITTED, ACCEPTED, ACCEPTED_WITH_ERRORS, REJECTED, RETRY_PENDING or FAILED.</summary>
    public string Status { get; set; } = VerifactuStatuses.Pending;

    /// <summary>Transport failure code.</summary>
    public string? TransportErrorCode { get; set; }

    /// <summary>EstadoEnvio as reported by AEAT.</summary>
    public string? AeatEstadoEnvio { get; set; }

    /// <summary>EstadoRegistro reported by AEAT.</summary>
    public string? AeatEstadoRegistro { get; set; }

    /// <summary>
    /// AEAT error fields stay null on success or when no response was parsed.
    /// </summary>
    public int? AeatErrorCode { get; set; }
    public string? AeatErrorMessage { get; set; }

    /// <summary>
    /// Csv and TimestampPresentacion are filled only from an AEAT reply.
    /// </summary>
    public string? Csv { get; set; }
    public DateTime? TimestampPresentacion { get; set; }

    /// <summary>Outbound SOAP payload.</summary>
    public string? RequestPayload { get; set; }

    /// <summary>Inbound SOAP payload, null when the transport never obtained one.</summary>
    public string? ResponsePayload { get; set; }

    /// <summary>
    /// CompletedAt stays null while the attempt is in flight.
    /// </summary>
    public DateTime SubmittedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

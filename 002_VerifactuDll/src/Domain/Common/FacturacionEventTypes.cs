/*
 * Defines the fixed string codes that identify kinds of billing record events, and gathers them
 * into one read-only list for checks or enumeration.
 */
namespace VerifactuDll.Domain.Common;

/// <summary>
/// Event types registered in FacturacionEvent.EventType.
/// </summary>
public static class FacturacionEventTypes
{
    public const string RecordCreated = "RECORD_CREATED";
    public const string AnulacionCreated = "ANULACION_CREATED";
    public const string SubmissionStarted = "SUBMISSION_STARTED";
    public const string AeatResponse = "AEAT_RESPONSE";
    public const string RetryScheduled = "RETRY_SCHEDULED";
    public const string DeadLetter = "DEAD_LETTER";
    public const string ManualRequeue = "MANUAL_REQUEUE";
    public const string InternalFailure = "INTERNAL_FAILURE";

    /// <summary>
    /// Holds each of the eight codes above in declaration order; a new code must also be added
    /// here, or it will be missing from All.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        RecordCreated, AnulacionCreated, SubmissionStarted, AeatResponse,
        RetryScheduled, DeadLetter, ManualRequeue, InternalFailure
    };
}

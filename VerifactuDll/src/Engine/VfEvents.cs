/*
 * Event-name constants for record and cancellation creation, submission start, finish and
 * interruption, and manual requeue, each an upper-case code.
 */
namespace VerifactuDll.Engine;

public static class VfEvents
{
	public const string RecordCreated      = "RECORD_CREATED";
	public const string AnulacionCreated   = "ANULACION_CREATED";
	public const string SubmissionStarted  = "SUBMISSION_STARTED";
	public const string SubmissionFinished = "SUBMISSION_FINISHED";
	public const string ManualRequeue      = "MANUAL_REQUEUE";
	public const string Interrupted        = "SUBMISSION_INTERRUPTED";
}

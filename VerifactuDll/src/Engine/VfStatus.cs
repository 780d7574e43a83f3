namespace VerifactuDll.Engine;

/// <summary>Estados del registro de envío (VF_Record.Status).</summary>
public static class VfStatus
{
    /// <summary>
    /// These strings are compared against the stored Status values, so changing one stops existing
    /// records from matching it.
    /// </summary>
    public const string Pending = "PENDING";
    public const string Submitted = "SUBMITTED";
    public const string Accepted = "ACCEPTED";
    public const string AcceptedWithErrors = "ACCEPTED_WITH_ERRORS";
    public const string Rejected = "REJECTED";
    public const string RetryPending = "RETRY_PENDING";
    /// <summary>
    /// Failed is still listed in Unsent, so it goes back to the dispatcher. Only Accepted,
    /// AcceptedWithErrors and Rejected are left out.
    /// </summary>
    public const string Failed = "FAILED";

    /// <summary>Estados que aún deben (re)enviarse al dispatcher.</summary>
    public static readonly string[] Unsent =
        [Pending, Submitted, RetryPending, Failed];
}

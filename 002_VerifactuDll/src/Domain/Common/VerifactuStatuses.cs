/*
 * Defines the status strings shared by records and their submission attempts, plus a read-only
 * list of all seven.
 */
namespace VerifactuDll.Domain.Common;

/// <summary>
/// Shared status strings for billing entities.
/// </summary>
public static class VerifactuStatuses
{
    public const string Pending = "PENDING";
    public const string Submitted = "SUBMITTED";
    public const string Accepted = "ACCEPTED";
    public const string AcceptedWithErrors = "ACCEPTED_WITH_ERRORS";
    public const string Rejected = "REJECTED";
    public const string RetryPending = "RETRY_PENDING";
    public const string Failed = "FAILED";

    /// <summary>
    /// All is built by hand, so any new status constant must also be added here.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending, Submitted, Accepted, AcceptedWithErrors, Rejected, RetryPending, Failed
    };
}

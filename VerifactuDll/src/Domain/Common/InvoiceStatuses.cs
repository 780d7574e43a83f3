/*
 * String constants for the two invoice statuses, ISSUED and CANCELLED.
 */
namespace VerifactuDll.Domain.Common;

public static class InvoiceStatuses
{
	public const string Issued    = "ISSUED";
	public const string Cancelled = "CANCELLED";
}

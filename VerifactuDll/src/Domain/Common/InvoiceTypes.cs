/*
 * Four invoice type codes as constants, each holding its member name in upper case.
 */
namespace VerifactuDll.Domain.Common;

public static class InvoiceTypes
{
	public const string Simplified  = "SIMPLIFIED";
	public const string Complete    = "COMPLETE";
	public const string Sustitutive = "SUSTITUTIVE";
	public const string Rectificative = "RECTIFICATIVE";
}

namespace VerifactuDll.Domain.Verifactu;

public static class VerifactuEnvironments
{
	public const string Sandbox    = "SANDBOX";
	public const string Production = "PRODUCTION";

	/// <summary>Recorta espacios y compara sin distinguir mayúsculas.</summary>
	public static bool IsProduction(string? env) =>
		string.Equals(env?.Trim(), Production, StringComparison.OrdinalIgnoreCase);
}

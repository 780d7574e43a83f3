/*
 * SOAP addresses of the tax agency's Verifactu submission service for production and the test
 * environment.
 */
namespace VerifactuDll.Engine;

public static class AeatEndpoints
{
	public const string Production =
		"https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

	public const string Sandbox =
		"https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
}

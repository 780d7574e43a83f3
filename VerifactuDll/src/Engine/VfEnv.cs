using Microsoft.EntityFrameworkCore;
using System;

namespace VerifactuDll.Engine
{
    /// <summary>
    /// Ambiente AEAT del programa: OFF, SANDBOX o PRODUCTION. <c>Normalize</c> admite
    /// alias (PROD, TEST, PREPROD) y devuelve "" si no reconoce el valor.
    /// </summary>
    public static class VfEnv
    {
        public const string Off = "OFF";
        public const string Sandbox = "SANDBOX";
        public const string Production = "PRODUCTION";

        public static string Normalize(string? env)
        {
            // Null and whitespace are trimmed and upper-cased invariantly, so " prod " becomes
            // PRODUCTION.
            string u = (env ?? "").Trim().ToUpperInvariant();
            return u switch
            {
                Production or "PROD" => Production,
                Sandbox or "TEST" or "PREPROD" => Sandbox,
                Off => Off,
                _ => ""
            };
        }
    }

    /// <summary>
    /// Configuración resuelta al arrancar. Por defecto el ambiente es <c>OFF</c>
    /// (desactivado) y los endpoints son los de pruebas y producción de AEAT.
    /// </summary>
    public sealed record VfRuntimeSettings
    {
        /// <summary>
        /// The default of OFF keeps IsOn false until an environment is set explicitly.
        /// </summary>
        public string Env { get; init; } = VfEnv.Off;
        public DateTime? LiveAtUtc { get; init; }
        public string LockedNif { get; init; }
        public string SysNif { get; init; }
        public string SysName { get; init; }
        public string SoftwareName { get; init; } = "TORRELOR POS";
        public string SoftwareId { get; init; } = "HS";
        public string Version { get; init; } = "";
        public string MultiOt { get; init; } = "N";
        public string CertPath { get; init; }
        public string CertPassword { get; init; }
        public string SandboxEndpoint { get; init; } = "https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
        public string ProductionEndpoint { get; init; } = "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";
        public string TestServerThumbprint { get; init; }
        public string Source { get; init; } = "";

        /// <summary>Valor de <see cref="Source"/> cuando la configuración viene de un start.json</summary>
        public const string StartFileSource = "start.json";

        /// <summary>Verdad si la configuración se leyó de un archivo de arranque (start.json).</summary>
        public bool HasStartFile => Source == StartFileSource;

        public string StoreType { get; init; } = "";
        public string LegalDate { get; init; } = "";
        public string StartedBy { get; init; } = "";
        public int InstallSeq { get; init; } = 1;
        public bool TestMode { get; init; } = false;

        /// <summary>
        /// Only SANDBOX and PRODUCTION count as active. "" or any other value behaves like off.
        /// </summary>
        public bool IsOn => Env == VfEnv.Sandbox || Env == VfEnv.Production;
        public bool IsProduction => Env == VfEnv.Production;
        /// <summary>
        /// Every environment except PRODUCTION, including OFF and "", resolves to the sandbox
        /// endpoint.
        /// </summary>
        public string Endpoint => IsProduction ? ProductionEndpoint : SandboxEndpoint;
    }
}

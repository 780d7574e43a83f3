/*
 * Builds the system identity sent with submissions from VERIFACTU_SYS_* environment variables,
 * using a built-in default for any variable that is unset or blank. Every identity field is the
 * same for all stores, except the installation number, whose default includes the store id.
 */
using System;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// 解析 SistemaInformatico（IdentificacionSistemaInformatico）。
/// 优先级：环境变量（VERIFACTU_SYS_*）> 内置默认值。
/// 【重要】这些是软件厂商（开发/持证者）的身份信息，必须全店共用同一份，
/// 禁止按门店数据库（storeId）区分——否则一家店一个身份，AEAT 视为多个不同软件。
/// 实际身份字段（NIF/名称/版本/编码）走环境变量。
/// </summary>
public class VerifactuSystemInfoSource : IVerifactuSystemInfoSource
{

    public bool TryResolve(long storeId, out FacturacionSystemInfo? systemInfo, out string? error)
    {
        var idSistemaInformatico = Env("VERIFACTU_SYS_NIF", "X0000000T");
        // Env trims the value and falls back to the default when it is blank, so the NIF is
        // checked after that step. A failure returns false with systemInfo null and error
        // "missing_system_config".
        if (string.IsNullOrWhiteSpace(idSistemaInformatico))
        {
            systemInfo = null;
            error = "missing_system_config";
            return false;
        }

        // The default installation number pads the store id to six digits, so storeId 42 gives
        // "INST-000042".
        systemInfo = new FacturacionSystemInfo(
            NombreRazon: Env("VERIFACTU_SYS_NOMBRE_RAZON", "JUAN EJEMPLO"),
            IdSistemaInformatico: idSistemaInformatico,
            NombreSistemaInformatico: Env("VERIFACTU_SYS_NOMBRE", "BrideTro Solution"),
            IdSistema: Env("VERIFACTU_SYS_ID", "RP"),
            Version: Env("VERIFACTU_SYS_VERSION", "0.1.0"),
            NumeroInstalacion: Env("VERIFACTU_SYS_NUMERO_INSTALACION", $"INST-{storeId:D6}"),
            TipoUsoPosibleSoloVerifactu: Env("VERIFACTU_SYS_SOLO_VERIFACTU", "S"),
            TipoUsoPosibleMultiOt: Env("VERIFACTU_SYS_MULTI_OT", "N"),
            IndicadorMultiplesOt: Env("VERIFACTU_SYS_INDICADOR_MULTI_OT", "N"));

        error = null;
        return true;
    }

    private static string Env(string name, string fallback)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // A value that is only whitespace counts as unset, and any other value is trimmed before
        // use.
        return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
    }
}

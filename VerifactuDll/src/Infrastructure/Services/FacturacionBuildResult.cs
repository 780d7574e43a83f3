using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Resultado de la construcción del registro de alta. <see cref="Record"/> null
/// cuando no hay registro; <see cref="Error"/> indica el motivo.
/// </summary>
public sealed record FacturacionBuildResult(FacturacionRecord? Record, string? Error);

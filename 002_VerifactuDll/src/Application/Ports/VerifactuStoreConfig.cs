/*
 * Holds one store's settings for enabling submissions and locating its certificate.
 */
namespace VerifactuDll.Application.Ports;

public sealed record VerifactuStoreConfig(
    long StoreId,
    bool Enabled,
    string? Environment,
    string? CertPath,
    string? CertPassword);

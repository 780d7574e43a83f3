/*
 * Builds per-store settings by re-reading the configuration file on every call, so changes saved
 * by the gateway apply on the next request. Every store id receives the same settings.
 */
using VerifactuDll.Application.Ports;

namespace VerifactuGateway;

internal sealed class HostConfiguration : IVerifactuConfiguration
{
    private readonly HostPaths _paths;

    public HostConfiguration(HostPaths paths) => _paths = paths;

    public Task<VerifactuStoreConfig> GetForStoreAsync(long storeId, CancellationToken ct = default)
    {
        var cfg = HostCfg.Load(_paths.CfgPath);
        return Task.FromResult(new VerifactuStoreConfig(
            storeId,
            cfg.Enabled,
            cfg.Environment,
            cfg.CertPath,
            cfg.CertPassword));
    }
}

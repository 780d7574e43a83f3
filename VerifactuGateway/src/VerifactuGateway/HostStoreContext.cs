/*
 * Reports store id 1 for every caller.
 */
using VerifactuDll.Application.Ports;

namespace VerifactuGateway;

internal sealed class HostStoreContext : IVerifactuStoreContext
{
    public long StoreId => 1;
}

/*
 * Supplies a current user whose UserId is always null.
 */
using VerifactuDll.Application.Ports;

namespace VerifactuDll.Infrastructure.Services;

internal sealed class NullVerifactuCurrentUser : IVerifactuCurrentUser
{
    public long? UserId => null;
}

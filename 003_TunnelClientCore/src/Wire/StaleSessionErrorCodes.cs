using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Wire;

/// <summary>
/// Error codes by which the server says it no longer knows this session, so the next attempt
/// must negotiate afresh instead of resuming it.
/// </summary>
public static class StaleSessionErrorCodes
{
    public static bool IsStaleSession(int errorCode) => errorCode == (int)StreamErrorCode.SessionNotFound;
}

using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// GoAway codes saying the server no longer knows the session, so the cached tunnel id must be
/// dropped and the next handshake start fresh.
/// </summary>
public static class StaleSessionErrorCodes
{
    public static bool IsStaleSession(int errorCode) => errorCode == (int)StreamErrorCode.SessionNotFound;
}

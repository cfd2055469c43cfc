using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Wire;

/// <summary>
/// Whether a GOAWAY ends the tunnel for good: exactly when it carries a permanent licence refusal.
/// </summary>
public static class GoAwayClassifier
{
    public static bool IsNonRetryable(StreamErrorCode errorCode, string? debugData)
        => PermanentRefusals.FromGoAway(errorCode, debugData) is not null;
}

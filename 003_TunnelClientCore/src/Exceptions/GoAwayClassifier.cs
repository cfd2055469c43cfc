using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Whether a GoAway ends the tunnel for good: exactly the refusals <see cref="PermanentRefusals"/> maps.
/// </summary>
public static class GoAwayClassifier
{
    public static bool IsNonRetryable(StreamErrorCode code, string? debugData) =>
        PermanentRefusals.FromGoAway(code, debugData) is not null;
}

using Tunnel.ClientCore.Handshake;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// The body of a presence poll — always a <see cref="HandshakePayload" /> in its presence-poll
/// shape (no offers, this device, the tunnels it knows).
/// </summary>
public sealed class PresencePollRequest
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Jitter = Interval * JitterFraction; // the ±20% jitter
    public static readonly TimeSpan PollBound = TimeSpan.FromSeconds(3.5);

    public const double JitterFraction = 0.2;

    internal PresencePollRequest(HandshakePayload handshake) => Handshake = handshake;

    public HandshakePayload Handshake { get; }

    public Guid MachineId => Handshake.MachineId ?? Guid.Empty;
    public string MachineName => Handshake.MachineName ?? string.Empty;
    public IReadOnlyList<Guid> KnownTunnelIds => Handshake.KnownTunnelIds ?? Array.Empty<Guid>();

    /// The wait the server asked for, resolved against the fallback <see cref="Interval" />.
    /// Null when the server asked for nothing usable.
    public static TimeSpan? ServerInterval(int? requestedIntervalSeconds)
        => requestedIntervalSeconds is null or <= 0 ? null
            : TimeSpan.FromSeconds(SessionNegotiationResponseV2.ResolvePresencePollIntervalSeconds(requestedIntervalSeconds, (int)Interval.TotalSeconds));

    /// The wait before the next poll — 5 seconds of idle, ±20% so a fleet that switched on
    /// together does not tick in lockstep.
    public static TimeSpan NextWait() => Jittered(Interval);

    /// <summary>
    /// <paramref name="jitterUnit" /> is a value in -1..+1: null draws one at random, a test
    /// pins it — <c>-1</c> is the faster end of the range, <c>+1</c> the slower.
    /// </summary>
    public static TimeSpan Jittered(TimeSpan wait, double? jitterUnit = null)
    {
        var unit = Math.Clamp(jitterUnit ?? (Random.Shared.NextDouble() * 2 - 1), -1, 1);
        return wait * (1 + unit * JitterFraction);
    }

    public TunnelFrame ToFrame() => new()
    {
        Type = TunnelFrameType.Handshake,
        // A poll opens no tunnel — carrying a specific session id says "this is tunnel S";
        // the presence poll hangs off the control connection, not a tunnel.
        SessionId = Guid.Empty,
        StreamId = Guid.NewGuid(),
        Payload = new TunnelServerPayloadWriter().WriteHandshakePayload(Handshake),
    };
}

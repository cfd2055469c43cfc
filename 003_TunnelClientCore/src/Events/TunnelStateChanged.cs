namespace Tunnel.ClientCore.Events;

/// <summary>
/// Published when the tunnel moves from one <see cref="TunnelState"/> to another.
/// </summary>
public sealed record TunnelStateChanged : TunnelEvent
{
    public required TunnelState OldState { get; init; }

    public required TunnelState NewState { get; init; }

    /// <summary>Optional cause of the transition.</summary>
    public string? Reason { get; init; }

    /// <summary>Why the tunnel left the connected state, when it did.</summary>
    public DisconnectedReason? DisconnectReason { get; init; }
}

namespace Tunnel.ClientCore.Events;

/// <inheritdoc />
public sealed record StopRequested : ControlCommandRequested
{
    /// <summary>
    /// Whether the stop was requested while the tunnel was still at the handshake.
    /// </summary>
    public bool AtHandshake { get; init; }
}

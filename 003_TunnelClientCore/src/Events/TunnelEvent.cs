namespace Tunnel.ClientCore.Events;

/// <summary>
/// Base of every event published on the <see cref="IEventBus"/>.
/// </summary>
public abstract record TunnelEvent
{
    /// <summary>
    /// When the event happened; stamped at creation unless the publisher sets it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

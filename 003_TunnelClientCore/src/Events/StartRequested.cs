namespace Tunnel.ClientCore.Events;

/// <inheritdoc />
public sealed record StartRequested : ControlCommandRequested;

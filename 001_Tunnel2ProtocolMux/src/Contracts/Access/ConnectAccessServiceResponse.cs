namespace Tunnel2.Contracts.Access;

/// <summary>Where and with what an SSH client reaches an account service through the relay.</summary>
public sealed class ConnectAccessServiceResponse
{
    /// <summary>The relay's SSH WebSocket URL for this service.</summary>
    public string RelayUrl { get; init; } = "";
    /// <summary>Short-lived bearer ticket presented to the relay.</summary>
    public string Ticket { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
}

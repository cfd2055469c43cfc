namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Answer to a client registration.
/// </summary>
public sealed class RegisterClientResponse
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public ClientTier? Tier { get; init; }
}

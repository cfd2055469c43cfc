namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Body of POST /api/v1/client/register (and /register/force).
/// </summary>
public sealed class RegisterClientRequest
{
    public string HardwareThumbprint { get; init; } = string.Empty;
    public string SecretKey { get; init; } = string.Empty;
    public string OsDescription { get; init; } = string.Empty;
    public string OsArchitecture { get; init; } = string.Empty;
}

namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// What a "configuration-read" asks for: Kind "projection" (the running configuration) or
/// "receipt" (the outcome of the command OriginalCommandId).
/// </summary>
public sealed class RemoteConfigurationRead
{
    public string Kind { get; init; } = string.Empty;
    public Guid? OriginalCommandId { get; init; }
}

namespace Tunnel2.Contracts.Access;

/// <summary>A service of an account machine; the SSH service has <c>ServiceKey</c> and <c>Kind</c> "ssh".</summary>
public sealed class AccessServiceDto
{
    public Guid MachineId { get; init; }
    public Guid TunnelId { get; init; }
    public string ServiceKey { get; init; } = "";
    public string Kind { get; init; } = "";
    public string BackendHost { get; init; } = "";
    public int BackendPort { get; init; }
}

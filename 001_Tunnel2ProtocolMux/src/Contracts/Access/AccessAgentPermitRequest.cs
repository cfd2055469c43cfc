namespace Tunnel2.Contracts.Access;

/// <summary>A registered machine asks for a bind permit for its SSH service, proving itself with its agent credential.</summary>
public sealed class AccessAgentPermitRequest
{
    public Guid MachineId { get; init; }
    public Guid CredentialId { get; init; }
    public string CredentialSecret { get; init; } = "";
    public Guid TunnelId { get; init; }
}

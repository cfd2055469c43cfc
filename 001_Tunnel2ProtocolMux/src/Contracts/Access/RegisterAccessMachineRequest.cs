namespace Tunnel2.Contracts.Access;

/// <summary>Registers (or re-registers) a machine's SSH service under the signed-in account.</summary>
public sealed class RegisterAccessMachineRequest
{
    public Guid MachineId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The licence the service runs under (<c>LicenseEndpointInfo.LicenseId</c>).</summary>
    public string LicenseId { get; init; } = "";
    /// <summary>The agent credential the machine later presents for its bind permit; rotated on CREDENTIAL_REVOKED.</summary>
    public Guid CredentialId { get; set; }
    public string CredentialSecret { get; set; } = "";
    public string BackendHost { get; init; } = "";
    public int BackendPort { get; init; }
    public string OperatingSystem { get; init; } = "";
    public string? AgentVersion { get; init; }
}

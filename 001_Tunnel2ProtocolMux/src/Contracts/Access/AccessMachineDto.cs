namespace Tunnel2.Contracts.Access;

/// <summary>A machine of the account with its presence (e.g. online, offline) and services.</summary>
public sealed class AccessMachineDto
{
    public Guid MachineId { get; init; }
    public string Name { get; init; } = "";
    public string Presence { get; init; } = "";
    public IReadOnlyList<AccessServiceDto> Services { get; init; } = [];
}

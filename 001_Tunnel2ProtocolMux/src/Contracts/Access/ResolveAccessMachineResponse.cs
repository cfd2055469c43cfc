namespace Tunnel2.Contracts.Access;

/// <summary>One machine looked up by name, with the services the account may reach.</summary>
public sealed class ResolveAccessMachineResponse
{
    public Guid MachineId { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<AccessServiceDto> Services { get; init; } = [];
}

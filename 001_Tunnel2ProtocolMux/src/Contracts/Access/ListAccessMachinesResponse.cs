namespace Tunnel2.Contracts.Access;

/// <summary>The machines available to the signed-in account.</summary>
public sealed class ListAccessMachinesResponse
{
    public IReadOnlyList<AccessMachineDto> Machines { get; init; } = [];
}

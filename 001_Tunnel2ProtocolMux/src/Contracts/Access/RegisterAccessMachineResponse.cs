namespace Tunnel2.Contracts.Access;

/// <summary>The registered machine and its SSH service.</summary>
public sealed class RegisterAccessMachineResponse
{
    public AccessMachineDto Machine { get; init; } = new();
    public AccessServiceDto Service { get; init; } = new();
}

namespace Tunnel2.Contracts.Access;

/// <summary>The body of a refused access request, e.g. <c>{"errorCode":"MACHINE_NAME_TAKEN"}</c>.</summary>
public sealed class AccessErrorResponse
{
    public string ErrorCode { get; init; } = "";
    public string? Message { get; init; }
}

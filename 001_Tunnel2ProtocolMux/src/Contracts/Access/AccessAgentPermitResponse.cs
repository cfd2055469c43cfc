namespace Tunnel2.Contracts.Access;

/// <summary>The opaque permit the agent sends in its handshake (<c>PrivateAccessBindPermit</c>).</summary>
public sealed class AccessAgentPermitResponse
{
    public string Permit { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
}

namespace Tunnel.ClientCore.Access;

/// <summary>The cached account session: tokens from the OIDC authority and client they were issued for.</summary>
public sealed record AccountToken(
    string Authority,
    string ClientId,
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAt);

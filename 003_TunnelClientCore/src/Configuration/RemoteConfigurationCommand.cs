namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// One remote configuration command and the request it carries.
/// </summary>
public sealed record RemoteConfigurationCommand(
    Guid AgentIdentity,
    Guid CommandId,
    Guid LicenseId,
    Guid TunnelId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset DeadlineUtc,
    string IssuedBy,
    RemoteConfigurationRequest Request);

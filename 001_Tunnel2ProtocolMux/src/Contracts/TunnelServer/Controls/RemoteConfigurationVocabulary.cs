using System.Security.Cryptography;
using System.Text.Json;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The "configure" command and its "configuration-report" answer (version 1), and the
/// command digest that ties a receipt to its command.
/// </summary>
public static class RemoteConfigurationVocabulary
{
    public const int Version = 1;
    public const string Configure = "configure";
    public const string Report = "configuration-report";

    private static readonly HashSet<string> ReceiptStates = new(StringComparer.Ordinal)
    {
        "applied", "stored", "reconnecting", "failed"
    };

    /// <summary>
    /// Whether a configure command or report is well formed. <paramref name="managed"/>: it
    /// travels on a managed session, so it must name the expected client instance.
    /// </summary>
    public static bool IsValid(ControlEnvelope envelope, bool managed, out string? reason)
    {
        reason = RoutingError(envelope, managed) ?? envelope.Op switch
        {
            Configure when envelope.Configuration is null => "malformed: configure carries no configuration",
            Configure when envelope.ConfigurationReceipt is not null => "malformed: configure carries a receipt",
            Configure => null,
            Report when envelope.ConfigurationReceipt is not { V: Version } receipt => "malformed: report carries no version 1 receipt",
            Report when !ReceiptStates.Contains(envelope.ConfigurationReceipt.State) => $"malformed: unknown receipt state '{envelope.ConfigurationReceipt.State}'",
            Report when envelope.Configuration is not null => "malformed: report carries a configuration",
            Report => null,
            _ => $"malformed: unknown op '{envelope.Op}'"
        };
        return reason is null;
    }

    /// <summary>
    /// The agent-side digest (version 1) of a configure command: uppercase hex SHA-256 of the
    /// JSON of (agent identity = expected client instance, command id, licence, tunnel, issue time,
    /// deadline, issuer, requested configuration), the same JSON the client's configuration
    /// journal digests. False when the command carries no configuration.
    /// </summary>
    public static bool TryComputeAgentCommandDigestV1(ControlEnvelope envelope, out string digest)
    {
        digest = string.Empty;
        if (envelope?.Configuration is not { } configuration)
        {
            return false;
        }

        var command = new
        {
            AgentIdentity = envelope.ExpectedClientInstanceId,
            envelope.CommandId,
            envelope.LicenseId,
            envelope.TunnelId,
            envelope.IssuedAtUtc,
            envelope.DeadlineUtc,
            envelope.IssuedBy,
            Request = configuration
        };
        digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(command)));
        return true;
    }

    internal static string? RoutingError(ControlEnvelope? envelope, bool managed) => envelope switch
    {
        null => "malformed: no envelope",
        { V: not Version } => $"malformed: unsupported version {envelope.V}",
        _ when envelope.CommandId == Guid.Empty => "malformed: no command id",
        _ when envelope.LicenseId == Guid.Empty => "malformed: no licence id",
        _ when envelope.TunnelId == Guid.Empty => "malformed: no tunnel id",
        _ when managed && envelope.ExpectedClientInstanceId == Guid.Empty => "malformed: no client instance",
        _ when envelope.IssuedAtUtc == default || envelope.DeadlineUtc <= envelope.IssuedAtUtc => "malformed: bad issue time or deadline",
        _ => null
    };
}

/*
 * Validates a remote configuration change and builds the resulting tunnel definition. A strict
 * JSON change request is turned, by Prepare, into a status and, on success, a candidate
 * TunnelSpec. Checks run in a fixed order: required fields, then revision match, then value
 * ranges, then protocol equality, and last a full validation of the tunnel set. The binding and
 * receipt records carry only identifiers and outcome data, and a timing helper limits how far an
 * issue time may lie ahead of now.
 */
using System.Text.Json.Serialization;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Configuration;

public sealed record ManagedConfigurationBinding(
    Guid OwnedSlotId,
    Guid LicenseId,
    Guid TunnelId,
    Guid SessionId,
    Guid RunId)
{
    public SessionProtocol? AuthenticatedProtocol { get; init; }
}

public sealed record ManagedConfigurationReceipt(
    string State,
    string? Revision = null,
    string? ReasonCode = null,
    Guid? OriginalCommandId = null,
    Guid? OriginalSessionId = null,
    string? CommandDigest = null);

/// <summary>
/// Unknown JSON members make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RemoteConfigurationRequest
{
    public const string Capability = "remote-config-v1";
    public const string Operation = "configure";

    [JsonPropertyName("v")]
    public int? Version { get; init; }

    [JsonPropertyName("expectedRevision")]
    public string? ExpectedRevision { get; init; }

    [JsonPropertyName("backend")]
    public string? Backend { get; init; }

    [JsonPropertyName("protocol")]
    public SessionProtocol? Protocol { get; init; }

    [JsonPropertyName("maxConcurrentTcpConnections")]
    public int? MaxConcurrentTcpConnections { get; init; }

    public RemoteConfigurationPreparation Prepare(
        TunnelSpec current,
        string currentRevision)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Missing or malformed fields return Invalid before revisions are compared, so an
        // incomplete request never reports a conflict.
        if (Version != 1 ||
            string.IsNullOrWhiteSpace(ExpectedRevision) ||
            ExpectedRevision.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(currentRevision) ||
            Backend is null ||
            Protocol is null ||
            MaxConcurrentTcpConnections is null)
        {
            return new(RemoteConfigurationPreparationStatus.Invalid);
        }
        if (!string.Equals(
            ExpectedRevision,
            currentRevision,
            StringComparison.Ordinal))
        {
            return new(RemoteConfigurationPreparationStatus.RevisionConflict);
        }
        // Zero connections passes this check; any negative value is Invalid.
        if (Protocol is not SessionProtocol.Tcp and not SessionProtocol.Quic ||
            MaxConcurrentTcpConnections < 0 ||
            string.IsNullOrWhiteSpace(Backend) ||
            Backend.Any(char.IsControl))
        {
            return new(RemoteConfigurationPreparationStatus.Invalid);
        }
        if (Protocol != current.Protocol)
        {
            return new(
                RemoteConfigurationPreparationStatus.ProtocolReplacementUnsupported);
        }
        // Every field except Backend, TcpPort and the connection limit is copied from current, and
        // TcpPort is always cleared.
        var candidate = current with
        {
            Backend = Backend,
            TcpPort = null,
            MaxConcurrentTcpConnections = MaxConcurrentTcpConnections.Value
        };
        // The candidate is validated alone as a one-tunnel set; only TunnelSetSpecException
        // becomes Invalid, and other exceptions propagate.
        try
        {
            new TunnelSetSpec { Tunnels = [candidate] }.Validate(false);
        }
        catch (TunnelSetSpecException)
        {
            return new(RemoteConfigurationPreparationStatus.Invalid);
        }
        return new(RemoteConfigurationPreparationStatus.Prepared, candidate);
    }
}

public sealed record RemoteConfigurationPreparation(
    RemoteConfigurationPreparationStatus Status,
    TunnelSpec? Candidate = null);

internal static class RemoteConfigurationTiming
{
    /// <summary>
    /// Only future skew is limited: issued six seconds after now gives 6s &gt; 5s, so false, while
    /// any past issue time returns true.
    /// </summary>
    internal static bool IssuedWithinClockSkew(
        DateTimeOffset issued,
        DateTimeOffset now) =>
        issued - now <= TimeSpan.FromSeconds(5);
}

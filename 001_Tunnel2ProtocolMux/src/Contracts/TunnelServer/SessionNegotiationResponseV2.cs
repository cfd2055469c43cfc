using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The server's answer to a handshake (contract version 2): version 1 plus discovery
/// diagnostics, negotiated capabilities, desired tunnel states and the presence-poll pace.
/// </summary>
public sealed class SessionNegotiationResponseV2 : SessionNegotiationResponse
{
    public DiscoveryErrorCode? DiscoveryErrorCode { get; init; }
    public string? DiscoveryErrorMessage { get; init; }
    public List<RejectedLicense>? RejectedLicenses { get; init; }
    public IReadOnlyList<string>? NegotiatedCapabilities { get; init; }
    public int? PresencePollIntervalSeconds { get; init; }
    public IReadOnlyList<DesiredTunnelState>? DesiredTunnelStates { get; init; }

    /// <summary>The presence-poll pace in seconds: the server's when it asked for one, else the fallback.</summary>
    public static int ResolvePresencePollIntervalSeconds(int? requestedSeconds, int fallbackSeconds)
        => requestedSeconds is > 0 ? requestedSeconds.Value : fallbackSeconds;
}

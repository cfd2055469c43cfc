using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Handshake;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// What one poll got answered with. Kept apart from <see cref="SessionNegotiationResponseV2" />
/// for the same reason as the handshake's: the transport belongs to the client, the contracts
/// only know how to read bytes. It also answers whether the server granted
/// <c>remote-start-v1</c>.
/// </summary>
public sealed class PresencePollAnswer
{
    static readonly IReadOnlyDictionary<Guid, DesiredTunnelIntent> Nothing = new Dictionary<Guid, DesiredTunnelIntent>();

    PresencePollAnswer(PresencePollOutcome outcome, string detail,
        IReadOnlyDictionary<Guid, DesiredTunnelIntent> desiredStates,
        IReadOnlyList<string> negotiatedCapabilities,
        int? presencePollIntervalSeconds = null)
    {
        Outcome = outcome;
        Detail = detail;
        DesiredStates = desiredStates;
        NegotiatedCapabilities = negotiatedCapabilities;
        PresencePollIntervalSeconds = presencePollIntervalSeconds;
    }

    public PresencePollOutcome Outcome { get; }
    public string Detail { get; }
    public IReadOnlyDictionary<Guid, DesiredTunnelIntent> DesiredStates { get; }
    public IReadOnlyList<string> NegotiatedCapabilities { get; }

    /// The cadence the server asked for on this answer. Null from a server that does not
    /// negotiate one; the caller keeps the interval it had.
    public int? PresencePollIntervalSeconds { get; }

    public bool RemoteStartGranted => NegotiatedCapabilities?.Contains("remote-start-v1", StringComparer.Ordinal) is true;

    public static PresencePollAnswer Failed(PresencePollOutcome outcome, string detail)
        => new(outcome, detail, Nothing, null, null);

    /// Read the server's reply (the transport did the waiting; this only does the decoding).
    public static PresencePollAnswer Read(TunnelFrame response, TunnelServerPayloadReader reader)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(reader);

        if (response.Type == TunnelFrameType.GoAway)
        {
            var code = reader.ReadGoAway(response.Payload).ErrorCode;
            // - quota-exceeded is an outcome of its own;
            // - an unsupported protocol version or an unknown capability is permanent: retrying
            //   the control just loses again.
            return Failed(code switch
            {
                StreamErrorCode.QuotaExceeded => PresencePollOutcome.QuotaExceeded,
                StreamErrorCode.UnsupportedProtocolVersion or StreamErrorCode.UnknownCapability
                    => PresencePollOutcome.PermanentlyRefused,
                _ => PresencePollOutcome.Refused,
            }, code.ToString());
        }

        var envelope = reader.ReadHandshakeResponse(response.Payload);
        if (envelope.DiscoveryErrorCode == DiscoveryErrorCode.PresencePollSlowDown)
            return new PresencePollAnswer(PresencePollOutcome.SlowDown, DiscoveryErrorCode.PresencePollSlowDown.ToString(), Nothing,
                envelope.NegotiatedCapabilities, envelope.PresencePollIntervalSeconds);

        return new PresencePollAnswer(PresencePollOutcome.Answered, null,
            ReadDesiredStates(envelope.DesiredTunnelStates), envelope.NegotiatedCapabilities, envelope.PresencePollIntervalSeconds);
    }

    /// <summary>
    /// The server's states, folded to one answer per tunnel. No listing decodes to an empty
    /// map; entries without a tunnel id are skipped. Two differing answers for one id cancel
    /// each other out rather than winning by list position.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, DesiredTunnelIntent> ReadDesiredStates(IReadOnlyList<DesiredTunnelState>? states)
    {
        if (states is null) return Nothing;

        var folded = new Dictionary<Guid, DesiredTunnelIntent>();
        var disagreed = new HashSet<Guid>();
        foreach (var state in states)
        {
            if (state is null || state.TunnelId == Guid.Empty) continue;

            var intent = new DesiredTunnelIntent(state.DesiredState, state.DesiredStateChangedAt);
            if (folded.TryGetValue(state.TunnelId, out var previous) && previous != intent)
                disagreed.Add(state.TunnelId);
            else
                folded[state.TunnelId] = intent;
        }

        foreach (var id in disagreed)
            folded.Remove(id);

        return folded;
    }
}

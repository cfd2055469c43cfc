/*
 * Builds the handshake payloads the client sends and decides which capability strings to advertise
 * from what the caller holds. Create fills a full binding handshake. It advertises a fixed pair
 * when a bind permit is present, and otherwise delegates to BindingCapabilities, which derives the
 * list from the replay credentials, the auto-tunnel instance id, the SSH key hash and the
 * readiness flags. The explicit-start, intent-poll and presence-poll builders return payloads with
 * no credentials. Each of those carries the contract version constant and a fixed capability list.
 */
using System;
using System.Collections.Generic;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore.Handshake;

/// <summary>
/// Builds handshake payloads ready to send once a transport is bound.
/// </summary>
internal static class HandshakePayloadFactory
{
    /// <summary>
    /// These strings go verbatim into SupportedCapabilities.
    /// </summary>
    private const string AutoTunnelCapability = "auto-tunnel-v1";
    private const string RestartReplacementCapability = "restart-v1";
    private const string ControlCapability = "control-v1";
    private const string ExplicitStartCapability = "explicit-start-v1";
    private const string PrivateSshCapability = "private-ssh-v1";
    private const string RemoteConfigCapability = "remote-config-v1";
    private const string RemoteStartCapability = "remote-start-v1";
    private const int ContractVersion = 2;

    public static HandshakePayload Create(
        string hardwareThumbprint,
        string? secretToken,
        SessionProtocol protocol,
        Guid? tunnelId = null,
        string? selectedLicenseId = null,
        bool forceReplace = false,
        int? contractVersion = null,
        string? requestedPrimaryHost = null,
        Guid? autoTunnelClientInstanceId = null,
        string? privateSshKeyHash = null,
        string? privateAccessBindPermit = null,
        Guid? machineId = null,
        bool managedConfigurationReady = false,
        bool controlReady = false,
        bool explicitManualStartReady = false)
    {
        // Unlike the poll builders, ContractVersion stays null here unless the caller passes one.
        // The selectedLicenseId argument fills SelectedLicenseSecret and counts as replay auth.
        // Remote-config readiness is passed down only when the caller's flag is set, the protocol
        // is YamuxClient or MultiplexJson, and tunnelId is present and non-empty.
        var payload = new HandshakePayload
        {
            HardwareThumbprint = hardwareThumbprint,
            SecretToken = secretToken,
            Protocol = protocol,
            TunnelId = tunnelId,
            SelectedLicenseSecret = selectedLicenseId,
            ForceReplace = forceReplace,
            ContractVersion = contractVersion,
            RequestedPrimaryHost = requestedPrimaryHost,
            ClientInstanceId = autoTunnelClientInstanceId,
        };
        // An authority-granted bind launch reconnects the tunnel's held
        // endpoint but must not open a config or remote record-lifecycle role.
        // A permit is never also replay auth, even if local settings linger.
        payload.SupportedCapabilities = privateAccessBindPermit is not null ? ["private-access-v2", RestartReplacementCapability]
            : BindingCapabilities(secretToken, selectedLicenseId, autoTunnelClientInstanceId, privateSshKeyHash,
                managedConfigurationReady && protocol is SessionProtocol.YamuxClient or SessionProtocol.MultiplexJson &&
                tunnelId is { } tid && tid != Guid.Empty,
                controlReady, explicitManualStartReady);
        // The SSH hash and the permit are copied even on the permit path, where they do not affect
        // the fixed capability list.
        payload.PrivateSshKeyHash = privateSshKeyHash;
        payload.PrivateAccessBindPermit = privateAccessBindPermit;
        payload.MachineId = machineId;
        // A fixed literal, set independently of ClientReleaseInfo.Version on the next line.
        payload.ClientVersion = "2.1.0";
        payload.ClientReleaseVersion = ClientReleaseInfo.Version;
        return payload;
    }

    internal static string[]? BindingCapabilities(string? secretToken, string? selectedLicenseId,
        Guid? autoTunnelClientInstanceId, string? privateSshKeyHash = null,
        bool managedConfigurationReady = false, bool controlReady = false,
        bool explicitManualStartReady = false)
    {
        // Either credential counts as replay auth; blank or whitespace-only values count as
        // absent.
        var hasReplayAuth = !string.IsNullOrWhiteSpace(secretToken) ||
                              !string.IsNullOrWhiteSpace(selectedLicenseId);
        // The capacity is only an initial size; the list grows if more than two capabilities
        // apply.
        var capabilities = new List<string>(2);
        if (autoTunnelClientInstanceId is not null)
        {
            capabilities.Add(AutoTunnelCapability);
        }

        // Restart, control and explicit start are advertised only with replay auth, so
        // controlReady alone with no token or license adds nothing.
        if (hasReplayAuth)
        {
            capabilities.Add(RestartReplacementCapability);
            if (controlReady)
            {
                capabilities.Add(ControlCapability);
            }

            if (explicitManualStartReady)
            {
                capabilities.Add(ExplicitStartCapability);
            }
        }

        if (privateSshKeyHash is not null)
        {
            capabilities.Add(PrivateSshCapability);
        }

        // For example, a token, a non-empty instance id, no SSH hash and managed configuration
        // ready give auto-tunnel-v1, restart-v1 and remote-config-v1, in the order they were
        // added.
        if (hasReplayAuth && managedConfigurationReady && autoTunnelClientInstanceId is { } clientInstanceId &&
            clientInstanceId != Guid.Empty && privateSshKeyHash is null)
        {
            capabilities.Add(RemoteConfigCapability);
        }

        // When nothing applies, null is returned rather than an empty array.
        return capabilities.Count > 0 ? [.. capabilities] : null;
    }

    /// <summary>
    /// The credential fields are left null; the embedded request carries the license secret, and
    /// only the explicit-start capability is offered.
    /// </summary>
    internal static HandshakePayload CreateExplicitStart(string hardwareThumbprint,
        SessionProtocol protocol, ExplicitStartRequest request) => new()
    {
        HardwareThumbprint = hardwareThumbprint, Protocol = protocol, SecretToken = null,
        SelectedLicenseSecret = null, TunnelId = null, ContractVersion = ContractVersion,
        SupportedCapabilities = [ExplicitStartCapability], ExplicitStart = request,
        ClientVersion = "2.1.0",
        ClientReleaseVersion = ClientReleaseInfo.Version
    };

    /// <summary>
    /// An intent-only poll: carries no secret and no tunnel reference, and
    /// advertises control and explicit start, so ForceReplace stays false.
    /// </summary>
    public static HandshakePayload CreateIntentPoll(string hardwareThumbprint, SessionProtocol protocol) => new()
    {
        HardwareThumbprint = hardwareThumbprint, SecretToken = null, SelectedLicenseSecret = null,
        Protocol = protocol, TunnelId = null, ForceReplace = false, ContractVersion = ContractVersion,
        SupportedCapabilities = [ControlCapability, ExplicitStartCapability],
        ClientVersion = "2.1.0",
        ClientReleaseVersion = ClientReleaseInfo.Version
    };

    /// <summary>
    /// A presence-only poll: carries no secret and no tunnel reference.
    /// MachineId identifies the host and the known tunnel ids list the
    /// tunnels it knows. Advertises control and remote start, so
    /// ForceReplace stays false.
    /// </summary>
    public static HandshakePayload CreatePresencePoll(string hardwareThumbprint, SessionProtocol protocol,
        Guid machineId, string machineName, Guid[] knownTunnelIds) => new()
    {
        HardwareThumbprint = hardwareThumbprint, SecretToken = null, SelectedLicenseSecret = null,
        Protocol = protocol, TunnelId = null, ForceReplace = false, ContractVersion = ContractVersion,
        SupportedCapabilities = [ControlCapability, RemoteStartCapability],
        MachineId = machineId, MachineName = machineName, KnownTunnelIds = knownTunnelIds,
        ClientVersion = "2.1.0",
        ClientReleaseVersion = ClientReleaseInfo.Version
    };
}

using Tunnel.ClientCore.Exceptions;
using Tunnel2.Contracts.Access;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore.Access;

/// <summary>
/// The account SSH service this registered machine serves (<c>xtunnel access serve</c>). Each handshake binds with a fresh
/// permit the cabinet grants for the machine's agent credential; the service is private, so a refusal ends the run
/// instead of falling back to a public tunnel or to licence selection.
/// </summary>
public sealed class AccountPrivateSshHost(AccessRegistration registration, AccessApiClient api)
{
    public Guid? MachineId => registration.MachineId;

    public Guid TunnelId => registration.TunnelId ?? Guid.Empty;

    public string Name => registration.Name;

    /// <summary>The tunnel options that serve <paramref name="registration"/> through its tunnel server.</summary>
    public static TunnelClientOptions Options(AccessRegistration registration, HttpClient http, bool monitor, bool insecure) =>
        new(registration.TunnelHost, registration.TunnelPort, registration.BackendHost, registration.BackendPort,
            Protocol: SessionProtocol.Tcp, Monitor: monitor, InsecureTls: insecure)
        {
            AccountPrivateSsh = new AccountPrivateSshHost(registration, new AccessApiClient(http, AccessApiClient.ValidateBaseUri(registration.CabinetUrl))),
        };

    /// <summary>
    /// Asks the cabinet for the permit this handshake binds with (<see cref="AccessOperation.AgentConnection"/>). The
    /// cabinet refusing the machine ends the run; an unreachable or busy cabinet is retried like any connection.
    /// </summary>
    public async Task<string?> BindPermitAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await api.AgentPermitAsync(new AccessAgentPermitRequest
            {
                MachineId = registration.MachineId,
                CredentialId = registration.CredentialId,
                CredentialSecret = registration.CredentialSecret,
                TunnelId = TunnelId,
            }, cancellationToken);
            return response.Permit;
        }
        catch (AccessApiException ex) when ((int)ex.StatusCode is >= 400 and < 500 and not 408 and not 429)
        {
            throw new ConfigurationException(
                $"The cabinet refused this machine (HTTP {(int)ex.StatusCode}{(ex.ErrorCode is null ? "" : ", " + ex.ErrorCode)}). Run xtunnel access register to enroll it again.", ex);
        }
    }

    /// <summary>
    /// The refusal of an account SSH handshake answered with GoAway, or <c>null</c> when the session is no account SSH
    /// service or the code is a held tunnel's retry, which the ordinary handling covers.
    /// </summary>
    public static ConfigurationException? HandshakeRefusal(bool accountPrivateSsh, GoAwayPayload goAway) =>
        !accountPrivateSsh || goAway.ErrorCode == StreamErrorCode.HeldTunnelPreempted
            ? null
            : Refused(goAway.ErrorCode.ToString());

    /// <summary>The refusal of an account SSH handshake whose response carries a discovery error, or <c>null</c>.</summary>
    public static ConfigurationException? HandshakeRefusal(bool accountPrivateSsh, SessionNegotiationResponseV2 response) =>
        !accountPrivateSsh || response.DiscoveryErrorCode is null or DiscoveryErrorCode.None
            ? null
            : Refused(response.DiscoveryErrorCode.ToString()!);

    private static ConfigurationException Refused(string code) =>
        new($"Account SSH was refused by the server ({code}); public fallback is disabled. Run xtunnel access register if it continues.");
}

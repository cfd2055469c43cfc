using Tunnel.ClientCore;
using Tunnel.ClientCore.Handshake;
using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// Asks the tunnel server which licences are bound to this computer: the licence-discovery handshake (no licence
/// named) that the tunnel client itself opens with, sent on its own control-plane connection and closed again.
/// </summary>
internal sealed class LicenseResolver
{
    private readonly TunnelClientOptions _options;

    public LicenseResolver(TunnelClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>The licences the server offers this computer; null when the server refused the discovery.</summary>
    public async Task<List<LicenseEndpointInfo>?> GetAvailableLicensesAsync(CancellationToken ct)
    {
        var payload = HandshakePayloadFactory.Create(
            HardwareThumbprintProvider.GetThumbprint(),
            _options.SecretToken,
            _options.Protocol,
            null,
            null,
            false,
            2,
            null,
            null,
            null);
        var response = await ControlPlaneConnectionFactory.ExchangeHandshakeAsync(_options, payload, ct);
        if (response.Type == TunnelFrameType.GoAway)
        {
            return null;
        }

        var negotiation = new TunnelServerPayloadReader(null).ReadHandshakeResponse(response.Payload);
        return negotiation.AvailableLicenses;
    }
}

// Stand-in for the tunnel server. Its licence role is a licence server, and this stand-in always refuses:
//  * control plane (TLS -> MultiplexingStream v3 -> channel "ctl" -> mux envelopes, as ControlPlaneConnectionFactory
//    speaks it): a handshake that names a licence (key, selected licence or account bind permit) is refused with
//    DiscoveryErrorCode.LicenseNotActive and the licence listed as inactive; a discovery handshake finds no licence
//    (DiscoveryErrorCode.NoLicenseKey, no AvailableLicenses);
//  * HTTP API: /api/v1/client/register and /register/force refuse every key; /api/v1/auth/config names the sign-in
//    stand-in; /health/live answers.
// It makes no key and accepts none.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nerdbank.Streams;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Client.Common;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.Stubs;

public sealed class TunnelServerStandIn(
    X509Certificate2 certificate,
    int controlPort = TunnelServerStandIn.DefaultControlPort,
    int apiPort = TunnelServerStandIn.DefaultApiPort,
    string? authority = null,
    SignInStandIn? signIn = null) : IAsyncDisposable
{
    public const int DefaultControlPort = 12006;
    public const int DefaultApiPort = 12005;
    public const string RefusedRegistration = "LicenseNotFound";

    private readonly CancellationTokenSource _stopping = new();
    private TcpListener? _listener;
    private WebApplication? _api;

    public int ControlPort { get; private set; } = controlPort;
    public int ApiPort { get; private set; } = apiPort;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _listener = new TcpListener(IPAddress.Loopback, ControlPort);
        _listener.Start();
        ControlPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync, CancellationToken.None);

        var api = StandInWebHost.Create(ApiPort);
        api.MapPost("/api/v1/client/register", (RegisterClientRequest request) => Refuse());
        api.MapPost("/api/v1/client/register/force", (HttpRequest http, RegisterClientRequest request) =>
            signIn?.Authenticate(http) is null
                ? Results.Json(new Dictionary<string, string> { ["error"] = "invalid_token" }, statusCode: 401)
                : Refuse());
        api.MapGet("/api/v1/auth/config", () => Results.Json(new AuthConfigResponse
        {
            Authority = authority ?? signIn?.Authority ?? string.Empty,
            ClientId = "xtunnel-cli"
        }));
        api.MapGet("/health/live", () => Results.Text("Healthy"));
        await api.StartAsync(cancellationToken);
        _api = api;
        ApiPort = StandInWebHost.BoundPort(api);
    }

    /// <summary>The answer to a handshake: never a usable licence.</summary>
    public static SessionNegotiationResponseV2 Refusal(HandshakePayload handshake)
    {
        var named = handshake.SelectedLicenseSecret ?? handshake.SecretToken ?? handshake.PrivateAccessBindPermit;
        if (string.IsNullOrEmpty(named))
        {
            return new SessionNegotiationResponseV2
            {
                DiscoveryErrorCode = DiscoveryErrorCode.NoLicenseKey,
                DiscoveryErrorMessage = "No licence is registered for this computer.",
                AvailableLicenses = [],
                RejectedLicenses = []
            };
        }

        return new SessionNegotiationResponseV2
        {
            DiscoveryErrorCode = DiscoveryErrorCode.LicenseNotActive,
            DiscoveryErrorMessage = "The licence is not active on this server.",
            RejectedLicenses =
            [
                new RejectedLicense
                {
                    LicenseKey = named,
                    Endpoint = "127.0.0.1",
                    Reason = LicenseUnavailabilityReason.LicenseInactive,
                    ReasonMessage = "This server holds no active licence."
                }
            ]
        };
    }

    private static IResult Refuse() => Results.Json(new RegisterClientResponse
    {
        Success = false,
        Message = RefusedRegistration,
        Tier = null
    });

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client), CancellationToken.None);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            await using var mux = MultiplexingStream.Create(tls, MuxDefaults.CreateMultiplexingOptions());
            var channel = await mux.AcceptChannelAsync(MuxDefaults.ControlChannelName, _stopping.Token);
            var control = channel.AsStream();
            while (await MuxEnvelopeIo.ReadAsync(control, _stopping.Token) is { } envelope)
            {
                var frame = MuxFrameBridge.ToFrame(envelope);
                if (frame.Type != TunnelFrameType.Handshake)
                {
                    continue;
                }

                var handshake = JsonSerializer.Deserialize<HandshakePayload>(frame.Payload, JsonOptions.Default) ?? new HandshakePayload();
                var reply = new TunnelFrame
                {
                    Type = TunnelFrameType.Handshake,
                    SessionId = Guid.Empty,
                    StreamId = frame.StreamId,
                    Payload = JsonSerializer.SerializeToUtf8Bytes(Refusal(handshake), JsonOptions.Default)
                };
                await MuxEnvelopeIo.WriteAsync(control, MuxFrameBridge.ToEnvelope(reply), _stopping.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or JsonException
                                       or InvalidDataException or System.Security.Authentication.AuthenticationException)
        {
            // The client went away or spoke something else; the connection just ends.
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        _listener?.Stop();
        if (_api is not null)
        {
            await _api.DisposeAsync();
        }
    }
}

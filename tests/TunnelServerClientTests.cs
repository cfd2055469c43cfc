using System.Text;
using System.Text.Json;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;
using Xunit;

namespace Tunnel.Tests;

public class TunnelServerClientTests
{
    private static TunnelFrame OverMux(TunnelFrame frame) => MuxFrameBridge.ToFrame(MuxFrameBridge.ToEnvelope(frame));

    [Fact]
    public void A_handshake_and_its_negotiation_answer_round_trip_over_the_mux()
    {
        var tunnelId = Guid.NewGuid();
        var handshake = new HandshakePayload
        {
            HardwareThumbprint = "hw",
            Protocol = SessionProtocol.PlainTcp,
            TunnelId = tunnelId,
            ContractVersion = 2,
            SupportedCapabilities = ["restart-v1"],
            ClientVersion = "2.1.0"
        };

        var sent = OverMux(new TunnelServerPayloadWriter().CreateHandshakeFrame(handshake, Guid.Empty, Guid.NewGuid()));

        Assert.Equal(TunnelFrameType.Handshake, sent.Type);
        var received = JsonSerializer.Deserialize<HandshakePayload>(sent.Payload, JsonOptions.Default)!;
        Assert.Equal((SessionProtocol.Tcp, (Guid?)tunnelId, (int?)2, "2.1.0"),
            (received.Protocol, received.TunnelId, received.ContractVersion, received.ClientVersion));
        Assert.Equal(["restart-v1"], received.SupportedCapabilities!);

        var sessionId = Guid.NewGuid();
        var answer = new SessionNegotiationResponseV2
        {
            TunnelMetadata = new TunnelMetadata
            {
                TunnelId = tunnelId, SessionId = sessionId, Protocol = SessionProtocol.Http,
                Aliases = [new TunnelAlias { Type = SessionProtocol.Http, Value = "a.example" }]
            },
            PublicUrl = "https://a.example",
            Transport = TransportType.Tls,
            DiscoveryErrorCode = DiscoveryErrorCode.None,
            DesiredTunnelStates = [new DesiredTunnelState { TunnelId = tunnelId, DesiredState = "running" }]
        };
        var reply = OverMux(new TunnelFrame
        {
            Type = TunnelFrameType.Hello,
            SessionId = sessionId,
            Payload = JsonSerializer.SerializeToUtf8Bytes(answer, JsonOptions.Default)
        });

        var read = new TunnelServerPayloadReader().ReadHandshakeResponse(reply.Payload);
        Assert.Equal((tunnelId, sessionId), (read.TunnelMetadata!.TunnelId, read.TunnelMetadata.SessionId));
        Assert.Equal("https://a.example", read.TunnelMetadata.GetPrimaryHttpAlias()!.ToDisplayString());
        Assert.Equal((TransportType.Tls, (DiscoveryErrorCode?)DiscoveryErrorCode.None), (read.Transport, read.DiscoveryErrorCode));
        Assert.Equal("running", Assert.Single(read.DesiredTunnelStates!).DesiredState);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Tunnel limit reached")]
    public void An_empty_or_unreadable_handshake_answer_is_a_refusal(string payload)
        => Assert.Throws<InvalidOperationException>(() => new TunnelServerPayloadReader().ReadHandshakeResponse(Encoding.UTF8.GetBytes(payload)));

    [Theory]
    [InlineData("""{"ErrorCode":"HeldTunnelRetry","DebugData":"held"}""", StreamErrorCode.HeldTunnelPreempted)]
    [InlineData("""{"errorCode":4}""", StreamErrorCode.TunnelLimitReached)]
    public void GoAway_codes_read_under_any_of_their_names_or_numbers(string payload, StreamErrorCode expected)
        => Assert.Equal(expected, new TunnelServerPayloadReader().ReadGoAway(Encoding.UTF8.GetBytes(payload)).ErrorCode);

    [Theory]
    [InlineData("""{"DiscoveryErrorCode":"LicenseKeyRequired","AvailableLicenses":[{"LicenseId":"lic-1","TunnelStatus":"Ready"}]}""")]
    [InlineData("""{"discoveryErrorCode":1,"availableLicenses":[{"licenseId":"lic-1","tunnelStatus":0}]}""")]
    public void Discovery_reads_error_codes_and_licences_by_name_or_number(string payload)
    {
        var result = new TunnelServerPayloadReader().ReadDiscoveryResponseV2(Encoding.UTF8.GetBytes(payload));

        Assert.Equal(DiscoveryErrorCode.NoLicenseKey, result.DiscoveryErrorCode);
        var licence = Assert.Single(result.AvailableLicenses);
        Assert.Equal(("lic-1", TunnelStatus.Free), (licence.LicenseId, licence.TunnelStatus));
    }

    [Theory]
    [InlineData("""{"HttpRequestBase64":"R0VUIC8gSFRUUC8xLjENCg0K","ProxyType":"http"}""", true)]
    [InlineData("GET / HTTP/1.1", false)]
    [InlineData("", false)]
    public void A_stream_open_payload_is_read_as_an_HTTP_request_only_when_it_is_one(string payload, bool readable)
    {
        var ok = new TunnelServerPayloadReader().TryReadPayload(Encoding.UTF8.GetBytes(payload), out var request);

        Assert.Equal(readable, ok);
        Assert.Equal(readable ? "R0VUIC8gSFRUUC8xLjENCg0K" : null, request?.HttpRequestBase64);
    }
}

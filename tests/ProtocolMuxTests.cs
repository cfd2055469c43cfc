using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using Nerdbank.Streams;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Xunit;

namespace Tunnel.Tests;

public class ProtocolMuxTests
{
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    [Fact]
    public async Task Frames_and_chunks_cross_the_mux_wire_and_come_back()
    {
        var ct = Timeout();
        var session = Guid.NewGuid();
        var stream = Guid.NewGuid();
        var hello = new TunnelFrame
        {
            Type = TunnelFrameType.Handshake,
            SessionId = session,
            StreamId = stream,
            Payload = Encoding.UTF8.GetBytes("""{"A":1,"B":"x"}"""),
            Metadata = new() { ["trace"] = "t1" }
        };
        var data = new TunnelFrame { Type = TunnelFrameType.DataResponseStream, SessionId = session, StreamId = stream, Payload = [0xFF, 0x00, 0x7B] };
        var empty = new TunnelFrame { Type = TunnelFrameType.Pong, SessionId = session };

        var wire = new MemoryStream();
        foreach (var frame in new[] { hello, data, empty })
        {
            await MuxEnvelopeIo.WriteAsync(wire, MuxFrameBridge.ToEnvelope(frame), ct);
        }

        await MuxChunkIo.WriteDataAsync(wire, new byte[] { 1, 2, 3 }, ct);
        await MuxChunkIo.WriteEndAsync(wire, ct);
        await MuxChunkIo.WriteAbortAsync(wire, ct);
        wire.Position = 0;

        // A JSON-bodied frame travels as a MessagePack map, not as JSON text.
        var helloEnvelope = (await MuxEnvelopeIo.ReadAsync(wire, ct))!;
        Assert.NotEqual(hello.Payload, helloEnvelope.Body);
        var helloBack = MuxFrameBridge.ToFrame(helloEnvelope);
        Assert.Equal((TunnelFrameType.Hello, session, stream, 2), (helloBack.Type, helloBack.SessionId, helloBack.StreamId, helloBack.ProtocolVersion));
        Assert.Equal("""{"A":1,"B":"x"}""", Encoding.UTF8.GetString(helloBack.Payload));
        Assert.Equal("t1", helloBack.Metadata!["trace"]);

        var dataBack = MuxFrameBridge.ToFrame((await MuxEnvelopeIo.ReadAsync(wire, ct))!);
        Assert.Equal(data.Payload, dataBack.Payload);
        Assert.Equal(3, dataBack.PayloadLength);

        var emptyEnvelope = (await MuxEnvelopeIo.ReadAsync(wire, ct))!;
        Assert.Null(emptyEnvelope.Body);
        Assert.Empty(MuxFrameBridge.ToFrame(emptyEnvelope).Payload);

        var chunk = await MuxChunkIo.ReadAsync(wire, ct);
        Assert.Equal(MuxChunkKind.Data, chunk.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, chunk.Data);
        Assert.Equal(MuxChunkKind.End, (await MuxChunkIo.ReadAsync(wire, ct)).Kind);
        Assert.Equal(MuxChunkKind.Abort, (await MuxChunkIo.ReadAsync(wire, ct)).Kind);
        // A channel that ends mid-stream reads as an abort; an ended envelope stream as null.
        Assert.Equal(MuxChunkKind.Abort, (await MuxChunkIo.ReadAsync(wire, ct)).Kind);
        Assert.Null(await MuxEnvelopeIo.ReadAsync(wire, ct));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(true, MuxEnvelopeIo.MaxEnvelopeBytes + 1)]
    [InlineData(false, -2)]
    [InlineData(false, MuxChunkIo.MaxChunkBytes + 1)]
    public async Task Out_of_range_length_prefixes_are_refused(bool envelope, int length)
    {
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
        var wire = new MemoryStream(prefix);

        await Assert.ThrowsAsync<InvalidDataException>(async () =>
        {
            if (envelope) await MuxEnvelopeIo.ReadAsync(wire, Timeout());
            else await MuxChunkIo.ReadAsync(wire, Timeout());
        });
    }

    [Fact]
    public void A_JSON_bodied_frame_with_text_that_is_not_JSON_cannot_be_sent()
    {
        var frame = new TunnelFrame { Type = TunnelFrameType.Error, Payload = Encoding.UTF8.GetBytes("Limit exceeded") };

        Assert.ThrowsAny<Exception>(() => MuxFrameBridge.ToEnvelope(frame));
        // The plain-text error frame travels as raw bytes.
        var text = new TunnelFrame { Type = TunnelFrameType.ErrorStream, Payload = frame.Payload };
        Assert.Equal(frame.Payload, MuxFrameBridge.ToEnvelope(text).Body);
    }

    private static (WebSocket Client, WebSocket Relay) WebSocketPair()
    {
        var (a, b) = FullDuplexStream.CreatePair();
        return (WebSocket.CreateFromStream(a, isServer: false, subProtocol: null, keepAliveInterval: TimeSpan.Zero),
            WebSocket.CreateFromStream(b, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.Zero));
    }

    private static async Task<byte[]> ReceiveMessageAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var length = 0;
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), ct);
            length += result.Count;
        } while (!result.EndOfMessage);
        return buffer[..length];
    }

    [Fact]
    public async Task SshWebSocketStream_carries_data_and_end_of_stream_both_ways()
    {
        var ct = Timeout();
        var (client, relay) = WebSocketPair();
        var ssh = new SshWebSocketStream(client);

        var outbound = Enumerable.Range(0, 20_000).Select(i => (byte)i).ToArray();
        var write = ssh.WriteAsync(outbound, ct).AsTask();
        var first = await ReceiveMessageAsync(relay, ct);
        var second = await ReceiveMessageAsync(relay, ct);
        await write;
        Assert.Equal(16 * 1024 + 1, first.Length);
        Assert.Equal((byte)0, first[0]);
        Assert.Equal((byte)0, second[0]);
        Assert.Equal(outbound, first[1..].Concat(second[1..]).ToArray());

        await ssh.CompleteWritesAsync(ct);
        Assert.Equal(new byte[] { 1 }, await ReceiveMessageAsync(relay, ct));
        await Assert.ThrowsAsync<IOException>(() => ssh.WriteAsync(new byte[] { 9 }, ct).AsTask());

        await relay.SendAsync(new byte[] { 0, (byte)'h', (byte)'i' }, WebSocketMessageType.Binary, true, ct);
        await relay.SendAsync(new byte[] { 1 }, WebSocketMessageType.Binary, true, ct);
        var inbound = new byte[8];
        Assert.Equal(1, await ssh.ReadAsync(inbound.AsMemory(0, 1), ct));
        Assert.Equal(1, await ssh.ReadAsync(inbound.AsMemory(1, 7), ct));
        Assert.Equal("hi", Encoding.ASCII.GetString(inbound, 0, 2));
        Assert.Equal(0, await ssh.ReadAsync(inbound, ct));
    }

    public static TheoryData<byte[], WebSocketMessageType> BadRelayMessages => new()
    {
        { new byte[16 * 1024 + 2], WebSocketMessageType.Binary },
        { new byte[] { 0 }, WebSocketMessageType.Binary },
        { new byte[] { 2, 7 }, WebSocketMessageType.Binary },
        { new byte[] { 0, 7 }, WebSocketMessageType.Text },
    };

    [Theory]
    [MemberData(nameof(BadRelayMessages))]
    public async Task SshWebSocketStream_refuses_oversize_empty_unknown_and_text_messages(byte[] message, WebSocketMessageType type)
    {
        var ct = Timeout();
        var (client, relay) = WebSocketPair();
        var ssh = new SshWebSocketStream(client);

        await relay.SendAsync(message, type, true, ct);

        await Assert.ThrowsAsync<IOException>(() => ssh.ReadAsync(new byte[32 * 1024], ct).AsTask());
    }

    [Fact]
    public async Task SshWebSocketStream_treats_a_relay_close_as_an_error()
    {
        var ct = Timeout();
        var (client, relay) = WebSocketPair();
        var ssh = new SshWebSocketStream(client);

        var close = relay.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);

        await Assert.ThrowsAsync<IOException>(() => ssh.ReadAsync(new byte[16], ct).AsTask());
        await close;
    }

    [Theory]
    [InlineData("""["other","private-ssh-v1"]""", true)]
    [InlineData("""["PRIVATE-SSH-V1"]""", false)]
    [InlineData("""{"NegotiatedCapabilities":["private-ssh-v1"]}""", false)]
    [InlineData("not json", false)]
    [InlineData("", false)]
    public void Private_ssh_is_acknowledged_only_by_an_exact_capability_list(string payload, bool acknowledged)
        => Assert.Equal(acknowledged, PrivateSshAuthentication.IsAcknowledged(Encoding.UTF8.GetBytes(payload)));

    [Fact]
    public void Private_ssh_acknowledgement_over_1_KiB_is_refused()
    {
        var padded = "[\"private-ssh-v1\"" + new string(' ', 1024) + "]";
        Assert.False(PrivateSshAuthentication.IsAcknowledged(Encoding.UTF8.GetBytes(padded)));
    }

    [Theory]
    [InlineData("""{"retryable":true}""", true)]
    [InlineData("""{"retryable":"true"}""", false)]
    [InlineData("""{"Retryable":true}""", false)]
    [InlineData("""[true]""", false)]
    [InlineData("refused", false)]
    public void Only_a_literal_retryable_true_keeps_a_private_refusal_retryable(string payload, bool retryable)
        => Assert.Equal(retryable, PrivateSshAuthentication.IsRetryableRefusal(Encoding.UTF8.GetBytes(payload)));
}

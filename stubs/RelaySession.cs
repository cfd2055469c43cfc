// Stand-in for the relay's record of one tunnel session, the state a tunnel server hands the relay once a handshake
// has passed the licence check. Tests create it with RelayStandIn.AddSession (the stand-in tunnel server never does),
// then drive the client's uplink against it. While the client's mux uplink is attached it carries the control channel
// and the per-stream channels the relay opens.
using System.Threading.Channels;
using Nerdbank.Streams;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

namespace Tunnel.Stubs;

public sealed class RelaySession
{
    private readonly SemaphoreSlim _controlWrite = new(1, 1);
    private readonly TaskCompletionSource<UplinkAuthPayload> _attached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Channel<TunnelFrame> _controlFrames = Channel.CreateUnbounded<TunnelFrame>();
    private MultiplexingStream? _mux;
    private Stream? _control;

    internal RelaySession(Guid sessionId, Guid tunnelId, SessionProtocol protocol, string token, string? privateSshKeyHash, bool accountSsh)
    {
        SessionId = sessionId;
        TunnelId = tunnelId;
        Protocol = protocol;
        Token = token;
        PrivateSshKeyHash = privateSshKeyHash;
        AccountSsh = accountSsh;
    }

    public Guid SessionId { get; }
    public Guid TunnelId { get; }
    public SessionProtocol Protocol { get; }

    /// <summary>The uplink token the bootstrap hands out and UplinkAuth must carry.</summary>
    public string Token { get; }

    /// <summary>Private SSH: SHA-256 (lower hex) of the access file's key, which the SSH relay accepts as bearer.</summary>
    public string? PrivateSshKeyHash { get; }

    /// <summary>Account SSH: the uplink must ask for private-access-v2.</summary>
    public bool AccountSsh { get; }

    /// <summary>Host name public HTTP requests are routed by.</summary>
    public string PublicHost => TunnelId.ToString("N")[..12] + ".localhost";

    /// <summary>http://host:port of an HTTP session.</summary>
    public string? PublicUrl { get; internal set; }

    /// <summary>The public TCP port of a TCP session.</summary>
    public int? PublicTcpPort { get; internal set; }

    public bool IsOnline => _mux is not null;

    /// <summary>Completes with the client's auth payload once its uplink has authenticated.</summary>
    public Task<UplinkAuthPayload> Attached => _attached.Task;

    /// <summary>The frames the client sends on the control channel (acks, control answers, ...), heartbeats aside.</summary>
    public ChannelReader<TunnelFrame> ControlFrames => _controlFrames.Reader;

    /// <summary>Sends a control frame to the client (GoAway, ReconnectRequest, ControlPlane, WindowUpdate, ...).</summary>
    public async Task SendControlAsync(TunnelFrame frame, CancellationToken cancellationToken = default)
    {
        var control = _control ?? throw new InvalidOperationException("The client's uplink is not attached.");
        await _controlWrite.WaitAsync(cancellationToken);
        try
        {
            await MuxEnvelopeIo.WriteAsync(control, MuxFrameBridge.ToEnvelope(frame), cancellationToken);
        }
        finally
        {
            _controlWrite.Release();
        }
    }

    /// <summary>Drops the client's uplink, as a relay restart or a broken network would.</summary>
    public ValueTask DropUplinkAsync() => _mux?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>Offers a stream channel to the client and writes its OPEN envelope.</summary>
    internal async Task<Stream> OpenStreamAsync(byte[] openPayload, CancellationToken cancellationToken)
    {
        var mux = _mux ?? throw new InvalidOperationException("The client's uplink is not attached.");
        using var offer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        offer.CancelAfter(TimeSpan.FromSeconds(30)); // a client that never accepts the stream does not hold the caller forever
        var channel = await mux.OfferChannelAsync(MuxDefaults.StreamChannelName, offer.Token);
        var stream = channel.AsStream();
        await MuxEnvelopeIo.WriteAsync(stream, MuxFrameBridge.ToEnvelope(new TunnelFrame
        {
            Type = TunnelFrameType.OpenRequestStream,
            SessionId = SessionId,
            StreamId = Guid.NewGuid(),
            Payload = openPayload
        }), cancellationToken);
        return stream;
    }

    internal void Attach(MultiplexingStream mux, Stream control, UplinkAuthPayload auth)
    {
        _mux = mux;
        _control = control;
        _attached.TrySetResult(auth);
    }

    internal void Detach(MultiplexingStream mux)
    {
        if (ReferenceEquals(_mux, mux))
        {
            _mux = null;
            _control = null;
        }
    }

    internal void Received(TunnelFrame frame) => _controlFrames.Writer.TryWrite(frame);
}

using System.Collections.Concurrent;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Transport;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Xunit;

namespace Tunnel.Tests;

public sealed class TunnelClientTests
{
    /// <summary>
    /// A stop pushed on the control plane of a handshaken session reaches the supervisor, ends the
    /// supervised session, and is answered with an ack and a status report for that command; a stop
    /// addressed to another tunnel is answered as rejected and leaves the session running.
    /// </summary>
    [Theory]
    [InlineData(true, "applied", "stopped")]
    [InlineData(false, "rejected", "running")]
    public async Task ControlStopIsAnsweredAndStopsOnlyItsOwnSession(bool ownTunnel, string result, string state)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var tunnelId = Guid.NewGuid();
        var bus = new EventBus();
        var sessionEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var runner = new TunnelRunner("edge", async ct =>
        {
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { sessionEnded.TrySetResult(); }
        }, DefaultRetryPolicy.ShouldRetry, openTunnelScope: false);
        await using var supervisor = new TunnelSupervisor([runner]);
        using var dispatcher = new TunnelControlDispatcher(supervisor, "edge", bus);
        var supervising = supervisor.RunAsync(timeout.Token);

        using var client = new TunnelClient(
            new TunnelClientOptions("127.0.0.1", 1, "127.0.0.1", 2) { RequestedTunnelId = tunnelId },
            eventBus: bus);
        var pool = new RecordingPool();
        var sessionId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var stop = new ControlEnvelope
        {
            V = 1, Op = "stop", CommandId = Guid.NewGuid(), TunnelId = ownTunnel ? tunnelId : Guid.NewGuid(),
            LicenseId = Guid.NewGuid(), IssuedBy = "dashboard", IssuedAtUtc = now, DeadlineUtc = now.AddSeconds(30),
            Reason = "operator",
        };

        await client.HandleFrameAsync(TunnelFrameFactory.CreateTunnelControlFrame(sessionId, stop), pool, null,
            new ConcurrentDictionary<Guid, StreamState>(), sessionId, null!, timeout.Token);

        if (ownTunnel)
        {
            await sessionEnded.Task.WaitAsync(timeout.Token);
            await supervising.WaitAsync(timeout.Token);
        }
        else
        {
            Assert.False(sessionEnded.Task.IsCompleted);
            Assert.Equal("running", supervisor.ReportedStateOf("edge"));
        }
        var answers = pool.Sent.Select(frame => frame.TryReadControlEnvelope(out var answer) ? answer! : null).ToList();
        Assert.Equal(["ack", "status-report"], answers.Select(answer => answer?.Op));
        Assert.All(answers, answer =>
        {
            Assert.Equal(stop.CommandId, answer!.CommandId);
            Assert.Equal(result, answer.Result);
            Assert.Equal(state, answer.DesiredState);
        });
    }

    /// <summary>
    /// A stream the relay closes gives its slot back: with room for one stream, a second stream opened after
    /// the first one's CLOSE is served rather than refused as over the limit.
    /// </summary>
    [Fact]
    public async Task ClosedStreamFreesItsSlotForTheNextStream()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var client = new TunnelClient(new TunnelClientOptions("127.0.0.1", 1, "127.0.0.1", 2),
            new SessionLimits { MaxConcurrentStreams = 1, MaxFrameSizeBytes = 1024, EnableLimitEnforcement = true,
                ViolationAction = LimitViolationAction.RejectNew });
        var pool = new RecordingPool();
        var sessionId = Guid.NewGuid();
        client.StartBackendWorkers(timeout.Token);
        var loop = client.ProcessFramesLoopAsync(pool, sessionId, null, null!, timeout.Token);

        foreach (var streamId in new[] { Guid.NewGuid(), Guid.NewGuid() })
        {
            client.OnFrameReceivedFromPool(new TunnelFrame
                { Type = TunnelFrameType.DataRequestStream, SessionId = sessionId, StreamId = streamId, Payload = [] });
            client.OnFrameReceivedFromPool(new TunnelFrame
                { Type = TunnelFrameType.CloseRequestStream, SessionId = sessionId, StreamId = streamId, Payload = [] });
            while (!pool.Sent.Any(frame => frame.StreamId == streamId)) await Task.Delay(20, timeout.Token);
            Assert.Equal(TunnelFrameType.ResponseOpenStream, pool.Sent.First(frame => frame.StreamId == streamId).Type);
        }
        await timeout.CancelAsync();
        await loop;
    }

    /// <summary>
    /// A frame over the size limit under TerminateSession ends the session's frame loop; a pool connection
    /// failing after that (or after a reconnect request) is taken quietly, as is a second one.
    /// </summary>
    [Theory]
    [InlineData(TunnelFrameType.DataRequestStream)]
    [InlineData(TunnelFrameType.ReconnectRequest)]
    public async Task SessionEndsOnTerminatingLimitOrReconnectAndLaterPoolFailuresAreQuiet(TunnelFrameType type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var client = new TunnelClient(new TunnelClientOptions("127.0.0.1", 1, "127.0.0.1", 2),
            new SessionLimits { MaxConcurrentStreams = 10, MaxFrameSizeBytes = 4, EnableLimitEnforcement = true,
                ViolationAction = LimitViolationAction.TerminateSession });
        var sessionId = Guid.NewGuid();
        var loop = client.ProcessFramesLoopAsync(new RecordingPool(), sessionId, null, null!, timeout.Token);

        client.OnFrameReceivedFromPool(new TunnelFrame
            { Type = type, SessionId = sessionId, StreamId = Guid.NewGuid(), Payload = "hello"u8.ToArray() });
        await loop.WaitAsync(TimeSpan.FromSeconds(10), timeout.Token);

        client.OnConnectionFailedFromPool(0, new IOException("reset"));
        client.OnConnectionFailedFromPool(1, new IOException("reset"));
    }

    private sealed class RecordingPool : IConnectionPool
    {
        public ConcurrentQueue<TunnelFrame> Sent { get; } = new();
        public int PoolSize => 1;
        public int AliveConnectionCount => 1;
        public event Action<TunnelFrame>? FrameReceived { add { } remove { } }
        public event Action<int, Exception>? ConnectionFailed { add { } remove { } }

        public Task<bool> ConnectAllAsync(string host, int port, bool useTls, Guid sessionId, string token,
            string publicHost, Guid tunnelId, SessionProtocol protocol, string hardwareThumbprint, int? publicTcpPort,
            IReadOnlyList<string> ipAllowCidrs, CancellationToken cancellationToken) => Task.FromResult(true);

        public Task StartAllLoopsAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task SendFrameAsync(Guid streamId, TunnelFrame frame, CancellationToken cancellationToken)
        {
            Sent.Enqueue(frame);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

using System.Collections.Concurrent;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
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

using System.Net.Sockets;
using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Observability;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Transport;
using Xunit;

namespace Tunnel.Tests;

public class RuntimeTests
{
    [Fact]
    public void LimitEnforcerRefusesStreamsPastTheLimitAndOversizedFrames()
    {
        var enforcer = new LimitEnforcer(new SessionLimits { MaxConcurrentStreams = 1, MaxFrameSizeBytes = 10 });
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();

        Assert.True(enforcer.CanCreateStream(first).IsAllowed);
        var refused = enforcer.CanCreateStream(second);
        Assert.False(refused.IsAllowed);
        Assert.NotNull(refused.Reason);

        enforcer.RecordStreamClosed(first);
        Assert.True(enforcer.CanCreateStream(second).IsAllowed);

        Assert.True(enforcer.CanSendFrame(second, 10).IsAllowed);
        Assert.False(enforcer.CanSendFrame(second, 11).IsAllowed);
    }

    [Fact]
    public void StreamFlowControlGrantsWindowUpdatesInBatchesAndRefusesOverruns()
    {
        var state = new StreamState(Guid.NewGuid());
        var window = state.FlowController.GetReceiveWindow();
        var quarter = window / 4;

        state.FlowController.OnDataReceived(quarter);
        Assert.Equal(0, state.FlowController.OnDataConsumed(quarter));
        state.FlowController.OnDataReceived(quarter);
        Assert.Equal(2 * quarter, state.FlowController.OnDataConsumed(quarter));
        Assert.Equal(window, state.FlowController.GetReceiveWindow());

        state.FlowController.OnDataReceived(window);
        Assert.False(state.FlowController.CanReceive(1));

        var send = state.SendController.GetSendWindow();
        state.SendController.OnWindowUpdate(100);
        Assert.Equal(send + 100, state.SendController.GetSendWindow());
    }

    [Fact]
    public async Task CircuitBreakerOpensAfterItsThresholdAndRejectsWithoutCalling()
    {
        var breaker = new CircuitBreaker(new CircuitBreakerConfig
        {
            FailureThreshold = 2,
            OpenDuration = TimeSpan.FromMinutes(1),
            HalfOpenMaxRequests = 1,
            OperationTimeout = TimeSpan.FromSeconds(5)
        }, "test");

        for (var i = 0; i < 2; i++)
        {
            await Assert.ThrowsAsync<IOException>(() => breaker.ExecuteAsync(() => throw new IOException("backend down")));
        }

        Assert.Equal(CircuitState.Open, breaker.State);
        var called = false;
        await Assert.ThrowsAsync<CircuitBreakerOpenException>(() => breaker.ExecuteAsync(() =>
        {
            called = true;
            return Task.CompletedTask;
        }));
        Assert.False(called);
    }

    [Fact]
    public async Task CircuitBreakerCutsOffAndCountsACallPastItsOperationTimeout()
    {
        var breaker = new CircuitBreaker(new CircuitBreakerConfig
        {
            FailureThreshold = 1,
            OpenDuration = TimeSpan.FromMinutes(1),
            HalfOpenMaxRequests = 1,
            OperationTimeout = TimeSpan.FromMilliseconds(100)
        }, "test");

        var call = breaker.ExecuteAsync(() => new TaskCompletionSource().Task);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(CircuitState.Open, breaker.State);
    }

    [Fact]
    public async Task WorkReplacementEndedBeforeItsActivationIsDecidedStillResolvesTheActivation()
    {
        await using var runner = new TunnelRunner("web", ct => Task.Delay(Timeout.Infinite, ct), _ => true);
        using var supervisor = new CancellationTokenSource();
        runner.Start(supervisor.Token);
        using var host = new CancellationTokenSource();
        var operation = runner.PrepareWorkReplacement(Guid.NewGuid(), runner.RunId, "r2",
            ct => Task.Delay(Timeout.Infinite, ct), host.Token, TimeSpan.FromSeconds(5), () => { }).Operation!;

        await host.CancelAsync();
        Assert.Equal(TunnelWorkReplacementOutcome.HostStopping, await operation.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(await operation.Activation.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(operation.BeginDrain());
        await supervisor.CancelAsync();
    }

    [Fact]
    public void EventBusKeepsEveryHandlerWhenSubscriptionsComeAndGoAtOnce()
    {
        for (var round = 0; round < 500; round++)
        {
            var bus = new EventBus();
            var old = Enumerable.Range(0, 3).Select(i => bus.Subscribe<StopRequested>(_ => Task.FromResult(i))).ToArray();
            using var start = new Barrier(3);
            // Two subscriptions disposed and one added, all at the same moment.
            Action[] steps = [old[0].Dispose, old[1].Dispose, () => bus.Subscribe<StopRequested>(_ => Task.FromResult(-1))];
            var threads = steps.Select(step => new Thread(() => { start.SignalAndWait(); step(); })).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            Assert.Equal(2, bus.GetSubscriberCount<StopRequested>());
        }
    }

    [Theory]
    [InlineData(200, RequestOutcomeCategory.Success)]
    [InlineData(304, RequestOutcomeCategory.Success)]
    [InlineData(404, RequestOutcomeCategory.ClientError)]
    [InlineData(502, RequestOutcomeCategory.ServerError)]
    public void RequestOutcomeFollowsTheStatusCode(int status, RequestOutcomeCategory expected)
        => Assert.Equal(expected, RequestOutcomeClassifier.FromStatusCode(status, 10, asciiIcons: true).Category);

    public static TheoryData<Exception, CancellationReason?, RequestOutcomeCategory> Failures => new()
    {
        { new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused)), null, RequestOutcomeCategory.ConnectionRefused },
        { new IOException("x", new SocketException((int)SocketError.ConnectionReset)), null, RequestOutcomeCategory.BackendReset },
        { new TaskCanceledException(), CancellationReason.ClientDisconnect, RequestOutcomeCategory.ClientGone },
        { new TaskCanceledException(), CancellationReason.CliShutdown, RequestOutcomeCategory.TunnelError },
        { new TimeoutException(), null, RequestOutcomeCategory.BackendTimeout },
        { new InvalidDataException("bad head"), null, RequestOutcomeCategory.TunnelError },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void RequestOutcomeFollowsTheFailure(Exception exception, CancellationReason? reason, RequestOutcomeCategory expected)
        => Assert.Equal(expected, RequestOutcomeClassifier.FromException(
            exception, "localhost", 8080, TimeSpan.FromSeconds(60), reason, asciiIcons: true).Category);
}

/*
 * Immutable status snapshot of one tunnel runner, built by TunnelRunner.Snapshot for readers.
 */
namespace Tunnel.ClientCore.Supervision;

public sealed record TunnelStatus(
    string Name,
    TunnelRunnerState State,
    bool Ready,
    int RetryCount,
    string? LastError,
    DateTimeOffset? LastReadyAtUtc = null,
    TunnelRunnerEndReason EndReason = TunnelRunnerEndReason.NotEnded);

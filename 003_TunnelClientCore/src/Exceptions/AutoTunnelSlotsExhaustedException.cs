namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The automatic, machine-scoped slot is full — the maximum number of processes
/// allowed for one slot already run this tunnel on this machine. More processes on
/// one machine need separate slots (<c>--name</c>). Whether the failure is
/// retryable is decided by the caller.
/// </summary>
public sealed class AutoTunnelSlotsExhaustedException : TunnelException
{
    private readonly bool _retryable;

    public AutoTunnelSlotsExhaustedException(string slot, int maxProcesses, bool retryable)
        : base($"{maxProcesses} processes are already running the tunnel '{slot}' on this machine — the most one slot allows. "+
               $"Stop one of them, or give this tunnel its own slot with --name <NAME> (Docker: a separate data volume).")
    {
        _retryable = retryable;
    }

    /// <inheritdoc />
    public override bool IsRetryable => _retryable;
}

namespace Tunnel.ClientCore.Identity;

/// <summary>
/// Tells the agent's presence lease how long the process is about to go without a heartbeat, before it goes without one.
/// </summary>
public static class LeaseDeclaringWait
{
    /// <summary>First half of <see cref="DelayAsync"/>: give the identity its say before the wait that will silence the lease.</summary>
    public static void Before(IAutoTunnelIdentity? identity, TimeSpan wait) => identity?.DeclareLease(wait);

    /// <summary>
    /// Waits <paramref name="wait"/>, declaring it to the lease before the wait begins.
    /// </summary>
    /// <param name="identity">May be null: callers with no declared identity simply wait.</param>
    public static Task DelayAsync(IAutoTunnelIdentity? identity, TimeSpan wait, CancellationToken cancellationToken)
    {
        Before(identity, wait);
        return Task.Delay(wait, cancellationToken);
    }
}

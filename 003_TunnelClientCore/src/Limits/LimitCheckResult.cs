namespace Tunnel.ClientCore.Limits;

/// <summary>
/// Answer of a limit check: allowed, or the limit that refused and why.
/// </summary>
public sealed record LimitCheckResult(bool IsAllowed, LimitType? Limit, string? Reason)
{
    public static LimitCheckResult Allowed { get; } = new(true, null, null);

    public static LimitCheckResult Denied(LimitType limit, string reason) => new(false, limit, reason);
}

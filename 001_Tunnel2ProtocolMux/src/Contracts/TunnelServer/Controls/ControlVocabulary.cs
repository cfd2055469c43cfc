namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The pushed tunnel commands (envelope version 1) and the ops that only ever travel upstream.
/// </summary>
public static class ControlVocabulary
{
    public const int Version = 1;

    /// <summary>Commands the server may push: start, stop, restart, query-status.</summary>
    public static readonly IReadOnlySet<string> Commands =
        new HashSet<string>(StringComparer.Ordinal) { "start", "stop", "restart", "query-status" };

    /// <summary>Ops the client produces (health reports, token renewal); never a command.</summary>
    public static readonly IReadOnlySet<string> UpstreamOps =
        new HashSet<string>(StringComparer.Ordinal) { "health.report", "token.renew" };

    /// <summary>
    /// Whether a pushed command is well formed: version 1, a known op, a command id and a
    /// tunnel id. On a failure <paramref name="reason"/> names it.
    /// </summary>
    public static bool IsValid(ControlEnvelope envelope, out string? reason)
    {
        reason = envelope switch
        {
            null => "malformed: no envelope",
            { V: not Version } => $"malformed: unsupported version {envelope.V}",
            { Op: null } => "malformed: no op",
            _ when !Commands.Contains(envelope.Op) => $"malformed: unknown op '{envelope.Op}'",
            _ when envelope.CommandId == Guid.Empty => "malformed: no command id",
            _ when envelope.TunnelId == Guid.Empty => "malformed: no tunnel id",
            _ => null
        };
        return reason is null;
    }
}

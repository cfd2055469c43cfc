namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The "configuration-read" query and its "configuration-read-report" answer (version 1).
/// </summary>
public static class RemoteConfigurationReadVocabulary
{
    public const string Read = "configuration-read";
    public const string Report = "configuration-read-report";
    public const string Projection = "projection";
    public const string Receipt = "receipt";

    /// <summary>
    /// Whether a read or read report is well formed. <paramref name="managed"/>: it travels on
    /// a managed session, so it must name the expected client instance.
    /// </summary>
    public static bool IsValid(ControlEnvelope envelope, bool managed, out string? reason)
    {
        reason = RemoteConfigurationVocabulary.RoutingError(envelope, managed) ?? envelope.Op switch
        {
            Read => ReadError(envelope.ConfigurationRead),
            Report => ReportError(envelope.ConfigurationReadResult),
            _ => $"malformed: unknown op '{envelope.Op}'"
        };
        return reason is null;
    }

    private static string? ReadError(RemoteConfigurationRead? read) => read switch
    {
        null => "malformed: read names nothing",
        { Kind: Projection, OriginalCommandId: null } => null,
        { Kind: Receipt, OriginalCommandId: { } id } when id != Guid.Empty => null,
        _ => $"malformed: bad read of kind '{read.Kind}'"
    };

    private static string? ReportError(RemoteConfigurationReadResult? result) => result switch
    {
        null or { V: not RemoteConfigurationVocabulary.Version } => "malformed: report carries no version 1 result",
        { Kind: not (Projection or Receipt) } => $"malformed: unknown read kind '{result.Kind}'",
        { Availability: "unavailable" or "unknown" } => null,
        { Availability: not "available" } => $"malformed: unknown availability '{result.Availability}'",
        { Kind: Projection, Projection: { V: RemoteConfigurationVocabulary.Version } } => null,
        { Kind: Receipt, Receipt: { V: RemoteConfigurationVocabulary.Version }, OriginalCommandId: not null,
            OriginalSessionId: not null, CommandDigest: not null } => null,
        _ => "malformed: available result carries no matching projection or receipt"
    };
}

namespace Tunnel.ClientApp.Safety;

/// <summary>
/// Refuses command options that are accepted by the CLI but cannot be applied.
///
/// Accepting an unsupported flag and ignoring it is a footgun: the operator types <c>--region uk-london</c>,
/// the tunnel starts elsewhere, and nothing says the flag was dropped. An unsupported option must be refused
/// loudly, never silently ignored.
/// </summary>
internal static class UnsupportedOptionGuard
{
    /// <summary>
    /// The entry region is derived from the zone of the licence the tunnel runs on, not from a client flag,
    /// so <c>--region</c> cannot do what it appears to promise. A blank value means the flag was not supplied
    /// and is always fine.
    /// </summary>
    public static string? ValidateRegion(string? region)
        => string.IsNullOrWhiteSpace(region)
            ? null
            : $"--region '{region.Trim()}' cannot be applied and was refused.\n"
              + "The entry region follows the geo-zone of the licence this tunnel runs on; this\n"
              + "flag is not wired to anything and would have been silently ignored.\n\n"
              + "Change the zone for the licence in the cabinet, then start the tunnel without\n"
              + "--region.";
}

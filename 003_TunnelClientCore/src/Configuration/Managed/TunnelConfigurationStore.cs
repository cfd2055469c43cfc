/*
 * Carries a commit's status with an optional revision and reason. It also carries a snapshot that
 * pairs the managed set with its revision, a native-identity flag and an optional raw set.
 */
namespace Tunnel.ClientCore.Configuration.Managed;

/// <summary>
/// Result of committing a tunnel set.
/// </summary>
/// <param name="Status">Disposition of the commit.</param>
/// <param name="Revision">Committed revision, when any.</param>
internal sealed record TunnelConfigurationStoreResult(TunnelConfigurationStoreStatus Status, string? Revision = null)
{
    /// <summary>
    /// Set only through an object initializer, not the constructor, so it stays null unless the
    /// creator supplies it.
    /// </summary>
    internal TunnelConfigurationConflictReason? ConflictReason { get; init; }

    internal TunnelConfigurationRejectionReason? RejectionReason { get; init; }
}

/// <summary>
/// Managed set, optional raw set, and comparable revision.
/// </summary>
internal sealed record TunnelConfigurationSnapshot(
    TunnelSetSpec Set,
    string Revision,
    bool NativeIdentity,
    TunnelSetSpec? RawSet = null)
{
    /// <summary>
    /// Initialised from the positional parameter, so a snapshot built without a raw set carries
    /// null.
    /// </summary>
    public TunnelSetSpec? RawSet { get; init; } = RawSet;
}

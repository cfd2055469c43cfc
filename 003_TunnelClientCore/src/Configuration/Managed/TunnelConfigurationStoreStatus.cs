namespace Tunnel.ClientCore.Configuration.Managed;

/// <summary>
/// Disposition of a tunnel-set commit. The names are persisted in the remote configuration
/// journal: do not rename them.
/// </summary>
internal enum TunnelConfigurationStoreStatus
{
    /// <summary>The set was written; the result carries the new revision.</summary>
    Stored,

    /// <summary>The file or the command changed under the writer.</summary>
    Conflict,

    /// <summary>Refused before the file was touched.</summary>
    Rejected,

    /// <summary>The file may or may not have been replaced.</summary>
    Unknown
}

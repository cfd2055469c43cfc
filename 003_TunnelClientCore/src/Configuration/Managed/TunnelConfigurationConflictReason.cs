namespace Tunnel.ClientCore.Configuration.Managed;

/// <summary>
/// Why a commit conflicted.
/// </summary>
internal enum TunnelConfigurationConflictReason
{
    /// <summary>The file's revision is not the one expected.</summary>
    Revision,

    /// <summary>The command id was used before for a different command.</summary>
    Command
}

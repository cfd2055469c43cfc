namespace Tunnel.ClientCore.Configuration.Managed;

/// <summary>
/// Why a commit was rejected, where the receipt names it.
/// </summary>
internal enum TunnelConfigurationRejectionReason
{
    /// <summary>The command's protocol is not the authenticated session's.</summary>
    UnsupportedProtocol
}

namespace Tunnel.ClientApp.Ssh;

/// <summary>
/// The OpenSSH side of an account SSH service: a stable host alias per service and the ProxyCommand that carries the
/// session through the relay (<c>xtunnel ssh --proxy-machine</c>).
/// </summary>
internal static class AccountSshConnection
{
    public static string HostAlias(Guid tunnelId) => "xtunnel-" + tunnelId.ToString("D");

    public static string ProxyCommand(string executable, Guid tunnelId, string? cabinetUrl) =>
        $"{OpenSsh.Quote(executable)} ssh --proxy-machine {tunnelId:D}" + (cabinetUrl is null ? "" : " --cabinet-url " + OpenSsh.Quote(cabinetUrl));

    /// <summary>An OpenSSH <c>Host</c> block for ssh, scp, sftp and rsync.</summary>
    public static string BuildConfig(Guid tunnelId, string user, string? cabinetUrl) =>
        OpenSsh.HostBlock(HostAlias(tunnelId), user, ProxyCommand("xtunnel", tunnelId, cabinetUrl));
}

using System.ComponentModel;
using System.Diagnostics;

namespace Tunnel.ClientApp.Ssh;

/// <summary>Runs the installed OpenSSH client with an xtunnel ProxyCommand, and writes the matching config entries.</summary>
internal static class OpenSsh
{
    /// <summary>The xtunnel executable a ProxyCommand started now should run: this one when it is the xtunnel binary.</summary>
    public static string SelfExecutable =>
        Environment.ProcessPath is { } path && Path.GetFileNameWithoutExtension(path) == "xtunnel" ? path : "xtunnel";

    public static string Quote(string value) =>
        value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || "-_./:@=+,".Contains(c)) ? value : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    public static string HostBlock(string alias, string? user, string proxyCommand) =>
        $"Host {alias}\n" +
        (user is null ? "" : $"  User {user}\n") +
        $"  ProxyCommand {proxyCommand}\n";

    /// <summary>Runs <c>ssh</c> on this terminal and returns its exit code.</summary>
    public static async Task<int> RunAsync(string alias, string proxyCommand, string? user, string? identity, string? configFile, string? command, CancellationToken ct)
    {
        var start = new ProcessStartInfo("ssh") { UseShellExecute = false };
        if (configFile is not null) { start.ArgumentList.Add("-F"); start.ArgumentList.Add(configFile); }
        start.ArgumentList.Add("-o");
        start.ArgumentList.Add("ProxyCommand=" + proxyCommand);
        if (user is not null) { start.ArgumentList.Add("-l"); start.ArgumentList.Add(user); }
        if (identity is not null) { start.ArgumentList.Add("-i"); start.ArgumentList.Add(identity); }
        start.ArgumentList.Add(alias);
        if (command is not null) start.ArgumentList.Add(command);

        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Win32Exception)
        {
            throw new IOException("OpenSSH (ssh) was not found. Install the OpenSSH client and try again.");
        }

        using (process)
        {
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { await process.WaitForExitAsync(CancellationToken.None); }
            return process.ExitCode;
        }
    }
}

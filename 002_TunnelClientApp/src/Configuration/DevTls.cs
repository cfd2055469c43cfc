namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// Development-only TLS relaxation: with <c>TUNNEL_ENV=Development</c> and <c>XTUNNEL_INSECURE_TLS=1</c> (or
/// <c>true</c>) the tunnel server's and the account API's certificates are not validated, for the self-signed
/// certificates of a server on this machine. Outside Development the switch is ignored.
/// </summary>
internal static class DevTls
{
    public const string EnvVarName = "XTUNNEL_INSECURE_TLS";

    public static bool InsecureFromEnvironment()
    {
        if (Environment.GetEnvironmentVariable("TUNNEL_ENV") != "Development")
        {
            return false;
        }

        var value = Environment.GetEnvironmentVariable(EnvVarName)?.Trim();
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}

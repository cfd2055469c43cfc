/*
 * Parses an optional host:port string, returning the defaults when it is blank and throwing
 * ArgumentException when it is malformed.
 */
namespace Tunnel.ClientApp.Commands;

internal static class LocalAddressOption
{
    internal static (string host, int port) ParseLocalAddress(string? local, string defaultHost, int defaultPort)
    {
        if (string.IsNullOrWhiteSpace(local)) return (defaultHost, defaultPort);
        // Only the first colon splits, so any later colons stay in the port text and fail parsing.
        var parts = local.Split(':', 2);
        if (parts.Length != 2) throw new ArgumentException($"Invalid --local format: '{local}'. Expected format: host:port");
        if (!int.TryParse(parts[1], out var port) || port <= 0) throw new ArgumentException($"Invalid port in --local: '{parts[1]}'. Must be a positive integer.");
        return (parts[0], port);
    }
}

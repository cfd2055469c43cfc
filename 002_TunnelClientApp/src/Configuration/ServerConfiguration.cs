namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// The tunnel server this client talks to: its HTTP API (registration, auth configuration) and its
/// control plane (handshake, licence discovery).
/// </summary>
internal sealed record ServerConfiguration(string ApiBaseUrl, string TunnelServerHost, int TunnelServerPort);

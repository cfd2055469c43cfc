namespace Tunnel2.TunnelServer.Client.Clients;

using Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// Client for connecting to the TunnelServer.
/// </summary>
public interface ITunnelClient : IDisposable
{
    /// <summary>
    /// Gets the current connection state.
    /// </summary>
    TunnelConnectionState State { get; }

    /// <summary>
    /// Gets the current tunnel connection information.
    /// </summary>
    TunnelConnectionInfo? ConnectionInfo { get; }

    /// <summary>
    /// Event raised when connection state changes.
    /// </summary>
    event EventHandler<TunnelConnectionState>? StateChanged;

    /// <summary>
    /// Event raised when successfully connected.
    /// </summary>
    event EventHandler<TunnelConnectionInfo>? Connected;

    /// <summary>
    /// Event raised when disconnected.
    /// </summary>
    event EventHandler<string>? Disconnected;

    /// <summary>
    /// Event raised when an error occurs.
    /// </summary>
    event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Connects to the TunnelServer using the configured license key.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Connection information.</returns>
    Task<TunnelConnectionInfo> ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnects from the TunnelServer.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the client and maintains connection.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the client and closes connection.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StopAsync(CancellationToken cancellationToken = default);
}

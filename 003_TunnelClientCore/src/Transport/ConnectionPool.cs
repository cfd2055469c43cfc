using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Connection state.
/// </summary>
public enum ConnectionState
{
  Disconnected,
  Connecting,
  Connected,
  Disconnecting,
  Failed
}

/// <summary>
/// Pool of connections to tunnelserver; frames are sent on the connection that owns a stream.
/// </summary>
public interface IConnectionPool : IAsyncDisposable
{
  /// <summary>
  /// Configured pool size (total connections to create).
  /// </summary>
  int PoolSize { get; }

  /// <summary>
  /// Number of currently alive connections.
  /// </summary>
  int AliveConnectionCount { get; }

  /// <summary>
  /// Connect all connections in the pool.
  /// </summary>
  Task<bool> ConnectAllAsync(
      string host,
      int port,
      bool useTls,
      Guid sessionId,
      string token,
      string publicHost,
      Guid tunnelId,
      SessionProtocol protocol,
      string hardwareThumbprint,
      int? publicTcpPort,
      IReadOnlyList<string> ipAllowCidrs,
      CancellationToken cancellationToken);

  /// <summary>
  /// Start receive loops on all connected connections.
  /// </summary>
  Task StartAllLoopsAsync(CancellationToken cancellationToken);

  /// <summary>
  /// Send a frame on the connection that owns the specified stream.
  /// </summary>
  Task SendFrameAsync(Guid streamId, TunnelFrame frame, CancellationToken cancellationToken);

  /// <summary>
  /// Event raised when a frame is received from any connection.
  /// </summary>
  event Action<TunnelFrame> FrameReceived;

  /// <summary>
  /// Event raised when a connection fails.
  /// </summary>
  event Action<int, Exception> ConnectionFailed;
}

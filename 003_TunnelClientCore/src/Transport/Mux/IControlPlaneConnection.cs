using System.IO.Pipelines;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Transport.Mux;

/// <summary>
/// A frame connection to the control plane.
/// </summary>
public interface IControlPlaneConnection : IAsyncDisposable
{
  /// <summary>
  /// Write a frame to the connection.
  /// </summary>
  Task WriteFrameAsync(TunnelFrame frame, CancellationToken cancellationToken);

  /// <summary>
  /// Read a frame from the connection.
  /// </summary>
  Task<TunnelFrame> ReadFrameAsync(CancellationToken cancellationToken);
}

namespace Tunnel.ClientApp.Diagnostics;

/// <summary>
/// Lightweight, side-effect-free connectivity probe used by the DPI
/// detector. Returns <c>true</c> when a TCP connect succeeds within
/// <paramref name="timeout"/> — never throws on caller-visible failure
/// modes (DNS, refused, timeout); the caller treats those as <c>false</c>.
/// </summary>
/// <remarks>
/// The interface lets the pure-function classifier be unit-tested with a
/// stub probe; the implementation is injected from the network layer.
/// </remarks>
public interface IConnectivityProbe
{
    /// <summary>Attempt a TCP connect to <paramref name="host"/>:<paramref name="port"/> within <paramref name="timeout"/>. Returns true on <c>TcpClient.Connected == true</c>; false on any failure mode.</summary>
    Task<bool> CanConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct);
}

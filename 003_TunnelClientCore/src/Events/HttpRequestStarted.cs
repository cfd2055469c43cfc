/*
 * Event marking an HTTP request's start, identified by its RequestId.
 */
namespace Tunnel.ClientCore.Events;

/// <summary>
/// One forwarded HTTP request began.
/// </summary>
public sealed record HttpRequestStarted : TunnelEvent
{
	public required Guid RequestId { get; init; }
	public required string Method { get; init; }
	/// <summary>The request path + query.</summary>
	public required string Path { get; init; }
}

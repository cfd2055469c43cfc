/*
 * Event marking an HTTP request's start, identified by its RequestId.
 */
namespace Tunnel.ClientCore.Events;

public sealed record HttpRequestStarted : TunnelEvent
{
	public required Guid RequestId { get; init; }
	public required string Method { get; init; }
	public required string Path { get; init; }
}

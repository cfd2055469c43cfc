/*
 * Event summarising one finished HTTP request, with its duration in whole milliseconds and its
 * byte counts in each direction.
 */
namespace Tunnel.ClientCore.Events;

public sealed record HttpRequestCompletedMeta : TunnelEvent
{
	public required string Method { get; init; }
	public required string Path { get; init; }
	public required int StatusCode { get; init; }
	public required long DurationMs { get; init; }
	public required long BytesIn { get; init; }
	public required long BytesOut { get; init; }
}

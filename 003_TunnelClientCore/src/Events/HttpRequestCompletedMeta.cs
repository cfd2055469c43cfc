/*
 * Event summarising one finished HTTP request, with its duration in whole milliseconds and its
 * byte counts in each direction.
 */
namespace Tunnel.ClientCore.Events;

/// <summary>
/// Published when an HTTP request/response exchange with the upstream completes.
/// Metadata only — Method, Path, StatusCode, DurationMs, BytesIn (request body read),
/// BytesOut (response body written); no body is retained.
/// </summary>
public sealed record HttpRequestCompletedMeta : TunnelEvent
{
	public required string Method { get; init; }
	public required string Path { get; init; }
	public required int StatusCode { get; init; }
	public required long DurationMs { get; init; }
	public required long BytesIn { get; init; }
	public required long BytesOut { get; init; }
}

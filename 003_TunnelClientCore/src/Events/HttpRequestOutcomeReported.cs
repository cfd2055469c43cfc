/*
 * Event reporting how one HTTP request ended, classified by a RequestOutcomeCategory with an icon
 * and status text for display. It shares RequestId with HttpRequestStarted.
 */
using Tunnel.ClientCore.Observability;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// One forwarded HTTP request finished. Carries the already-classified outcome verdict
/// (category, icon and label), so consumers render it instead of re-deriving it from the raw status code.
/// </summary>
public sealed record HttpRequestOutcomeReported : TunnelEvent
{
	public required Guid RequestId { get; init; }
	public required string Method { get; init; }
	public required string Path { get; init; }
	/// <summary>The verdict bucket for <see cref="StatusCode"/> / connection failure.</summary>
	public required RequestOutcomeCategory Category { get; init; }
	public required string Icon { get; init; }
	/// <summary>The verdict's human label, e.g. <c>upstream asleep</c>.</summary>
	public required string StatusText { get; init; }
	public required TimeSpan Elapsed { get; init; }
	/// <summary>
	/// StatusCode and BytesOut are optional and may be null.
	/// </summary>
	public int? StatusCode { get; init; }
	public long? BytesOut { get; init; }
}

/*
 * Event marking a data-plane session as stale, with a required reason.
 */
namespace Tunnel.ClientCore.Events;

public sealed record DataPlaneSessionStale : TunnelEvent
{
	public required string Reason { get; init; }
}

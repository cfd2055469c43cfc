/*
 * Event marking a data-plane session as stale, with a required reason.
 */
namespace Tunnel.ClientCore.Events;

/// <summary>
/// Published by the transport the moment it observes that a data-plane session has
/// gone stale (for example, a ping left unanswered). Informational only — subscribers
/// decide what to do with it.
/// </summary>
public sealed record DataPlaneSessionStale : TunnelEvent
{
	/// <summary>Why the session is considered stale.</summary>
	public required string Reason { get; init; }
}

/*
 * Event carrying one tunnel intent version; its publisher can await Observed until a subscriber
 * calls Complete to report acceptance.
 */
namespace Tunnel.ClientCore.Events;

public sealed record IntentVersionSnapshot : TunnelEvent
{
	private readonly TaskCompletionSource<bool> _completion = new(
		TaskCreationOptions.RunContinuationsAsynchronously);

	public required Guid TunnelId { get; init; }
	public required Guid LicenseId { get; init; }
	public required long IntentVersion { get; init; }
	public string? DesiredState { get; init; }

	public Task<bool> Observed => _completion.Task;

	/// <summary>
	/// TrySetResult keeps only the first answer, and later calls are ignored.
	/// </summary>
	public void Complete(bool accepted) => _completion.TrySetResult(accepted);
}

/*
 * Polls the cabinet with a context for a result; the enum lists outcomes of a start attempt.
 */
namespace Tunnel.ClientApp.Hosting;

internal interface ICabinetStartSource
{
    Task<CabinetPollResult> PollAsync(CabinetPollContext context, CancellationToken cancellationToken);
}

internal enum CabinetStartOutcome
{
    Started,
    AlreadyRunning,
    UnknownTunnel,
    HostNotRunning
}

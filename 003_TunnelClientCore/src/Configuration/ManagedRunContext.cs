/*
 * Builds a managed run identity from the options' managed configuration and the current run id,
 * and checks its fields. Capture returns the options unchanged unless both exist.
 */
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// The ambient identity of the managed work a supervised attempt performs.
/// </summary>
/// <remarks>
/// Only captured when the options carry a managed configuration and a run is current.
/// </remarks>
public sealed record ManagedRunContext(
    Guid HostInstanceId,
    Guid RunId,
    string Revision)
{
    internal static TunnelClientOptions Capture(TunnelClientOptions options)
    {
        var managedConfiguration = options.ManagedConfiguration;
        // A current run id equal to Guid.Empty passes this check; only Valid rejects it.
        if (managedConfiguration is null || TunnelWorkExecution.CurrentRunId is not { } runId)
        {
            return options;
        }

        return options.WithManagedRunContext(new ManagedRunContext(
            managedConfiguration.HostInstanceId,
            runId,
            managedConfiguration.LaunchRevision));
    }

    /// <summary>
    /// Valid requires both ids to be non-empty and a revision of at most 256 characters that is not
    /// blank and has no control characters.
    /// </summary>
    internal bool Valid() => HostInstanceId != Guid.Empty
        && RunId != Guid.Empty
        && !string.IsNullOrWhiteSpace(Revision)
        && Revision.Length <= 256
        && !Revision.Any(char.IsControl);
}

using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;

namespace Tunnel.ClientApp.Diagnostics;

/// <summary>
/// Process-scope orchestrator wrapping <see cref="DpiBlockDetector.ClassifyAsync"/>
/// with the single-attempt guard. Lives outside the per-tunnel
/// reconnect loop on purpose — once it has run for a CLI process, it must
/// not fire again even if the loop re-enters on a later failure.
/// </summary>
/// <remarks>
/// The guard uses <see cref="Interlocked.Exchange(ref int, int)"/> on a
/// flag int so the classifier never runs concurrently even if Core ends
/// up with parallel sessions in a future lane. Today CLI is single-
/// process / single-route, but the runner is safe-by-default for that
/// future.
/// </remarks>
internal sealed class DpiProbeRunner
{
    private int _ran;
    private readonly IConnectivityProbe _probe;

    public DpiProbeRunner()
        : this(TcpConnectivityProbe.Instance)
    {
    }

    internal DpiProbeRunner(IConnectivityProbe probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    /// <summary>True once <see cref="RunOnceAsync"/> has been invoked at least once. Used by the reconnect-loop call sites to short-circuit.</summary>
    public bool HasRun => Volatile.Read(ref _ran) != 0;

    /// <summary>
    /// Run the probe exactly once per runner instance. Returns the
    /// diagnosis on the first call, <c>null</c> on every subsequent call.
    /// Surfaces the verdict via <see cref="ConsoleHelper"/> + optional
    /// <see cref="IEventBus"/> publish for headless consumers.
    /// </summary>
    public async ValueTask<ConnectivityDiagnosis?> RunOnceAsync(
        string tunnelHost,
        int primaryPort,
        Exception primaryException,
        IEventBus? eventBus = null,
        CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _ran, 1) != 0)
        {
            return null;
        }

        var diagnosis = await DpiBlockDetector.ClassifyAsync(
            tunnelHost,
            primaryPort,
            primaryException,
            _probe,
            ct: ct).ConfigureAwait(false);

        if (diagnosis.Verdict == ConnectivityVerdict.NotProbed)
        {
            return diagnosis;
        }

        var line = $"[DPI-PROBE] verdict={diagnosis.Verdict} elapsed_ms={diagnosis.ProbeElapsed.TotalMilliseconds:F0} — {diagnosis.Message}";
        ConsoleHelper.WriteLine(line);
        eventBus?.Publish(new LogMessageReceived
        {
            Level = diagnosis.Verdict == ConnectivityVerdict.DpiSuspected ? "WARNING" : "INFO",
            Message = line
        });

        return diagnosis;
    }
}

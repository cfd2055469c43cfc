using Spectre.Console;
using Spectre.Console.Rendering;
using Tunnel.ClientCore.ViewModel;

namespace Tunnel.ClientApp.Rendering;

/// <summary>
/// The <c>--monitor</c> display: redraws the tunnel's status, its recent requests and its log from the
/// <see cref="ITunnelStatusAggregator"/> once a second, on a terminal it owns for the life of the tunnel.
/// </summary>
internal sealed class SpectreTunnelTuiRenderer : ITunnelTuiRenderer, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

    private readonly ITunnelStatusAggregator _aggregator;
    private readonly IAnsiConsole _console;
    private readonly int _history;
    private readonly object _gate = new();
    private Timer? _timer;

    public SpectreTunnelTuiRenderer(ITunnelStatusAggregator aggregator, IAnsiConsole console, int history)
    {
        _aggregator = aggregator ?? throw new ArgumentNullException(nameof(aggregator));
        _console = console ?? throw new ArgumentNullException(nameof(console));
        _history = Math.Max(1, history);
    }

    public void Start()
    {
        _aggregator.Start();
        _timer ??= new Timer(_ => Render(), null, TimeSpan.Zero, RefreshInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _aggregator.Stop();
        Render();
    }

    public void Render()
    {
        lock (_gate)
        {
            try
            {
                var view = BuildView(_aggregator.GetSnapshot());
                _console.Clear(true);
                _console.Write(view);
            }
            catch (Exception)
            {
                // A display failure (a closed terminal) must not end the tunnel.
            }
        }
    }

    internal IRenderable BuildView(TunnelStatusSnapshot snapshot)
    {
        var status = new Grid().AddColumn().AddColumn();
        status.AddRow("[bold]State[/]", Markup.Escape(snapshot.State.ToString()));
        status.AddRow("[bold]Public URL[/]", Markup.Escape(snapshot.PublicUrl ?? "-"));
        status.AddRow("[bold]Backend[/]", Markup.Escape($"{snapshot.Protocol} → {snapshot.BackendAddress}"));
        status.AddRow("[bold]Server[/]", Markup.Escape(snapshot.TunnelServerAddress ?? "-"));
        status.AddRow("[bold]Uptime[/]", snapshot.Uptime is { } up ? up.ToString(@"hh\:mm\:ss") : "-");
        status.AddRow("[bold]Requests[/]", $"{snapshot.TotalRequests} total, {snapshot.RequestsLastMinute}/min, avg {snapshot.AvgResponseTimeMs?.ToString() ?? "-"} ms");
        if (!string.IsNullOrEmpty(snapshot.LastError))
        {
            status.AddRow("[bold red]Last error[/]", "[red]" + Markup.Escape(snapshot.LastError) + "[/]");
        }

        var requests = new Table().Expand().AddColumns("Time", "Method", "Path", "Status", "ms");
        foreach (var request in snapshot.RecentRequests.Take(_history))
        {
            requests.AddRow(
                request.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
                Markup.Escape(request.Method),
                Markup.Escape(request.Path),
                request.StatusCode.ToString(),
                request.DurationMs.ToString());
        }

        var logs = new Rows(snapshot.RecentLogs.TakeLast(_history)
            .Select(log => new Markup(Markup.Escape($"{log.Timestamp.ToLocalTime():HH:mm:ss} {log.Level} {log.Message}"))));

        return new Rows(
            new Panel(status).Header("xtunnel").Expand(),
            new Panel(requests).Header("Recent requests").Expand(),
            new Panel(logs).Header("Log").Expand(),
            new Markup("[dim]Ctrl-C to stop[/]"));
    }

    public void Dispose() => _timer?.Dispose();
}

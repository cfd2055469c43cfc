/*
 * Probes the tunnel's public health path through the relay at a fixed interval. A relay answer
 * below 500 proves the data plane carries traffic for this session and clears the concern; a
 * timeout, a transport error or a 5xx counts as a miss and trips it. After ThresholdCount misses
 * in a row the session is reported stale once (DataPlaneSessionStale), and the count starts over.
 */
using Tunnel.ClientCore.Events;

namespace Tunnel.ClientCore.Degraded;

/// <summary>
/// Watches the data plane from the outside: can the public URL still reach this session?
/// </summary>
public sealed class DataPlaneHealthProbe : IAsyncDisposable
{
    public const string ConcernName = "data-plane";

    /// <summary>The health path of an HTTP tunnel, the one the session's health check also asks.</summary>
    public const string HealthPath = "/.well-known/xtunnel/http/health";

    public const int DefaultThreshold = 3;

    private readonly Uri _url;
    private readonly IEventBus _eventBus;
    private readonly DegradedHealthCoordinator _coordinator;
    private readonly TimeSpan _interval;
    private readonly int _thresholdCount;
    private readonly HttpClient _http;
    private int _misses;

    public DataPlaneHealthProbe(
        string publicUrl,
        IEventBus eventBus,
        DegradedHealthCoordinator coordinator,
        TimeSpan? interval = null,
        int thresholdCount = DefaultThreshold)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicUrl);
        _url = new Uri(publicUrl.TrimEnd('/') + HealthPath);
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _interval = interval ?? TimeSpan.FromSeconds(30);
        _thresholdCount = thresholdCount < 1 ? throw new ArgumentOutOfRangeException(nameof(thresholdCount)) : thresholdCount;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Probes until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_interval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            await ProbeOnceAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal async Task ProbeOnceAsync(CancellationToken cancellationToken)
    {
        string? miss;
        try
        {
            using var response = await _http.GetAsync(_url, cancellationToken).ConfigureAwait(false);
            miss = (int)response.StatusCode >= 500 ? $"relay answered {(int)response.StatusCode}" : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            miss = ex is TaskCanceledException ? "health probe timed out" : ex.Message;
        }

        if (miss is null)
        {
            _misses = 0;
            _coordinator.Clear(ConcernName);
            return;
        }

        _coordinator.Trip(ConcernName, miss);
        if (++_misses >= _thresholdCount)
        {
            _misses = 0;
            _eventBus.Publish(new DataPlaneSessionStale { Reason = $"Data plane unreachable through {_url.Host}: {miss}" });
        }
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}

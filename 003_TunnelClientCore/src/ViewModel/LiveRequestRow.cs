using Tunnel.ClientCore.Observability;

namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// GUI-friendly live HTTP request row: pending from <see cref="Tunnel.ClientCore.Events.HttpRequestStarted"/>,
/// settled by <see cref="Tunnel.ClientCore.Events.HttpRequestOutcomeReported"/>.
/// </summary>
public sealed record LiveRequestRow
{
    public required Guid RequestId { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required string Method { get; init; }

    public required string Path { get; init; }

    /// <summary>True until the request's outcome is reported.</summary>
    public bool IsPending { get; init; }

    public RequestOutcomeCategory Category { get; init; } = RequestOutcomeCategory.Pending;

    /// <summary>The verdict's label once settled.</summary>
    public string? StatusText { get; init; }

    /// <summary>Total time once settled; otherwise null.</summary>
    public TimeSpan? FinalElapsed { get; init; }

    public int? StatusCode { get; init; }

    public long? BytesOut { get; init; }
}

namespace Tunnel.ClientCore.Observability;

/// <summary>
/// The classified outcome category of a tunneled request. <see cref="Pending"/> is the
/// "no terminal yet" placeholder carried until the request ends.
/// </summary>
public enum RequestOutcomeCategory
{
    /// <summary>No terminal yet — the request is still in flight.</summary>
    Pending,
    /// <summary>Backend answered with a 2xx/3xx status.</summary>
    Success,
    /// <summary>Backend answered 4xx.</summary>
    ClientError,
    /// <summary>Backend answered 5xx.</summary>
    ServerError,
    /// <summary>Backend refused the connection.</summary>
    ConnectionRefused,
    /// <summary>Backend response timed out.</summary>
    BackendTimeout,
    /// <summary>Backend connection was reset.</summary>
    BackendReset,
    /// <summary>The client/viewer gave up mid-response.</summary>
    ClientGone,
    /// <summary>The request was stopped at the client.</summary>
    TunnelError
}

/// <summary>
/// The cancellation reason — which end of the cancel chain initiated it.
/// </summary>
public enum CancellationReason
{
    /// <summary>The client's wait on the backend timed out.</summary>
    BackendTimeout,
    /// <summary>The downstream client/viewer disconnected.</summary>
    ClientDisconnect,
    /// <summary>The CLI process is shutting down.</summary>
    CliShutdown,
    /// <summary>The host is shutting down (the same value as <see cref="CliShutdown"/>).</summary>
    Shutdown = CliShutdown,
    /// <summary>The same value as <see cref="CliShutdown"/>.</summary>
    HostShutdown = CliShutdown,
    /// <summary>No end of the chain cancelled — the request failed on its own.</summary>
    None
}

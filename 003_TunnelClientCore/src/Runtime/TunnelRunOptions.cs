using Tunnel.ClientCore.Lifecycle;

namespace Tunnel.ClientCore.Runtime;

/// <summary>
/// What one run of a tunnel uses besides its <see cref="TunnelClientOptions"/>: how long a request may wait on
/// the local backend (null: the client's default) and who picks the licence when the server offers several
/// (null: the client's automatic choice).
/// </summary>
public sealed record TunnelRunOptions(
    TimeSpan? BackendReadTimeout = null,
    ILicenseSelector? LicenseSelector = null);

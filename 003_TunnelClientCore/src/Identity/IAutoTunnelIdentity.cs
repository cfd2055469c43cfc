using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Identity;

/// <summary>
/// The per-account identity each connection asks for before it opens its session.
/// </summary>
public interface IAutoTunnelIdentity
{
    /// <summary>
    /// Resolves this connection's slot for the given licence secret (if any) and protocol.
    /// </summary>
    AutoTunnelSlot Resolve(string? licenseSecret, SessionProtocol protocol);

    /// <inheritdoc cref="Resolve(string?, SessionProtocol)"/>
    public AutoTunnelSlot Resolve(string? licenseSecret, SessionProtocol protocol, CancellationToken cancellationToken) => Resolve(licenseSecret, protocol);

    /// <summary>
    /// As <see cref="Resolve(string?,SessionProtocol,CancellationToken)"/>, but with a sink for a short line the connection may print
    /// once the identity has been pinned. The library writes nothing itself; whoever owns the console decides whether to print it.
    /// By default the sink is ignored.
    /// </summary>
    public AutoTunnelSlot Resolve(
        string? licenseSecret,
        SessionProtocol protocol,
        CancellationToken cancellationToken,
        Action<string>? notify) => Resolve(licenseSecret, protocol, cancellationToken);

    /// <summary>
    /// Declares how long this process is about to go between heartbeats.
    ///
    /// <para>No-op by default, for identities that hold no presence lease.</para>
    /// </summary>
    public void DeclareLease(TimeSpan wait)
    {
    }
}

/// <summary>
/// The slot a connection connects as: its client instance id, and the tunnel id the account remembered for it (or nothing, when
/// none has been recorded yet).
///
/// <para>A slot the account itself created (<see cref="OwnsSlot"/>) remembers the tunnel id it is assigned, so later connections
/// present the same id. A slot that was handed an id it did not make is the caller’s: <see cref="Remember(Guid)"/> and
/// <see cref="RememberTarget(string, int)"/> do nothing for it.</para></summary>
public sealed class AutoTunnelSlot
{
    /// <summary>Persists a tunnel id adopted by <see cref="Remember"/>.</summary>
    private readonly Action<Guid> _remember;

    /// <summary>Reports that this process is still serving.</summary>
    private readonly Action? _touchServing;

    /// <summary>Declares the longest this process will go between heartbeats (<see cref="IAutoTunnelIdentity.DeclareLease"/>).</summary>
    private readonly Action<TimeSpan>? _declareLease;

    /// <summary>
    /// Announces where the tunnel’s connections get their backend. Distinct from <see cref="_remember"/>, which persists the tunnel id.
    /// </summary>
    private readonly Action<string, int>? _rememberTarget;

    /// <summary>
    /// The last target announced through <see cref="RememberTarget"/>, so an unchanged target is not announced again.
    /// </summary>
    private (string BackendHost, int BackendPort)? _rememberedTarget;

    internal AutoTunnelSlot(
        Guid clientInstanceId,
        Guid? storedTunnelId,
        bool ownsSlot,
        Action<Guid> remember,
        Action? touchServing = null,
        Action<TimeSpan>? declareLease = null,
        Action<string, int>? rememberTarget = null)
    {
        ClientInstanceId = clientInstanceId;
        StoredTunnelId = storedTunnelId;
        OwnsSlot = ownsSlot;
        _remember = remember;
        _touchServing = touchServing;
        _declareLease = declareLease;
        _rememberTarget = rememberTarget;
    }

    /// <summary>
    /// Announces the backend host and port for an account-owned slot. Ignored for a slot this connection does not own, for a blank
    /// host, for a port outside 1–65535, and for a target equal to the one last announced.
    /// </summary>
    public void RememberTarget(string backendHost, int backendPort)
    {
        if (!OwnsSlot || string.IsNullOrWhiteSpace(backendHost) || backendPort is <= 0 or > 65535)
        {
            return;
        }

        var target = (backendHost.Trim(), backendPort);
        if (_rememberedTarget is { } announced && announced == target)
        {
            return;
        }

        _rememberedTarget = target;
        _rememberTarget?.Invoke(target.Item1, target.Item2);
    }

    /// <summary>The shared client instance identity this process connects as.</summary>
    public Guid ClientInstanceId { get; }

    /// <summary>
    /// The tunnel id this account has remembered for this slot.
    /// Mutable so the connection can adopt an id the server has just recorded (<see cref="Remember"/>); a connection driven off a caller’s own slot never changes it.
    /// </summary>
    public Guid? StoredTunnelId { get; private set; }

    /// <summary>Whether this connection created its slot and so owns it — and is later allowed to give it one (<see cref="Remember"/>). False for a connection handed an id it did not make.</summary>
    public bool OwnsSlot { get; }

    /// <summary>
    /// Records a tunnel id the server has sent down for the NEXT connection to present.
    /// No-op for a connection that does not own its slot, or when the id is already stored.
    /// </summary>
    public void Remember(Guid tunnelId)
    {
        if (!OwnsSlot || StoredTunnelId == tunnelId)
        {
            return;
        }

        StoredTunnelId = tunnelId;
        _remember?.Invoke(tunnelId);
    }

    /// <summary>Reports that this process is in sync with the server.</summary>
    public void TouchServing() => _touchServing?.Invoke();

    /// <summary>Declares the longest heartbeat-free wait this process will choose (<see cref="IAutoTunnelIdentity.DeclareLease"/>); no-op when no lease is in play.</summary>
    public void DeclareLease(TimeSpan wait) => _declareLease?.Invoke(wait);
}

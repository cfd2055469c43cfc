using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientApp.Hosting;

/// <summary>One configured tunnel under a host: a named <see cref="TunnelRunner"/> with its own state
/// machine and event bus, reporting the point-in-time view the host serves, and failing on its own when
/// the run ends in failure so the rest keep running.</summary>
internal sealed class HostTunnel
{
    private volatile string _address;
    private volatile System.Exception _failure;
    private volatile LicenceRefusedException _licenceRefusal;
    private volatile TunnelLimitReachedException _limitRefusal;
    private volatile bool _stoppedByOwnerOnServer;

    private readonly object _tunnelIdGate = new();
    private System.Guid? _boundTunnelId;

    internal HostTunnel(HostTunnelLaunch launch, string name, EventBus eventBus, TunnelStateMachine stateMachine)
    {
        Name = name;
        Source = launch.Source;
        EndsHostOnRefusal = launch.EndsHostOnRefusal;
        Options = launch.Options;
        EventBus = eventBus;
        StateMachine = stateMachine;
    }

    /// <summary>The name the tunnel is configured under.</summary>
    public string Name { get; }

    /// <summary>What each leg of the tunnel is.</summary>
    public HostTunnelSource Source { get; }

    /// <summary>True when a licence or server-tunnel-limit refusal from this tunnel's server ends the
    /// whole host; false when it is tolerated and the host keeps serving its other tunnels.</summary>
    public bool EndsHostOnRefusal { get; }

    /// <summary>What the tunnel dials, authenticates as, and names its state file with.</summary>
    public TunnelClientOptions Options { get; }

    /// <summary>The tunnel's own event bus, from which the host subscribes it into its shared UI so the
    /// host has one logger and every tunnel's message is tagged with its operation name.</summary>
    public EventBus EventBus { get; }

    /// <summary>The tunnel's own connection state machine, so one tunnel's state is never another's.</summary>
    public TunnelStateMachine StateMachine { get; }

    /// <summary>The tunnel's supervised run, assigned by the host so the shell can ask it to stop.</summary>
    public TunnelRunner Runner { get; internal set; }

    /// <summary>The URL the tunnel's inbound leg answers at, once its listener has bound; null while it binds.</summary>
    public string Address
    {
        get => _address;
        internal set => _address = value;
    }

    /// <summary>The identifier the server bound this tunnel under: the configured
    /// <see cref="Tunnel.ClientCore.TunnelClientOptions.RequestedTunnelId"/> when the operator pinned
    /// one, the server-issued identifier learned at bind time on an automatic setup, or null when
    /// neither is known yet, an automatic tunnel before its first bind, or a tunnel whose server
    /// predates the announcement.</summary>
    public System.Guid? TunnelId
    {
        get
        {
            lock (_tunnelIdGate)
            {
                return _boundTunnelId ?? Options.RequestedTunnelId;
            }
        }
    }

    /// <summary>Records the identifier the server bound this tunnel under, announced in its bind
    /// response. A null or empty identifier, the announcement-absent response from a server that
    /// predates the announcement, is ignored so it never overwrites a known identifier.</summary>
    internal void RecordBoundTunnelId(System.Guid? tunnelId)
    {
        if (tunnelId is { } id && id != System.Guid.Empty)
        {
            lock (_tunnelIdGate)
            {
                _boundTunnelId = id;
            }
        }
    }

    /// <summary>True once the server reported it stopped the tunnel, so the host reports the tunnel as
    /// stopped rather than as failed.</summary>
    public bool StoppedByOwnerOnServer
    {
        get => _stoppedByOwnerOnServer;
        internal set => _stoppedByOwnerOnServer = value;
    }

    /// <summary>The exception that failed the tunnel, or null while it is healthy.</summary>
    public System.Exception Failure
    {
        get => _failure;
        internal set => _failure = value;
    }

    /// <summary>The server refusal that ended this tunnel for want of a paid licence, or null when the
    /// tunnel did not end that way; the host reports it to every established leg of the tunnel, so a
    /// relay that registered before the refusal holds and announces it rather than hanging silently.</summary>
    public LicenceRefusedException LicenceRefusal
    {
        get => _licenceRefusal;
        internal set => _licenceRefusal = value;
    }

    /// <summary>The server refusal that ended this tunnel for want of a free slot, or null when the
    /// tunnel did not end that way; the host reports it to every established leg of the tunnel, so a
    /// relay that registered before the refusal holds and announces it rather than hanging silently.</summary>
    public TunnelLimitReachedException LimitRefusal
    {
        get => _limitRefusal;
        internal set => _limitRefusal = value;
    }

    /// <summary>Invoked when the tunnel fails, with the exception that ended it, so the host can reflect
    /// tunnel death as a tray change rather than waiting on exit to learn of it.</summary>
    public event System.Action<System.Exception> Failed;

    /// <summary>Raises <see cref="Failed"/>.</summary>
    internal void RaiseFailed(System.Exception failure) => Failed?.Invoke(failure);
}

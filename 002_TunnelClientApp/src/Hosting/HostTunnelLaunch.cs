using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Runtime;
using Tunnel.ClientCore.StateMachine;

namespace Tunnel.ClientApp.Hosting;

/// <summary>One tunnel launch as resolved from the CLI: the name and configuration to run it under,
/// the shape of its source, and the policy that decides whether a licence or server-tunnel-limit
/// refusal ends the whole host or is tolerated. The name and the configuration are carried separately
/// because the name identifies the tunnel on the host while the configuration names its state file
/// and its access identity; a single launch is the degenerate case where the two coincide and the
/// refusal policy ends the host.</summary>
internal sealed record HostTunnelLaunch(
    string Name,
    TunnelClientOptions Options,
    HostTunnelSource Source,
    TunnelRunOptions RunOptions)
{
    /// <summary>Present the tunnel's activity to the host's shared UI under its own operation label.
    /// When absent the tunnel's activity is suppressed entirely, as in daemon mode, where it is
    /// output and it writes to the host's log rather than to a terminal it does not own.</summary>
    public EventBus EventBus { get; init; }

    /// <summary>The tunnel's own connection state machine, each tunnel carries its own so one
    /// tunnel's failure cannot latch another tunnel's state.</summary>
    public TunnelStateMachine StateMachine { get; init; }

    /// <summary>True when a licence or limit refusal from this tunnel's server ends the whole host;
    /// false when it is tolerated and the host keeps serving its other tunnels, the default for one
    /// tunnel among several because one unlicenced server among many is that tunnel configuration's
    /// fault alone.</summary>
    public bool EndsHostOnRefusal { get; init; }
}

/*
 * The settings one tunnel runs with. The commands build it positionally and by name in the words
 * of the command line (ForceReconnect, IpAllowlist, InsecureTls, AutoTunnel); each value is kept
 * under the one name the client core reads (ForceReplace, IpAllowCidrs,
 * InsecureSkipTlsVerification, AutoTunnelIdentity). Immutable, so a managed run is stamped
 * with a copy.
 */
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Ssh;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore;

/// <summary>
/// Options of one tunnel: where the tunnel server and the local backend are, and how the
/// session is negotiated and served.
/// </summary>
public sealed record TunnelClientOptions
{
    public TunnelClientOptions(
        string TunnelServerHost,
        int TunnelServerPort,
        string BackendHost,
        int BackendPort,
        bool EnableLocalAnalyzer = false,
        int LocalAnalyzerPort = 12004,
        TimeSpan? HeartbeatInterval = null,
        int PoolSize = 4,
        bool EnableCircuitBreaker = false,
        SessionProtocol Protocol = SessionProtocol.Http,
        int? PublicHttpPort = null,
        InspectLevel InspectLevel = InspectLevel.Meta,
        bool Monitor = false,
        string? SelectedLicenseId = null,
        bool ForceReconnect = false,
        OutputMode OutputMode = OutputMode.Human,
        IReadOnlyList<string>? IpAllowlist = null,
        string? RequestedPrimaryHost = null,
        bool InsecureTls = false,
        string? LicenseCacheDirectory = null,
        Guid? RequestedTunnelId = null,
        IAutoTunnelIdentity? AutoTunnel = null,
        ILicenseKeyStore? LicenseKeyStore = null)
    {
        this.TunnelServerHost = TunnelServerHost;
        this.TunnelServerPort = TunnelServerPort;
        this.BackendHost = BackendHost;
        this.BackendPort = BackendPort;
        this.EnableLocalAnalyzer = EnableLocalAnalyzer;
        this.LocalAnalyzerPort = LocalAnalyzerPort;
        this.HeartbeatInterval = HeartbeatInterval ?? TimeSpan.FromSeconds(10);
        this.PoolSize = PoolSize;
        this.EnableCircuitBreaker = EnableCircuitBreaker;
        this.Protocol = Protocol;
        this.PublicHttpPort = PublicHttpPort;
        this.InspectLevel = InspectLevel;
        this.Monitor = Monitor;
        this.SelectedLicenseId = SelectedLicenseId;
        ForceReplace = ForceReconnect;
        this.OutputMode = OutputMode;
        IpAllowCidrs = IpAllowlist;
        this.RequestedPrimaryHost = RequestedPrimaryHost;
        InsecureSkipTlsVerification = InsecureTls;
        this.LicenseCacheDirectory = LicenseCacheDirectory;
        this.RequestedTunnelId = RequestedTunnelId;
        AutoTunnelIdentity = AutoTunnel;
        this.LicenseKeyStore = LicenseKeyStore;
    }

    public string TunnelServerHost { get; init; }
    public int TunnelServerPort { get; init; }
    public string BackendHost { get; init; }
    public int BackendPort { get; init; }
    public bool EnableLocalAnalyzer { get; init; }
    public int LocalAnalyzerPort { get; init; }
    public TimeSpan HeartbeatInterval { get; init; }
    public int PoolSize { get; init; }
    public bool EnableCircuitBreaker { get; init; }
    public SessionProtocol Protocol { get; init; }
    public int? PublicHttpPort { get; init; }
    public InspectLevel InspectLevel { get; init; }
    public bool Monitor { get; init; }
    public OutputMode OutputMode { get; init; }
    public string? LicenseCacheDirectory { get; init; }

    /// <summary>The licence key (--license); null asks the server to discover one.</summary>
    public string? SelectedLicenseId { get; init; }

    /// <summary>The licence key the first handshake presents when none is selected.</summary>
    public string? SecretToken { get; init; }

    /// <summary>--force: replace a tunnel that holds the endpoint.</summary>
    public bool ForceReplace { get; init; }

    /// <summary>--allow: the edge IP allowlist, used when the server sends none.</summary>
    public IReadOnlyList<string>? IpAllowCidrs { get; init; }

    public string? RequestedPrimaryHost { get; init; }
    public Guid? RequestedTunnelId { get; init; }

    /// <summary>Skip TLS verification of the control plane, bootstrap and uplink (dev only).</summary>
    public bool InsecureSkipTlsVerification { get; init; }

    /// <summary>The WSS:443 door tried when the direct control-plane port fails.</summary>
    public Uri? WssControlRescueUrl { get; init; }

    public bool SuppressConsoleOutput { get; init; }
    public IAutoTunnelIdentity? AutoTunnelIdentity { get; init; }
    public ILicenseKeyStore? LicenseKeyStore { get; init; }

    /// <summary>Private SSH share (ssh --private).</summary>
    public PrivateSshHost? PrivateSsh { get; init; }

    /// <summary>Private SSH served for the account (access serve).</summary>
    public AccountPrivateSshHost? AccountPrivateSsh { get; init; }

    /// <summary>Both private SSH forms attach with the server's route token and need a WSS door.</summary>
    public bool IsPrivateSsh => PrivateSsh is not null || AccountPrivateSsh is not null;

    /// <summary>Zero for tunnels that are not TCP.</summary>
    public int MaxConcurrentTcpConnections { get; init; }

    public IManagedConfigurationSource? ManagedConfiguration { get; init; }
    public ManagedRunContext? ManagedRunContext { get; init; }

    internal TunnelClientOptions WithManagedRunContext(ManagedRunContext run) => this with { ManagedRunContext = run };
}

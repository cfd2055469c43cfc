/*
 * Loads a tunnel set, taking the managed store path when the store reports a native-identity
 * snapshot and falling back to the legacy file loader otherwise. In managed mode, ForTunnel hands
 * each eligible tunnel a Source registered in one shared generation. Bind or the public Attach
 * must then give that Source a coordinator before it can dispatch edits. Source answers
 * eligibility, receipts and backend projections by reloading the store and re-checking the
 * generation. All of this stays null or unsupported in legacy mode.
 */
namespace Tunnel.ClientCore.Configuration.Managed;

using System.Globalization;
using System.Text.Json;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Store;
using Tunnel.ClientCore.Supervision;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

internal sealed class ManagedTunnelSetLaunch
{
    /// <summary>
    /// _store, _revision, _generation and _raw are all null when the legacy loader was used.
    /// </summary>
    private readonly TunnelSetStore? _store;
    private readonly string? _revision;
    private readonly ManagedConfigurationGeneration? _generation;
    private readonly TunnelConfigurationSnapshot? _raw;
    private ManagedTunnelSetLaunch(TunnelSetSpec set, TunnelSetStore? store = null,
        string? revision = null, TunnelConfigurationSnapshot? raw = null)
    {
        (Set, _store, _revision, _raw) = (set, store, revision, raw);
        // The generation exists only for a managed load; ForTunnel and the Attach methods assume
        // it when _store is set.
        if (raw is not null) _generation = new ManagedConfigurationGeneration(raw);
    }

    internal static ManagedTunnelSetLaunch Load(
        string path,
        Func<string, string?>? getEnv = null)
    {
        // Read straight from the process environment rather than through getEnv; only a trimmed,
        // case-insensitive "true" enables remote configuration.
        var enabled = string.Equals(
            Environment.GetEnvironmentVariable(
                "XTUNNEL_REMOTE_CONFIGURATION_ENABLED")?.Trim(),
            "true",
            StringComparison.OrdinalIgnoreCase);
        var policy = ManagedTunnelSetPolicy.ForCli(getEnv, enabled);
        // The admission check reruns on every EnsureWriteAdmission call, so a file that later
        // becomes unwritable blocks advertising.
        if (enabled) policy = policy.WithWriteAdmission(
            () => TunnelConfigFileIdentity.IsWritableConfiguration(path));
        return LoadWithPolicy(path, policy);
    }

    internal static ManagedTunnelSetLaunch LoadWithPolicy(
        string path, ManagedTunnelSetPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Any failure in the managed load, including a throwing constructor, silently falls back
        // to the legacy loader.
        try
        {
            var store = new TunnelSetStore(path, policy: policy);
            var raw = store.LoadManagedRunSnapshot();
            // Set exposes the runtime view, while _raw carries RawSet as its Set, so generation
            // checks compare raw tunnel entries.
            if (raw.NativeIdentity)
                return new(raw.Set, store, raw.Revision,
                    raw with { Set = raw.RawSet! });
        }
        catch { }
        return new(policy.LoadLegacyFile(path));
    }

    internal IManagedConfigurationSource? ForTunnel(TunnelSpec spec)
    {
        // ReferenceEquals requires the exact instance from Set; an equal copy, a missing id or
        // Guid.Empty yields null.
        if (_store is null || _revision is null || spec.TunnelId is not { } id || id == Guid.Empty ||
            !Set.Tunnels.Any(x => ReferenceEquals(x, spec))) return null;
        // An unproven revision makes Register throw, which becomes a null source rather than an
        // error.
        try { _generation!.Register(id, spec.Name, _revision, _raw!); }
        catch { return null; }
        return new Source(_store, _revision, spec.Name, id, _hostInstanceId, _generation!);
    }

    /// <summary>
    /// Returns null for a source that did not come from this launch's store instance.
    /// </summary>
    internal ManagedConfigurationCoordinator? Bind(
        IManagedConfigurationSource source,
        TunnelSupervisor supervisor,
        string name,
        Func<TunnelSpec, IManagedConfigurationSource, Func<CancellationToken, Task>> work,
        CancellationToken hostToken,
        Action<string>? checkpoint = null,
        IEventBus? eventBus = null) => source is not Source value ||
        _store is null || !ReferenceEquals(value.Store, _store) ? null :
        Attach(value, supervisor, name, work, hostToken, checkpoint, eventBus);

    /// <summary>
    /// Prefers the coordinator's generation, then re-registers the tunnel in it; a Register failure
    /// propagates to the caller.
    /// </summary>
    internal void Attach(IManagedConfigurationSource source,
        ManagedConfigurationCoordinator coordinator)
    {
        if (source is not Source value || !ReferenceEquals(value.Store, _store))
            throw new InvalidOperationException("Foreign managed source.");
        value.Generation = coordinator.Generation ?? _generation!;
        value.Generation.Register(value.Id, value.Name, value.LaunchRevision, _raw!);
        value.Controller = coordinator;
    }

    /// <summary>
    /// One id per launch, shared by every Source and coordinator built here.
    /// </summary>
    private readonly Guid _hostInstanceId = Guid.NewGuid();
    internal TunnelSetSpec Set { get; }

    private ManagedConfigurationCoordinator Attach(
        Source value,
        TunnelSupervisor supervisor,
        string name,
        Func<TunnelSpec, IManagedConfigurationSource, Func<CancellationToken, Task>> work,
        CancellationToken hostToken,
        Action<string>? checkpoint,
        IEventBus? eventBus)
    {
        var journal = new RemoteConfigurationJournal(_store!, checkpoint: checkpoint);
        // Pending storage for this tunnel and launch revision is recovered before the coordinator
        // is constructed.
        journal.RecoverPendingManagedStorage(value.Id, value.LaunchRevision);
        var coordinator = new ManagedConfigurationCoordinator(
            _store!, journal, supervisor, name, value.Id, value.LaunchRevision,
            _hostInstanceId, work, hostToken, checkpoint: checkpoint,
            eventBus: eventBus,
            generation: _generation!);
        value.Controller = coordinator;
        return coordinator;
    }

    private sealed class Source : IManagedConfigurationController, IManagedConfigurationSource,
        IManagedConfigurationEligibility
    {
        private readonly TunnelSetStore _store;
        private readonly string _revision;
        private readonly string _name;
        private readonly Guid _id;
        private readonly Guid _hostInstanceId;

        internal Source(
            TunnelSetStore store,
            string revision,
            string name,
            Guid id,
            Guid hostInstanceId,
            ManagedConfigurationGeneration generation) =>
            (_store, _revision, _name, _id, _hostInstanceId, Generation) =
                (store, revision, name, id, hostInstanceId, generation);
        internal TunnelSetStore Store => _store;
        internal Guid Id => _id;
        internal string Name => _name;
        /// <summary>
        /// Replaced by the public Attach when a coordinator brings its own generation.
        /// </summary>
        internal ManagedConfigurationGeneration Generation { get; set; }

        internal ManagedConfigurationCoordinator? Controller { get; set; }

        public bool CanAdvertise(ManagedRunContext run, Guid tunnelId)
        {
            try
            {
                // Every gate must hold: remote configuration on, write admission configured, a
                // coordinator that accepts the run, and a run bound to this host, revision and
                // tunnel.
                if (!(_store.Policy.RemoteConfigurationEnabled &&
                    _store.Policy.RequiresWriteAdmission &&
                    Controller is not null && Controller.CanAdvertise(run.RunId) &&
                    run.Valid() && run.HostInstanceId == HostInstanceId &&
                    run.Revision == _revision && tunnelId == _id)) return false;
                // Throws IOException when storage is not writable; the catch turns that into
                // false.
                _store.Policy.EnsureWriteAdmission();
                // Reloads the store on each call, so a change made outside a tracked commit stops
                // advertising.
                return Generation.Matches(_id, _name,
                    _revision,
                    _store.LoadManagedRawSnapshot());
            }
            catch { return false; }
        }

        /// <summary>
        /// A coordinator's host id overrides the launch-wide one.
        /// </summary>
        public Guid HostInstanceId => Controller?.HostInstanceId ?? _hostInstanceId;
        public string LaunchRevision => _revision;

        public ManagedConfigurationReceipt ReadReceipt(Guid originalCommandId,
            ManagedConfigurationBinding binding) => Controller?.ReadReceipt(originalCommandId, binding) ??
            new("unknown", null, "outcome_unknown");

        public Task<ManagedConfigurationReceipt> DispatchAsync(RemoteConfigurationCommand command,
            ManagedConfigurationBinding binding,
            Func<ManagedConfigurationReceipt, CancellationToken, Task> reply,
            CancellationToken cancellationToken) => Controller is { } controller ?
            controller.DispatchAsync(command, binding, reply, cancellationToken) :
            UnsupportedAsync(reply, cancellationToken);

        /// <summary>
        /// Without a coordinator every command is rejected; a failing reply is ignored and the
        /// receipt is still returned.
        /// </summary>
        private static async Task<ManagedConfigurationReceipt> UnsupportedAsync(
            Func<ManagedConfigurationReceipt, CancellationToken, Task> reply,
            CancellationToken ct)
        {
            var receipt = new ManagedConfigurationReceipt("rejected", null,
                "unsupported_agent");
            try { await reply(receipt, ct).ConfigureAwait(false); } catch { }
            return receipt;
        }

        public ManagedConfigurationProjection? ReadProjection()
        {
            try
            {
                var current = _store.LoadManagedRawSnapshot();
                if (!Generation.Matches(_id, _name,
                        _revision, current))
                    return null;
                var matches = current.Set.Tunnels
                    .Where(x => x.TunnelId == _id && x.Name == _name)
                    .ToArray();
                // A missing or duplicated id and name pair withholds the projection.
                if (matches.Length != 1) return null;
                var spec = matches[0];
                // `redacted` is true when the backend contains '@', '?', '#' or a control character;
                // the backend text is then withheld as null.
                var redacted = spec.Backend.IndexOfAny(['@', '?', '#']) >= 0 ||
                    spec.Backend.Any(char.IsControl);
                var raw = spec.Backend;
                // A TCP backend that does not parse alone is rebuilt from its separate port, for
                // example host h with port 5432 giving "h:5432", provided it has no "${" and the
                // port is 1 to 65535.
                if (!redacted && spec.Protocol == SessionProtocol.Tcp &&
                    !raw.Contains("${", StringComparison.Ordinal) &&
                    spec.TcpPort is { } port && port > 0 && port <= ushort.MaxValue &&
                    !BackendAddress.IsParseable(raw, spec.Protocol)) {
                    var (host, resolvedPort) = BackendAddress.Parse(
                        raw, spec.Protocol, spec.TcpPort);
                    var candidate = host + ":" +
                        resolvedPort.ToString(CultureInfo.InvariantCulture);
                    var parsed = BackendAddress.Parse(
                        candidate, spec.Protocol);
                    // The rebuilt text must parse back to the same host and port, or no projection
                    // is returned.
                    if (parsed != (host, resolvedPort)) return null;
                    raw = candidate;
                }
                // Carries both the store's current revision and the launch revision it was proven
                // against.
                return new(_id, current.Revision, spec.Protocol,
                    redacted ? null : raw, redacted, spec.MaxConcurrentTcpConnections,
                    _revision);
            }
            catch { return null; }
        }
    }
}

/*
 * Holds the parsing and validation rules for one run mode, agent or CLI. It also carries an
 * optional agent license, an environment lookup, the remote configuration flag and an optional
 * write-admission check. Raw parsing resolves against TunnelSetStore.IdentityEnv. Runtime parsing
 * uses the configured environment, then CompleteRuntime fills the agent license and validates.
 * Instances never change: WithWriteAdmission returns a copy.
 */
namespace Tunnel.ClientCore.Configuration.Managed;

using System;
using System.IO;
using Tunnel.ClientCore.Store;

internal sealed class ManagedTunnelSetPolicy
{
    private readonly bool _agent;
    private readonly string? _agentLicense;
    private readonly Func<string, string?> _environment;
    private Func<bool>? _writeAdmission;

    internal bool RemoteConfigurationEnabled { get; }

    /// <summary>
    /// A blank license is stored as null; otherwise it is trimmed.
    /// </summary>
    private ManagedTunnelSetPolicy(
        bool agent,
        string? agentLicense,
        Func<string, string?> environment,
        bool remoteConfigurationEnabled = false) =>
        (_agent, _agentLicense, _environment, RemoteConfigurationEnabled) =
        (agent,
         string.IsNullOrWhiteSpace(agentLicense) ? null : agentLicense.Trim(),
         environment,
         remoteConfigurationEnabled);

    internal static ManagedTunnelSetPolicy ForCli(
        Func<string, string?>? environment = null,
        bool enableRemoteConfiguration = false) => new(
        false, null, environment ?? Environment.GetEnvironmentVariable,
        enableRemoteConfiguration);

    internal static ManagedTunnelSetPolicy ForAgent(
        string? license,
        Func<string, string?>? environment = null,
        bool enableRemoteConfiguration = false) => new(
        true, license, environment ?? Environment.GetEnvironmentVariable,
        enableRemoteConfiguration);

    internal bool RequiresWriteAdmission => _writeAdmission is not null;

    /// <summary>
    /// Returns a new policy with the same settings plus the check; the original keeps no admission.
    /// </summary>
    internal ManagedTunnelSetPolicy WithWriteAdmission(Func<bool> admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        return new(_agent, _agentLicense, _environment,
            RemoteConfigurationEnabled) { _writeAdmission = admission };
    }

    internal void EnsureWriteAdmission()
    {
        // No check configured means storage always counts as available.
        if (_writeAdmission is not null && !_writeAdmission())
            throw new IOException("Managed configuration storage is unavailable.");
    }

    /// <summary>
    /// Strict mode uses the remote-edit loader; the mode flag is !_agent in both branches.
    /// </summary>
    internal TunnelSetSpec ParseRaw(string yaml, bool strict) => strict ?
        TunnelSetSpecLoader.FromYamlForRemoteEdit(
            yaml, TunnelSetStore.IdentityEnv, !_agent) :
        TunnelSetSpecLoader.FromYaml(
            yaml, TunnelSetStore.IdentityEnv, !_agent);

    internal TunnelSetSpec ParseRuntime(string yaml, bool strict = false) =>
        CompleteRuntime(strict
            ? TunnelSetSpecLoader.FromYamlForRemoteEdit(yaml, _environment, !_agent)
            : TunnelSetSpecLoader.FromYaml(yaml, _environment, !_agent));

    internal TunnelSetSpec LoadLegacyFile(string path) => CompleteRuntime(
        TunnelSetSpecLoader.FromFile(path, _environment, !_agent));

    private TunnelSetSpec CompleteRuntime(TunnelSetSpec set)
    {
        // The agent license fills in only when the set's defaults have none, and defaults are
        // reapplied afterwards.
        if (_agent && _agentLicense is not null)
            set = (set with
            {
                Defaults = (set.Defaults ?? new()) with
                {
                    License = set.Defaults?.License ?? _agentLicense
                }
            }).WithDefaultsApplied();
        // Runtime sets are always validated with true, whatever the mode.
        set.Validate(true);
        return set;
    }

    internal void ValidateRawCandidate(TunnelSetSpec raw)
    {
        // For an agent, the candidate is also serialized and strictly reparsed as a runtime set,
        // so it must survive license filling and environment resolution.
        raw.Validate(!_agent);
        if (_agent) ParseRuntime(SerializeRaw(raw), strict: true);
    }

    internal string SerializeRaw(TunnelSetSpec raw) =>
        TunnelSetYaml.Serialize(raw, _agent);
}

/*
 * Reads the tunnel-set YAML that TunnelSetYaml writes (hyphenated names: version, defaults
 * {license, tunnel-host, tunnel-port}, tunnels[]{name, tunnel-id, protocol, backend, tcp-port,
 * license, domain, allow, circuit-breaker, max-concurrent-tcp-connections, enabled}). ${VAR}
 * placeholders are resolved through the given lookup; the raw store lookup returns the placeholder
 * itself, so an edit writes it back unchanged. The remote-edit form also refuses unknown keys.
 */
using System.Text.RegularExpressions;
using Tunnel.ClientCore.Configuration;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Tunnel.ClientCore.Store;

public static partial class TunnelSetSpecLoader
{
    private static readonly IDeserializer Lenient = new DeserializerBuilder()
        .WithNamingConvention(HyphenatedNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

    private static readonly IDeserializer Strict = new DeserializerBuilder()
        .WithNamingConvention(HyphenatedNamingConvention.Instance).Build();

    /// <summary>
    /// Parses a tunnel set. On the command line (<paramref name="cli"/>) every placeholder must
    /// resolve; an agent leaves an unresolved licence empty for its own licence to fill.
    /// </summary>
    public static TunnelSetSpec FromYaml(string yaml, Func<string, string?> env, bool cli) =>
        Parse(yaml, env, cli, Lenient);

    /// <summary>As <see cref="FromYaml"/>, but unknown keys are refused.</summary>
    public static TunnelSetSpec FromYamlForRemoteEdit(string yaml, Func<string, string?> env, bool cli) =>
        Parse(yaml, env, cli, Strict);

    public static TunnelSetSpec FromFile(string path, Func<string, string?> env, bool cli)
    {
        if (!File.Exists(path))
            throw new TunnelSetSpecException($"No tunnel set at {path}.");
        return FromYaml(File.ReadAllText(path), env, cli);
    }

    private static TunnelSetSpec Parse(string yaml, Func<string, string?> env, bool cli, IDeserializer deserializer)
    {
        ArgumentNullException.ThrowIfNull(env);
        ConfigDto? config;
        try
        {
            config = deserializer.Deserialize<ConfigDto?>(yaml ?? string.Empty);
        }
        catch (YamlException ex)
        {
            throw new TunnelSetSpecException($"The tunnel set is not valid YAML: {ex.Message}", ex);
        }

        if (config is null)
            throw new TunnelSetSpecException("The tunnel set is empty.");

        var set = new TunnelSetSpec
        {
            Version = config.Version ?? 1,
            Defaults = config.Defaults is not { } d ? null : new TunnelSetDefaults
            {
                License = Resolve(d.License, env, cli, license: true),
                TunnelHost = Resolve(d.TunnelHost, env, cli),
                TunnelPort = d.TunnelPort,
            },
            Tunnels = (config.Tunnels ?? []).Select(t => new TunnelSpec
            {
                Name = t.Name?.Trim() ?? string.Empty,
                TunnelId = t.TunnelId,
                Protocol = ParseProtocol(t.Protocol, t.Name),
                Backend = Resolve(t.Backend, env, cli) ?? string.Empty,
                TcpPort = t.TcpPort,
                License = Resolve(t.License, env, cli, license: true),
                Domain = Resolve(t.Domain, env, cli),
                Allow = t.Allow is { Count: > 0 } ? t.Allow.Select(a => Resolve(a, env, cli) ?? string.Empty).ToArray() : null,
                CircuitBreaker = t.CircuitBreaker ?? false,
                MaxConcurrentTcpConnections = t.MaxConcurrentTcpConnections ?? 0,
                Enabled = t.Enabled ?? true,
            }).ToArray(),
        }.WithDefaultsApplied();
        set.Validate(false);
        return set;
    }

    private static SessionProtocol ParseProtocol(string? value, string? tunnel) =>
        string.IsNullOrWhiteSpace(value) ? SessionProtocol.Http
        : Enum.TryParse<SessionProtocol>(value.Trim(), ignoreCase: true, out var protocol) && Enum.IsDefined(protocol) ? protocol
        : throw new TunnelSetSpecException($"Tunnel '{tunnel}': unknown protocol '{value}' (use http or tcp).");

    private static string? Resolve(string? value, Func<string, string?> env, bool cli, bool license = false)
    {
        if (value is null || !value.Contains("${", StringComparison.Ordinal))
            return value;

        string? missing = null;
        var resolved = Placeholder().Replace(value, m => env(m.Groups[1].Value) ?? (missing ??= m.Groups[1].Value));
        if (missing is null)
            return resolved;
        if (license && !cli)
            return null;
        throw new TunnelSetSpecException($"Environment variable {missing} is not set (the tunnel set uses ${{{missing}}}).");
    }

    [GeneratedRegex(@"\$\{([A-Za-z_][A-Za-z0-9_]*)\}")]
    private static partial Regex Placeholder();

    private sealed class ConfigDto { public int? Version { get; set; } public DefaultsDto? Defaults { get; set; } public List<TunnelDto>? Tunnels { get; set; } }
    private sealed class DefaultsDto { public string? License { get; set; } public string? TunnelHost { get; set; } public int? TunnelPort { get; set; } }
    private sealed class TunnelDto { public string? Name { get; set; } public Guid? TunnelId { get; set; } public string? Protocol { get; set; } public string? Backend { get; set; } public int? TcpPort { get; set; } public string? License { get; set; } public string? Domain { get; set; } public List<string>? Allow { get; set; } public bool? CircuitBreaker { get; set; } public int? MaxConcurrentTcpConnections { get; set; } public bool? Enabled { get; set; } }
}

/*
 * Turns a TunnelSetSpec into hyphen-named YAML through private DTOs, leaving out null and default
 * values. A license used by every tunnel is lifted into the defaults section, and a tunnel writes
 * its own license only when it differs from that default.
 */
using System.Security.Cryptography;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Tunnel.ClientCore.Configuration.Managed;

internal static class TunnelSetYaml
{
    internal const string LicenseEnvPlaceholder = "${XTUNNEL_LICENSE}";
    /// <summary>
    /// Because defaults are omitted, CircuitBreaker false and MaxConcurrentTcpConnections 0 do not
    /// appear in the output.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder().WithNamingConvention(HyphenatedNamingConvention.Instance).ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitDefaults).Build();

    public static string Serialize(TunnelSetSpec set) => Serialize(set, false);

    internal static string Serialize(TunnelSetSpec set, bool preserveAbsentLicense)
    {
        ArgumentNullException.ThrowIfNull(set);
        // For example, with preserveAbsentLicense false, no default license and two tunnels both
        // licensed "L", the default becomes "L" and neither tunnel writes a license; if the
        // tunnels differ, the default becomes the placeholder and each tunnel keeps its own.
        var defaultLicense = preserveAbsentLicense ? set.Defaults?.License : set.Defaults?.License ?? FirstSharedLicense(set) ?? LicenseEnvPlaceholder;
        var config = new ConfigDto
        {
            Version = set.Version <= 0 ? 1 : set.Version,
            Defaults = !preserveAbsentLicense || set.Defaults is not null ? new DefaultsDto { License = defaultLicense, TunnelHost = set.Defaults?.TunnelHost, TunnelPort = set.Defaults?.TunnelPort } : null,
            Tunnels = set.Tunnels.Select(t => new TunnelDto
            {
                Name = t.Name,
                TunnelId = t.TunnelId,
                Protocol = t.Protocol == SessionProtocol.Tcp ? "tcp" : "http",
                Backend = t.Backend,
                TcpPort = t.TcpPort,
                License = string.Equals(t.License, defaultLicense, StringComparison.Ordinal) ? null : t.License,
                Domain = t.Domain,
                Allow = t.Allow is { Count: > 0 } ? t.Allow.ToList() : null,
                CircuitBreaker = t.CircuitBreaker,
                MaxConcurrentTcpConnections = t.MaxConcurrentTcpConnections,
                Enabled = t.Enabled ? null : false
            }).ToList()
        };
        return Serializer.Serialize(config);
    }

    /// <summary>
    /// Returns null for an empty list, for a blank first license, or when any tunnel's license
    /// differs under ordinal comparison.
    /// </summary>
    private static string? FirstSharedLicense(TunnelSetSpec set)
    {
        if (set.Tunnels.Count == 0) return null;
        var first = set.Tunnels[0].License;
        if (string.IsNullOrWhiteSpace(first) || !set.Tunnels.All(t => string.Equals(t.License, first, StringComparison.Ordinal))) return null;
        return first;
    }

    private sealed class ConfigDto { public int Version { get; set; } public DefaultsDto? Defaults { get; set; } public List<TunnelDto> Tunnels { get; set; } = []; }
    private sealed class DefaultsDto { public string? License { get; set; } public string? TunnelHost { get; set; } public int? TunnelPort { get; set; } }
    private sealed class TunnelDto { public string? Name { get; set; } public Guid? TunnelId { get; set; } public string? Protocol { get; set; } public string? Backend { get; set; } public int? TcpPort { get; set; } public string? License { get; set; } public string? Domain { get; set; } public List<string>? Allow { get; set; } public bool CircuitBreaker { get; set; } public int MaxConcurrentTcpConnections { get; set; } public bool? Enabled { get; set; } }
}

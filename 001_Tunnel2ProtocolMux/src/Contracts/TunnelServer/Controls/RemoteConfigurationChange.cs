using System.Text.Json.Serialization;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The configuration a "configure" command asks for, under the client's remote-configuration names.
/// </summary>
public sealed class RemoteConfigurationChange
{
    [JsonPropertyName("v")]
    public int? V { get; init; }

    [JsonPropertyName("expectedRevision")]
    public string? ExpectedRevision { get; init; }

    [JsonPropertyName("backend")]
    public string? Backend { get; init; }

    [JsonPropertyName("protocol")]
    public SessionProtocol? Protocol { get; init; }

    [JsonPropertyName("maxConcurrentTcpConnections")]
    public int? MaxConcurrentTcpConnections { get; init; }
}

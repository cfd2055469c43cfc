/*
 * Maps the JSON keys authority and client_id onto nullable, init-only string properties for
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace Tunnel2.TunnelServer.Client.Common;

internal sealed class AuthConfigResponse
{
    [JsonPropertyName("authority")]
    public string? Authority { get; init; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; init; }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The System.Text.Json options every contract payload is written and read with:
/// property names as declared, read case-insensitively; enums as names, read as names or numbers.
/// </summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}

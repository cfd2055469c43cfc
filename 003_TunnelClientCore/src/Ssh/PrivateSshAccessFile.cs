using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tunnel.ClientCore.Ssh;

/// <summary>
/// The access file of a private SSH service: which tunnel, the relay's WebSocket address, and the
/// bearer key whose hash the serving side presented at its handshake. Whoever holds the file can
/// connect (<c>xtunnel ssh --connect FILE</c>), so it is written owner-only.
/// </summary>
public sealed record PrivateSshAccessFile(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("tunnelId")] Guid TunnelId,
    [property: JsonPropertyName("relayUrl")] Uri? RelayUrl,
    [property: JsonPropertyName("key")] string Key)
{
    /// <summary>Reads an access file; a file that is not one throws <see cref="InvalidDataException"/>.</summary>
    public static PrivateSshAccessFile Read(string path)
    {
        try
        {
            var file = JsonSerializer.Deserialize<PrivateSshAccessFile>(File.ReadAllBytes(path));
            if (file is { Version: 1 } && file.TunnelId != Guid.Empty && !string.IsNullOrWhiteSpace(file.Key))
            {
                return file;
            }
        }
        catch (JsonException)
        {
        }

        throw new InvalidDataException($"'{path}' is not a private SSH access file.");
    }
}

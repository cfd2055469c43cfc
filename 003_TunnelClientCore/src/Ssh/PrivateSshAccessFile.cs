using System.Text.Json;

namespace Tunnel.ClientCore.Ssh;

/// <summary>
/// The private SSH access file (<c>--access-file</c>): the relay's SSH WebSocket URL of one private SSH service and the
/// bearer key that opens it. Whoever holds the file can connect, so it is written owner-only.
/// </summary>
public sealed record PrivateSshAccessFile(int Version, Uri Relay, Guid TunnelId, string Key)
{
    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Reads and checks an access file; a file that is not one throws <see cref="InvalidDataException"/>.</summary>
    public static PrivateSshAccessFile Read(string path)
    {
        PrivateSshAccessFile? file;
        try
        {
            file = JsonSerializer.Deserialize<PrivateSshAccessFile>(File.ReadAllBytes(path), Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Not a private SSH access file: " + path, ex);
        }

        return file is { Version: CurrentVersion, Relay.IsAbsoluteUri: true, Key.Length: > 0 } && file.TunnelId != Guid.Empty
               && (file.Relay.Scheme == "wss" || file.Relay.Scheme == "ws")
            ? file
            : throw new InvalidDataException("Not a private SSH access file: " + path);
    }

    public void Write(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!Directory.Exists(directory))
        {
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
            else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using var stream = new FileStream(path, options);
        JsonSerializer.Serialize(stream, this, Json);
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tunnel.ClientCore.Identity;

namespace Tunnel.ClientCore.Ssh;

/// <summary>
/// The private SSH service this process shares through the relay, with no public port: a bearer
/// key whose hash the handshake presents (<see cref="KeyHash"/>), and the access file that hands
/// the key to the connecting side once the tunnel is up (<see cref="Save"/>). An existing access
/// file at the chosen path keeps its key, so a restart leaves the file people hold working.
/// </summary>
public sealed class PrivateSshHost
{
    private readonly string? _requestedPath;
    private readonly string _name;
    private readonly string _key;

    /// <param name="accessFilePath"><c>--access-file</c>, or null for <see cref="DefaultDirectory"/>.</param>
    /// <param name="name">The tunnel's name or target, part of the default file name.</param>
    public PrivateSshHost(string? accessFilePath, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _requestedPath = string.IsNullOrWhiteSpace(accessFilePath) ? null : Path.GetFullPath(accessFilePath);
        _name = name;
        _key = TryReadKey(_requestedPath)
            ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        KeyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_key))).ToLowerInvariant();
        AccessFilePath = _requestedPath;
    }

    /// <summary><c>~/.xtunnel/ssh</c>.</summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xtunnel", "ssh");

    /// <summary>Lower-case hex SHA-256 of the access key, sent in the handshake.</summary>
    public string KeyHash { get; }

    /// <summary>Where the access file is (or will be, once the tunnel id is known) written.</summary>
    public string? AccessFilePath { get; private set; }

    /// <summary>
    /// Writes the access file for the tunnel the relay assigned (owner-only, through a temp file and
    /// a move). IO and permission failures are left to the caller.
    /// </summary>
    public void Save(Uri? relayUrl, Guid tunnelId)
    {
        var safeName = string.Concat(_name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_'));
        var path = _requestedPath ?? Path.Combine(DefaultDirectory, $"{safeName}-{tunnelId:D}.json");
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory))
        {
            FileAutoTunnelIdentity.EnsurePrivateDirectory(directory);
        }

        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = FileAutoTunnelIdentity.OpenPrivate(temporary, FileMode.CreateNew))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(new PrivateSshAccessFile(1, tunnelId, relayUrl, _key)));
        }

        File.Move(temporary, path, overwrite: true);
        AccessFilePath = path;
    }

    private static string? TryReadKey(string? path)
    {
        try
        {
            return path is not null && File.Exists(path) ? PrivateSshAccessFile.Read(path).Key : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

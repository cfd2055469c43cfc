using System.Security.Cryptography;
using System.Text;

namespace Tunnel.ClientCore.Ssh;

/// <summary>
/// A private SSH service published without a public port (<c>xtunnel ssh --private</c>). The handshake carries only the
/// hash of a fresh key; once the relay has taken the tunnel, <see cref="Save"/> writes the key and the relay's SSH
/// WebSocket URL to the access file that <c>xtunnel ssh --connect/--proxy</c> use.
/// </summary>
public sealed class PrivateSshHost
{
    private readonly string _key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private readonly string _nameOrTarget;

    /// <param name="accessFile">The <c>--access-file</c> path, or <c>null</c> for <c>~/.xtunnel/ssh/&lt;name-or-target&gt;-&lt;tunnel-id&gt;.json</c>.</param>
    /// <param name="nameOrTarget">The tunnel's <c>--name</c>, or the published target, naming the default file.</param>
    public PrivateSshHost(string? accessFile, string nameOrTarget)
    {
        AccessFilePath = accessFile is null ? null : Path.GetFullPath(accessFile);
        _nameOrTarget = nameOrTarget;
        KeyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_key)));
    }

    /// <summary>SHA-256 (hex) of the access key, sent in the handshake as <c>PrivateSshKeyHash</c>.</summary>
    public string KeyHash { get; }

    /// <summary>Where the access file is (or will be) written; the default path is known once the tunnel id is.</summary>
    public string? AccessFilePath { get; private set; }

    /// <summary>Writes the access file for the tunnel, reached through the relay that announced <paramref name="wssRescueUrl"/>.</summary>
    public void Save(Uri? wssRescueUrl, Guid tunnelId)
    {
        ArgumentNullException.ThrowIfNull(wssRescueUrl);
        AccessFilePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xtunnel", "ssh",
            string.Concat(_nameOrTarget.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '-')) + "-" + tunnelId.ToString("D") + ".json");
        var relay = new UriBuilder(wssRescueUrl) { Path = "/ssh/" + tunnelId.ToString("D"), Query = "", Fragment = "" }.Uri;
        new PrivateSshAccessFile(PrivateSshAccessFile.CurrentVersion, relay, tunnelId, _key).Write(AccessFilePath);
    }
}

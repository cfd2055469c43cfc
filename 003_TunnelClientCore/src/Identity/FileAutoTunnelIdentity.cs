using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Identity;

/// <summary>
/// <see cref="IAutoTunnelIdentity"/> over one small file per slot and licence key:
/// <c>{state}/slots/{hash(key)}/{hash(slot)}.json</c>, holding the slot name, the client instance id
/// the slot connects as, and the tunnel id and backend it last remembered. A restart with the same
/// slot (e.g. <c>--name</c>) therefore comes back as the same client to the same tunnel.
///
/// <para>Also holds the private-file helpers the other state files (licence keys, machine id) use.</para>
/// </summary>
public sealed class FileAutoTunnelIdentity : IAutoTunnelIdentity
{
    /// <summary>Directory under the state directory that holds the slot files.</summary>
    public const string DirectoryName = "slots";

    private static readonly object Gate = new();
    private readonly string _stateDirectory;
    private readonly string _slot;

    public FileAutoTunnelIdentity(string stateDirectory, string slot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(slot);
        _stateDirectory = stateDirectory;
        _slot = slot.Trim();
    }

    /// <summary>The slot name this identity resolves.</summary>
    public string Slot => _slot;

    /// <summary>
    /// The slot's stored client instance and tunnel id for this licence key, created on first use.
    /// Without a licence key there is no account to remember anything for: the slot is not owned.
    /// </summary>
    public AutoTunnelSlot Resolve(string? licenseSecret, SessionProtocol protocol)
    {
        if (string.IsNullOrWhiteSpace(licenseSecret))
        {
            return new AutoTunnelSlot(Guid.NewGuid(), null, ownsSlot: false, _ => { });
        }

        var path = SlotPath(_stateDirectory, LicenceKeyHash(licenseSecret.Trim()), _slot);
        SlotRecord record;
        lock (Gate)
        {
            record = TryReadSlot(path) ?? new SlotRecord { Slot = _slot, ClientInstanceId = Guid.NewGuid() };
            if (!File.Exists(path))
            {
                TryWriteSlot(path, record);
            }
        }

        return new AutoTunnelSlot(
            record.ClientInstanceId,
            record.TunnelId,
            ownsSlot: true,
            remember: tunnelId => Update(path, r => r with { TunnelId = tunnelId }),
            rememberTarget: (host, port) => Update(path, r => r with { BackendHost = host, BackendPort = port }));
    }

    /// <summary>Every slot of one licence key that has remembered a tunnel.</summary>
    public static IEnumerable<KnownSlotTunnel> ReadKnownTunnels(string stateDirectory, string licenceKeyHash)
    {
        var directory = Path.Combine(stateDirectory, DirectoryName, licenceKeyHash);
        string[] files;
        try
        {
            files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            files = [];
        }

        return files
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(TryReadSlot)
            .Where(record => record is { TunnelId: not null } && record.TunnelId != Guid.Empty && !string.IsNullOrEmpty(record.Slot))
            .Select(record => new KnownSlotTunnel(record!.Slot, record.TunnelId!.Value, licenceKeyHash))
            .ToArray();
    }

    /// <summary>The name a licence key is filed under: lower-case hex SHA-256 of its UTF-8 text.</summary>
    public static string LicenceKeyHash(string licenseSecret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseSecret))).ToLowerInvariant();

    /// <summary>Opens a file that only the owner may read (mode 0600 when created on POSIX).</summary>
    public static FileStream OpenPrivate(string path, FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = mode == FileMode.Open ? FileAccess.Read : FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows() && mode != FileMode.Open)
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return new FileStream(path, options);
    }

    /// <summary>Sets the POSIX mode of a file, or its owner-only ACL on Windows.</summary>
    public static void RestrictToOwner(string path, UnixFileMode mode)
    {
        if (OperatingSystem.IsWindows())
        {
            FileLicenseKeyStore.RestrictWindowsFileToOwner(path);
        }
        else
        {
            File.SetUnixFileMode(path, mode);
        }
    }

    /// <summary>Creates the directory (mode 0700 on POSIX) if it does not exist yet.</summary>
    public static void EnsurePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
        }
        else
        {
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    private static string SlotPath(string stateDirectory, string licenceKeyHash, string slot) =>
        Path.Combine(stateDirectory, DirectoryName, licenceKeyHash, LicenceKeyHash(slot)[..32] + ".json");

    private static void Update(string path, Func<SlotRecord, SlotRecord> change)
    {
        lock (Gate)
        {
            if (TryReadSlot(path) is { } current)
            {
                TryWriteSlot(path, change(current));
            }
        }
    }

    private static SlotRecord? TryReadSlot(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<SlotRecord>(File.ReadAllBytes(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Remembering is an optimisation: a failed write leaves this session working and the next start fresh.</summary>
    private static void TryWriteSlot(string path, SlotRecord record)
    {
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            EnsurePrivateDirectory(Path.GetDirectoryName(directory)!);
            EnsurePrivateDirectory(directory);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = OpenPrivate(temporary, FileMode.CreateNew))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(record));
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record SlotRecord
    {
        public string Slot { get; init; } = "";
        public Guid ClientInstanceId { get; init; }
        public Guid? TunnelId { get; init; }
        public string? BackendHost { get; init; }
        public int? BackendPort { get; init; }
    }
}

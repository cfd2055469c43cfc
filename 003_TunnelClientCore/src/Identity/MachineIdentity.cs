namespace Tunnel.ClientCore.Identity;

/// <summary>
/// The account's one machine identity, kept in a file under the account's state directory and guarded against interleaving
/// reads and writes within the process.
/// </summary>
public static class MachineIdentity
{
    /// <summary>File name under the account's state directory.</summary>
    public const string FileName = "machine-id";

    /// <summary>Guards every read and write of the one machine file, so none can observe another's half-finished work.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The stored identity, or a new one written (owner-only, through a temp file and a move) when none is stored yet.
    /// </summary>
    public static Guid GetOrCreate(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        var path = Path.Combine(stateDirectory, FileName);
        lock (Gate)
        {
            if (TryRead(path) is { } existing)
            {
                return existing;
            }

            var created = Guid.NewGuid();
            FileAutoTunnelIdentity.EnsurePrivateDirectory(stateDirectory);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = FileAutoTunnelIdentity.OpenPrivate(temporary, FileMode.CreateNew))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(created.ToString()));
            }

            File.Move(temporary, path, overwrite: true);
            return created;
        }
    }

    /// <summary>Reads the stored identity, or <c>null</c> when the file is absent, unreadable or holds no usable value.</summary>
    private static Guid? TryRead(string path)
    {
        try
        {
            return File.Exists(path)
                && Guid.TryParse(File.ReadAllText(path, System.Text.Encoding.UTF8).Trim(), out var value)
                && value != Guid.Empty
                    ? value
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

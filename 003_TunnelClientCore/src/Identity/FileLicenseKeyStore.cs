using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Tunnel.ClientCore.Identity;

/// <summary>One secret the store remembers, paired with the hash it is filed under (both already formed — no work is left to do).</summary>
public sealed record StoredLicenseKey(string LicenceKeyHash, string LicenseSecret)
{
    /// <summary>Shows the hash only, so the secret never ends up in a log line.</summary>
    public override string ToString() => "StoredLicenseKey { LicenceKeyHash = " + LicenceKeyHash + " }";
}

/// <summary>
/// <see cref="ILicenseKeyStore"/> over one file per key: <c>{directory}/{hash(key)}.key</c>, holding the key’s UTF-8 text.
///
/// The file name is the key’s hash itself, so retrieval needs no manifest, no index, and no second read — it is
/// a name lookup. Writing the same key twice is naturally idempotent (same name, same content). Each file is its own unit of I/O,
/// so no other file is touched when one is written, removed or damaged.
///
/// <para>Writes go through a temp file and a move, so a crash mid-write cannot leave a torn secret at a real path. A collision
/// between two secrets is cryptographically improbable; the later write wins by being last.</para>
///
/// <para>File mode <c>0600</c> on POSIX; an owner-only ACL on Windows for both the files and their directories.</para>
/// </summary>
public sealed class FileLicenseKeyStore : ILicenseKeyStore
{
    /// <summary>Directory created under the state directory; kept separate from the machine identity file so neither can be mistaken for the other.</summary>
    public const string DirectoryName = "credentials";

    /// <summary>File extension of each stored secret.</summary>
    public const string FileExtension = ".key";

    private readonly string _directory;

    /// <summary>Deletion seam for tests; in production it is always <see cref="File.Delete(string)"/>.</summary>
    internal Action<string> DeleteFile { get; init; } = File.Delete;

    /// <summary>Binds the store to the account’s state directory; the <c>credentials</c> directory under it is not created until first use.</summary>
    public FileLicenseKeyStore(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        _directory = Path.Combine(stateDirectory, DirectoryName);
    }

    /// <summary>The directory holding the stored keys (may not exist yet).</summary>
    public string DirectoryPath => _directory;

    /// <inheritdoc />
    public void Remember(string licenseSecret)
    {
        if (string.IsNullOrWhiteSpace(licenseSecret))
        {
            // An empty key has no secret to remember.
            return;
        }

        var secret = licenseSecret.Trim();

        try
        {
            EnsureOwnerOnlyDirectory(Path.GetDirectoryName(_directory)!);
            EnsureOwnerOnlyDirectory(_directory);

            var destination = PathFor(FileAutoTunnelIdentity.LicenceKeyHash(secret));
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";

            using (var stream = FileAutoTunnelIdentity.OpenPrivate(temporary, FileMode.CreateNew))
            {
                var bytes = Encoding.UTF8.GetBytes(secret);
                stream.Write(bytes, 0, bytes.Length);
            }

            RestrictWindowsFileToOwner(temporary);
            // Overwrite: the same secret maps to the same file name, so a rewrite is the normal case, and writing identical bytes
            // again is exactly the idempotency this method promises.
            File.Move(temporary, destination, overwrite: true);
            FileAutoTunnelIdentity.RestrictToOwner(
                destination,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Remembering is an optimisation, never a correctness requirement: the caller still has the secret in memory
            // for this session.
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<StoredLicenseKey> ReadAll()
    {
        var found = new List<StoredLicenseKey>();

        string[] files;
        try
        {
            if (!Directory.Exists(_directory))
            {
                return found;
            }

            files = Directory.GetFiles(_directory, "*" + FileExtension);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return found;
        }

        // Stable order, so the same machine makes the same decisions every start rather than depending on directory enumeration.
        foreach (var path in files.OrderBy(path => path, StringComparer.Ordinal))
        {
            try
            {
                var secret = File.ReadAllText(path, Encoding.UTF8).Trim();
                var fileHash = Path.GetFileNameWithoutExtension(path);

                if (secret.Length > 0 &&
                    string.Equals(FileAutoTunnelIdentity.LicenceKeyHash(secret), fileHash, StringComparison.Ordinal))
                {
                    found.Add(new StoredLicenseKey(fileHash, secret));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be read is skipped: one unreadable secret does not hide the other licences.
            }
        }

        return found;
    }

    /// <inheritdoc />
    public LicenseKeyForgetResult ForgetAll()
    {
        if (!Directory.Exists(_directory))
        {
            return new LicenseKeyForgetResult(Deleted: 0, FailedFiles: Array.Empty<string>());
        }

        var deleted = 0;
        var failed = new List<string>();

        // Every file, not just the ones this store would itself read back, so a stray file in here is forgotten like any other
        // rather than left holding a secret.
        foreach (var path in Directory.GetFiles(_directory))
        {
            try
            {
                DeleteFile(path);
                deleted += path.EndsWith(FileExtension, StringComparison.Ordinal) ? 1 : 0;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Counted, not thrown: the secrets not deleted here stay retrievable, so forgetting is not actually complete,
                // and the caller is what has to say so.
                failed.Add(path);
            }
        }

        return new LicenseKeyForgetResult(deleted, failed);
    }

    private string PathFor(string licenceKeyHash) => Path.Combine(_directory, licenceKeyHash + FileExtension);

    /// <summary>
    /// Creates the directory if needed as a private directory and, on Windows, restricts its ACL to the owner.
    /// </summary>
    internal static void EnsureOwnerOnlyDirectory(string path)
    {
        FileAutoTunnelIdentity.EnsurePrivateDirectory(path);

        if (OperatingSystem.IsWindows())
        {
            RestrictWindowsDirectoryToOwner(path);
        }
    }

    /// <summary>Replaces a Windows file ACL with inheritance disabled and only the current user holding full access.</summary>
    internal static void RestrictWindowsFileToOwner(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var security = new FileSecurity();
        ApplyOwnerOnly(security, InheritanceFlags.None);
        new FileInfo(path).SetAccessControl(security);
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictWindowsDirectoryToOwner(string path)
    {
        var security = new DirectorySecurity();
        ApplyOwnerOnly(security, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        new DirectoryInfo(path).SetAccessControl(security);
    }

    [SupportedOSPlatform("windows")]
    internal static void ApplyOwnerOnly(FileSystemSecurity security, InheritanceFlags inheritance)
    {
        var owner = WindowsIdentity.GetCurrent().User
            ?? throw new UnauthorizedAccessException("The current Windows user has no security identifier.");

        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(owner);
        security.AddAccessRule(new FileSystemAccessRule(
            owner,
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
    }
}

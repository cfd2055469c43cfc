using System.Text.Json;
using Tunnel.ClientCore.Identity;

namespace Tunnel.ClientCore.Access;

/// <summary>
/// The account SSH state under the per-user state directory: this machine's registration and the cached account session.
/// Files are written owner-only through a temp file and a move, so a crash cannot leave a torn file behind.
/// </summary>
public sealed class AccessStateStore
{
    /// <summary>This machine's account SSH registration (holds the agent credential).</summary>
    public const string RegistrationFileName = "access-registration.json";

    /// <summary>The cached account session (access and refresh tokens).</summary>
    public const string SessionFileName = "account-session.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public AccessStateStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = directory;
    }

    public string DirectoryPath { get; }

    /// <summary>The stored registration, or <c>null</c> when this machine is not registered.</summary>
    public AccessRegistration? Registration => Read<AccessRegistration>(RegistrationFileName);

    public void SaveRegistration(AccessRegistration registration) => Write(RegistrationFileName, registration);

    /// <summary>The cached account session, or <c>null</c> when nobody is signed in.</summary>
    public AccountToken? Token => Read<AccountToken>(SessionFileName);

    public void SaveToken(AccountToken token) => Write(SessionFileName, token);

    /// <summary>Forgets the signed-in account session. The machine registration stays: it belongs to the machine, not the session.</summary>
    public void ForgetAccount()
    {
        var path = Path.Combine(DirectoryPath, SessionFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private T? Read<T>(string fileName) where T : class
    {
        var path = Path.Combine(DirectoryPath, fileName);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) : null;
    }

    private void Write<T>(string fileName, T value)
    {
        FileAutoTunnelIdentity.EnsurePrivateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, fileName);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = FileAutoTunnelIdentity.OpenPrivate(temporary, FileMode.CreateNew))
        {
            JsonSerializer.Serialize(stream, value, Json);
        }

        File.Move(temporary, path, overwrite: true);
    }
}

using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore.Access;
using Xunit;

namespace Tunnel.Tests;

[Collection(AppCommandCollection.Name)]
public sealed class LogoutCommandTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("xtunnel-home-").FullName;
    private readonly IDisposable _environment;

    public LogoutCommandTests() => _environment = AppCommandRun.Environment(("HOME", _home));

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task Logout_forgets_the_account_session_and_every_stored_licence_key()
    {
        var session = Path.Combine(CliAutoTunnel.StateDirectory, AccessStateStore.SessionFileName);
        CliAutoTunnel.LicenseKeys.Remember("first-secret");
        File.WriteAllText(session, "{}");
        CliAutoTunnel.LicenseKeys.Remember("second-secret");
        Assert.Equal(2, CliAutoTunnel.LicenseKeys.ReadAll().Count);

        var (code, output) = await AppCommandRun.RunAsync("logout");

        Assert.Equal(0, code);
        Assert.Contains("Removed 2 stored licence key(s).", output);
        Assert.Empty(CliAutoTunnel.LicenseKeys.ReadAll());
        Assert.False(File.Exists(session));
    }

    [Fact]
    public async Task Logout_without_stored_keys_says_there_is_nothing_to_remove()
    {
        var (code, output) = await AppCommandRun.RunAsync("logout");

        Assert.Equal(0, code);
        Assert.Contains("No licence key is stored on this computer.", output);
    }
}

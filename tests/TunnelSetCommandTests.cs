using Tunnel.ClientCore.Cidr;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Configuration.Managed;
using Xunit;

namespace Tunnel.Tests;

[Collection(AppCommandCollection.Name)]
public sealed class TunnelSetCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xtunnel-set-").FullName;
    private string ConfigPath => Path.Combine(_dir, "tunnels.yml");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private Task<(int Code, string Output)> Tunnel(params string[] args) =>
        AppCommandRun.RunAsync(["tunnel", "--config", ConfigPath, .. args]);

    private TunnelSetSpec Saved() => new TunnelSetStore(ConfigPath).LoadForEdit();

    [Fact]
    public async Task Add_writes_the_tunnel_to_the_set_file()
    {
        var (code, output) = await Tunnel("add", "web", "--http", "3000", "--allow", "10.0.0.0/8,2001:db8::/32");

        Assert.Equal(0, code);
        Assert.Contains("[ADDED] web (http → localhost:3000)", output);
        var web = Assert.Single(Saved().Tunnels);
        Assert.Equal(("web", "localhost:3000", true), (web.Name, web.Backend, web.Enabled));
        Assert.Equal(new[] { "10.0.0.0/8", "2001:db8::/32" }, web.Allow);
    }

    [Fact]
    public async Task Without_config_the_set_file_comes_from_XTUNNEL_CONFIG_FILE()
    {
        using var _ = AppCommandRun.Environment(("XTUNNEL_CONFIG_FILE", ConfigPath));

        var (code, output) = await AppCommandRun.RunAsync("tunnel", "add", "web", "--http", "3000");

        Assert.Equal(0, code);
        Assert.Contains($"Config: {ConfigPath}", output);
        Assert.Equal("web", Assert.Single(Saved().Tunnels).Name);
    }

    [Fact]
    public async Task List_shows_each_tunnel_or_says_there_is_no_set()
    {
        var (emptyCode, empty) = await Tunnel("list");
        Assert.Equal(0, emptyCode);
        Assert.Contains("No tunnel set configured.", empty);

        await Tunnel("add", "web", "--http", "3000");
        await Tunnel("add", "db", "--tcp", "5432");
        await Tunnel("stop", "db");

        var (code, output) = await Tunnel("list");
        Assert.Equal(0, code);
        Assert.Matches(@"web\s*│\s*http\s*│\s*localhost:3000.*enabled", output);
        Assert.Matches(@"db\s*│\s*tcp\s*│\s*localhost:5432.*stopped", output);
    }

    [Fact]
    public async Task Rename_renames_and_refuses_an_existing_name()
    {
        await Tunnel("add", "web", "--http", "3000");
        await Tunnel("add", "api", "--http", "8080");

        Assert.Equal(0, (await Tunnel("rename", "web", "site")).Code);
        Assert.Equal(new[] { "site", "api" }, Saved().Tunnels.Select(t => t.Name));

        var (code, output) = await Tunnel("rename", "site", "API");
        Assert.Equal(1, code);
        Assert.Contains("A tunnel named 'API' already exists.", output);
        Assert.Equal(new[] { "site", "api" }, Saved().Tunnels.Select(t => t.Name));
    }

    [Fact]
    public async Task Stop_and_start_flip_the_tunnel_and_report_a_repeat_as_nothing_to_change()
    {
        await Tunnel("add", "web", "--http", "3000");

        var (stopCode, stopped) = await Tunnel("stop", "web");
        Assert.Equal(0, stopCode);
        Assert.Contains("[STOPPED] web", stopped);
        Assert.False(Saved().Tunnels[0].Enabled);

        var before = File.ReadAllText(ConfigPath);
        var (againCode, again) = await Tunnel("stop", "web");
        Assert.Equal(0, againCode);
        Assert.Contains("was already disabled — nothing to change.", again);
        Assert.Equal(before, File.ReadAllText(ConfigPath));

        var (startCode, started) = await Tunnel("start", "web");
        Assert.Equal(0, startCode);
        Assert.Contains("[STARTED] web", started);
        Assert.True(Saved().Tunnels[0].Enabled);
    }

    [Fact]
    public async Task Rm_removes_the_tunnel_and_the_last_one_takes_the_file_with_it()
    {
        await Tunnel("add", "web", "--http", "3000");
        await Tunnel("add", "db", "--tcp", "5432");

        Assert.Equal(0, (await Tunnel("rm", "web")).Code);
        Assert.Equal(new[] { "db" }, Saved().Tunnels.Select(t => t.Name));

        var (code, output) = await Tunnel("rm", "db");
        Assert.Equal(0, code);
        Assert.Contains("config removed", output);
        Assert.False(File.Exists(ConfigPath));
    }

    [Theory]
    [InlineData("add", "WEB", "--http", "4000")]
    [InlineData("rm", "nope")]
    [InlineData("start", "nope")]
    [InlineData("add", "api", "--http", "4000", "--allow", "10.0.0.0/8,10.1/16")]
    public async Task Refused_edits_exit_1_and_leave_the_file_as_it_was(params string[] args)
    {
        await Tunnel("add", "web", "--http", "3000");
        var before = File.ReadAllText(ConfigPath);

        var (code, output) = await Tunnel(args);

        Assert.Equal(1, code);
        Assert.Contains("[ERROR]", output);
        Assert.Equal(before, File.ReadAllText(ConfigPath));
    }

    [Theory]
    [InlineData("192.168.1.0/24", true)]
    [InlineData("2001:db8::/128", true)]
    [InlineData("10.0.0.0", false)]
    [InlineData("10.0/8", false)]
    [InlineData("10.0.0.0/33", false)]
    [InlineData("::1/129", false)]
    [InlineData("10.0.0.0/-1", false)]
    [InlineData("host.example/24", false)]
    public void CidrValidator_accepts_only_a_full_address_with_a_prefix_that_fits(string entry, bool valid)
    {
        var result = CidrValidator.Parse([entry, " "]);

        Assert.Equal(valid ? new[] { entry } : [], result.Cidrs);
        Assert.Equal(valid ? [] : new[] { entry }, result.Invalid);
    }
}

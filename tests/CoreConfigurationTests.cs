using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Configuration.Managed;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Store;
using Tunnel.ClientCore.Supervision;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Xunit;

namespace Tunnel.Tests;

public sealed class CoreConfigurationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xtunnel-core-").FullName;
    private string SetPath => Path.Combine(_dir, "tunnels.yml");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static TunnelSpec Web(string? license = null) =>
        new() { Name = "web", Backend = "localhost:3000", License = license };

    private static TunnelSpec Db(string? license = null) => new()
    {
        Name = "db", TunnelId = Guid.NewGuid(), Protocol = SessionProtocol.Tcp, Backend = "localhost:5432",
        License = license, MaxConcurrentTcpConnections = 8, Enabled = false,
    };

    [Fact]
    public async Task Store_refuses_a_save_over_a_newer_revision_and_waits_for_the_lock()
    {
        var first = new TunnelSetStore(SetPath);
        first.Save(new TunnelSetSpec { Tunnels = [Web()] });
        var second = new TunnelSetStore(SetPath);
        var seen = second.LoadForEdit();

        first.Save(first.LoadForEdit() with { Tunnels = [Web(), Db()] });
        var conflict = Assert.Throws<TunnelSetSpecException>(() => second.Save(seen with { Tunnels = [] }));
        Assert.Contains("changed since it was loaded", conflict.Message);
        Assert.Equal(2, new TunnelSetStore(SetPath).LoadForEdit().Tunnels.Count);

        var held = new FileStream(SetPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var save = Task.Run(() => first.Save(first.LoadForEdit() with { Tunnels = [Web()] }));
        await Task.Delay(300);
        Assert.False(save.IsCompleted);
        held.Dispose();
        await save.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(new TunnelSetStore(SetPath).LoadForEdit().Tunnels);
    }

    [Fact]
    public void Yaml_round_trip_keeps_defaults_and_placeholders()
    {
        // A shared licence is lifted into defaults; each tunnel gets it back on load.
        var shared = TunnelSetYaml.Serialize(new TunnelSetSpec { Tunnels = [Web("L-1"), Db("L-1")] });
        var loaded = TunnelSetSpecLoader.FromYaml(shared, _ => null, cli: true);
        Assert.Equal("L-1", loaded.Defaults!.License);
        Assert.All(loaded.Tunnels, t => Assert.Equal("L-1", t.License));
        var db = loaded.Tunnels[1];
        Assert.Equal((SessionProtocol.Tcp, 8, false), (db.Protocol, db.MaxConcurrentTcpConnections, db.Enabled));
        Assert.True(loaded.Tunnels[0].Enabled);

        // Without a licence the writer leaves the ${XTUNNEL_LICENSE} placeholder: resolved at run
        // time, kept as written by an edit, and refused on the command line when unset.
        var yaml = TunnelSetYaml.Serialize(new TunnelSetSpec { Tunnels = [Web()] });
        Assert.Contains("${XTUNNEL_LICENSE}", yaml);
        var run = TunnelSetSpecLoader.FromYaml(yaml, name => name == "XTUNNEL_LICENSE" ? "secret" : null, cli: true);
        Assert.Equal("secret", run.Tunnels[0].License);
        Assert.Equal(yaml, TunnelSetYaml.Serialize(TunnelSetSpecLoader.FromYaml(yaml, TunnelSetStore.IdentityEnv, cli: true)));
        Assert.Throws<TunnelSetSpecException>(() => TunnelSetSpecLoader.FromYaml(yaml, _ => null, cli: true));
        Assert.Null(TunnelSetSpecLoader.FromYaml(yaml, _ => null, cli: false).Tunnels[0].License);
        Assert.Throws<TunnelSetSpecException>(() => TunnelSetSpecLoader.FromYamlForRemoteEdit(yaml + "extra: 1\n", TunnelSetStore.IdentityEnv, cli: true));
    }

    [Fact]
    public async Task Control_commands_stop_and_start_a_supervised_tunnel_by_intent_version()
    {
        var starts = 0;
        var set = new TunnelSetSpec { Tunnels = [Web("L-1")] };
        await using var supervisor = TunnelSupervisor.FromSpec(set,
            _ => async ct => { Interlocked.Increment(ref starts); await Task.Delay(Timeout.Infinite, ct); },
            _ => true, _ => null!);
        var bus = new EventBus();
        using var dispatcher = new TunnelControlDispatcher(supervisor, "web", bus);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = supervisor.RunUntilCancelledAsync(cts.Token);
        await WaitUntil(() => starts == 1);
        var (tunnel, license) = (Guid.NewGuid(), Guid.NewGuid());

        async Task<(string Result, string State, string? Reason)> Send<T>(T command) where T : ControlCommandRequested
        {
            bus.Publish(command);
            var outcome = await command.Dispatched.WaitAsync(TimeSpan.FromSeconds(10));
            return (outcome.Result, outcome.State, outcome.Reason);
        }
        StopRequested Stop(long? version) => new() { CommandId = Guid.NewGuid(), TunnelId = tunnel, LicenseId = license, IntentVersion = version, RequireIntentVersion = true };
        StartRequested Start(long? version) => new() { CommandId = Guid.NewGuid(), TunnelId = tunnel, LicenseId = license, IntentVersion = version, RequireIntentVersion = true };

        Assert.Equal(("rejected", "running", "stale-or-unconfirmed-intent"), await Send(Stop(null)));
        Assert.Equal(("applied", "stopped", null), await Send(Stop(5)));
        Assert.Equal("rejected", (await Send(Start(4))).Result);
        Assert.Equal(1, starts);
        Assert.Equal(("applied", "running", null), await Send(Start(6)));
        await WaitUntil(() => starts == 2);
        Assert.Equal("already-in-state", (await Send(Start(7))).Result);

        await cts.CancelAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Remote_configure_swaps_the_backend_through_the_coordinator_and_refuses_stale_or_late_commands()
    {
        new TunnelSetStore(SetPath).Save(new TunnelSetSpec { Tunnels = [Db("L-1") with { Enabled = true }] });
        var launch = ManagedTunnelSetLaunch.Load(SetPath);
        var spec = launch.Set.Tunnels.Single();
        var source = launch.ForTunnel(spec)!;
        var backends = new System.Collections.Concurrent.ConcurrentQueue<string>();
        Func<TunnelSpec, IManagedConfigurationSource, Func<CancellationToken, Task>> work =
            (s, _) => async ct => { backends.Enqueue(s.Backend); await Task.Delay(Timeout.Infinite, ct); };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var supervisor = TunnelSupervisor.FromSpec(launch.Set, s => work(s, source), _ => true, _ => null!);
        var run = supervisor.RunUntilCancelledAsync(cts.Token);
        await using var coordinator = launch.Bind(source, supervisor, "db", work, cts.Token)!;
        await WaitUntil(() => backends.Count == 1);
        var (slot, license, now) = (Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow);

        async Task<ManagedConfigurationReceipt> Configure(string expected, DateTimeOffset issued)
        {
            var command = new RemoteConfigurationCommand(slot, Guid.CreateVersion7(issued), license, spec.TunnelId!.Value, issued,
                issued.AddSeconds(20), "operator", new RemoteConfigurationRequest
                {
                    Version = 1, ExpectedRevision = expected, Backend = "127.0.0.1:6543", Protocol = SessionProtocol.Tcp, MaxConcurrentTcpConnections = 2,
                });
            var binding = new ManagedConfigurationBinding(slot, license, spec.TunnelId!.Value, Guid.NewGuid(), supervisor.FindRunner("db")!.RunId);
            return await coordinator.DispatchAsync(command, binding, (_, _) => Task.CompletedTask, cts.Token);
        }

        var stale = await Configure("0123", now);
        Assert.Equal(("rejected", "revision_conflict"), (stale.State, stale.ReasonCode));
        Assert.Equal("unknown", (await Configure(source.LaunchRevision, now.AddSeconds(-40))).State);
        Assert.Equal("reconnecting", (await Configure(source.LaunchRevision, now.AddMilliseconds(1))).State);
        await WaitUntil(() => backends.Count == 2);
        Assert.Equal(["localhost:5432", "127.0.0.1:6543"], backends);
        var stored = new TunnelSetStore(SetPath).LoadForEdit().Tunnels.Single();
        Assert.Equal(("127.0.0.1:6543", 2), (stored.Backend, stored.MaxConcurrentTcpConnections));

        await cts.CancelAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Journal_write_refused_before_its_rename_leaves_the_journal_usable()
    {
        var journal = SetPath + ".remote-config";
        var refusals = 1;
        // Storage is refused once, at the check just before the journal's temporary file is renamed.
        bool Admit() => !Directory.Exists(journal) || !Directory.EnumerateFiles(journal, "state.tmp-*").Any() || Interlocked.Decrement(ref refusals) < 0;
        var store = new TunnelSetStore(SetPath, policy: ManagedTunnelSetPolicy.ForCli(null, true).WithWriteAdmission(Admit));
        store.Save(new TunnelSetSpec { Tunnels = [Db("L-1")] });
        var issued = DateTimeOffset.UtcNow;
        var command = new RemoteConfigurationCommand(Guid.NewGuid(), Guid.CreateVersion7(issued), Guid.NewGuid(),
            store.LoadForEdit().Tunnels.Single().TunnelId!.Value, issued, issued.AddSeconds(20), "operator", new RemoteConfigurationRequest
            {
                Version = 1, ExpectedRevision = store.LoadSnapshot().Revision, Backend = "127.0.0.1:6543", Protocol = SessionProtocol.Tcp, MaxConcurrentTcpConnections = 2,
            });
        var remote = new RemoteConfigurationJournal(store);

        Assert.Equal(TunnelConfigurationStoreStatus.Unknown, remote.Apply(command).Status);
        Assert.Equal(TunnelConfigurationStoreStatus.Stored, remote.Apply(command).Status);
        Assert.Equal("127.0.0.1:6543", new TunnelSetStore(SetPath).LoadForEdit().Tunnels.Single().Backend);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not reached in time");
            await Task.Delay(20);
        }
    }
}

using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore.Cidr;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Configuration.Managed;
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Shared plumbing for the `tunnel` management commands: opening the right store for the context, the
/// guarded edit-and-save, and the spec builder.
/// </summary>
internal static class TunnelSetCommandSupport
{
    public static TunnelSetStore OpenStore(TunnelSetCommandSettings settings) =>
        new(TunnelSetFileLocator.Resolve(settings.Config));

    /// <summary>
    /// Runs an edit and prints its effect; a broken set or an edit that the rules refuse is reported as
    /// such rather than as a stack trace.
    /// </summary>
    public static int Guarded(TunnelSetStore store, Func<int> action)
    {
        try
        {
            return action();
        }
        catch (TunnelSetSpecException ex)
        {
            AnsiConsole.MarkupLine($"[red][[ERROR]][/] {Markup.Escape(ex.Message)}");
            AnsiConsole.MarkupLine($"[dim]Config: {Markup.Escape(store.Path)}[/]");
            return 1;
        }
    }

    /// <summary>Builds a spec from `add`'s command-line pieces, validating every one of them offline.</summary>
    public static TunnelSpec BuildSpec(TunnelAddSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Name))
            throw new TunnelSetSpecException("A tunnel name is required.");

        var http = settings.Http;
        var tcp = settings.Tcp;
        if (http is null && tcp is null)
            throw new TunnelSetSpecException("Specify exactly one of --http <port> or --tcp <port>.");
        if (http is not null && tcp is not null)
            throw new TunnelSetSpecException("--http and --tcp are mutually exclusive.");

        var protocol = tcp is not null ? SessionProtocol.Tcp : SessionProtocol.Http;
        var port = tcp ?? http!.Value;
        if (port is < 1 or > 65535)
            throw new TunnelSetSpecException($"Port {port} is out of range (1-65535).");

        // --local accepts a bare host or host:port; a bare or absent host means "this machine".
        var local = settings.Local?.Trim();
        var backend = string.IsNullOrWhiteSpace(local) || !local.Contains(':')
            ? $"{(string.IsNullOrWhiteSpace(local) ? "localhost" : local)}:{port}"
            : local;

        // --tunnel-id pins a specific tunnel; a malformed or empty GUID is refused here with the reason,
        // naming the shape to copy.
        Guid? tunnelId = null;
        var rawTunnelId = settings.TunnelId?.Trim();
        if (!string.IsNullOrEmpty(rawTunnelId))
        {
            if (!Guid.TryParse(rawTunnelId, out var parsed))
                throw new TunnelSetSpecException(
                    $"--tunnel-id '{rawTunnelId}' is not a GUID. Copy the tunnel's id from the cabinet, " +
                    "e.g. --tunnel-id 0f8fad5b-d9cb-469f-a165-70867728950e.");
            if (parsed == Guid.Empty)
                throw new TunnelSetSpecException(
                    "--tunnel-id must name a tunnel; the empty GUID is not one. Omit the option to let the " +
                    "licence choose its primary tunnel.");
            tunnelId = parsed;
        }

        // --allow takes one entry or a comma-separated list. An invalid CIDR fails the command outright,
        // and names the offending entries, so a typo can never be accepted into the config.
        IReadOnlyList<string>? allow = null;
        if (settings.Allow is { Length: > 0 }
            && CidrValidator.Parse(settings.Allow.SelectMany(a => (a ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .ToList()) is var cidrs)
        {
            if (cidrs.Invalid.Count > 0)
                throw new TunnelSetSpecException(
                    $"--allow rejected: not valid CIDR(s): {string.Join(", ", cidrs.Invalid)}");
            allow = cidrs.Cidrs.Count > 0 ? cidrs.Cidrs : null;
        }

        return new TunnelSpec
        {
            Name = settings.Name.Trim(),
            Protocol = protocol,
            Backend = backend,
            Domain = string.IsNullOrWhiteSpace(settings.Domain) ? null : settings.Domain.Trim(),
            TunnelId = tunnelId,
            Allow = allow,
            CircuitBreaker = settings.EnableCircuitBreaker,
        };
    }
}

/// <summary><c>tunnel add &lt;name&gt; --http|--tcp --port [--local] [--domain] [--tunnel-id] [--allow] [--enable-circuit-breaker]</c></summary>
internal sealed class TunnelAddCommand : Command<TunnelAddSettings>
{
    public override int Execute(CommandContext context, TunnelAddSettings settings)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        return TunnelSetCommandSupport.Guarded(store, () =>
        {
            var spec = TunnelSetCommandSupport.BuildSpec(settings);
            var updated = TunnelSetMutations.Add(store.LoadForEdit(), spec);
            store.Save(updated);

            AnsiConsole.MarkupLine($"[green][[ADDED]][/] [bold]{Markup.Escape(spec.Name)}[/] " +
                                  $"({(spec.Protocol == SessionProtocol.Tcp ? "tcp" : "http")} → {Markup.Escape(spec.Backend)})");
            AnsiConsole.MarkupLine($"[dim]Config: {Markup.Escape(store.Path)}[/]");
            return 0;
        });
    }
}

/// <summary><c>tunnel remove &lt;name&gt;</c> — removing the last tunnel deletes the config.</summary>
internal sealed class TunnelRemoveCommand : Command<TunnelRemoveSettings>
{
    public override int Execute(CommandContext context, TunnelRemoveSettings settings)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        return TunnelSetCommandSupport.Guarded(store, () =>
        {
            var updated = TunnelSetMutations.Remove(store.LoadForEdit(), settings.Name);
            if (updated.Tunnels.Count == 0)
            {
                store.Delete();
                AnsiConsole.MarkupLine($"[green][[REMOVED]][/] [bold]{Markup.Escape(settings.Name)}[/] — the set is now empty, config removed.");
                return 0;
            }

            store.Save(updated);
            AnsiConsole.MarkupLine($"[green][[REMOVED]][/] [bold]{Markup.Escape(settings.Name)}[/]");
            return 0;
        });
    }
}

/// <summary>
/// The on-disk flip behind <c>tunnel stop</c> and <c>tunnel start</c>. Kept to a small support type so
/// the two commands differ only by the flag and cannot drift apart.
/// </summary>
internal static class TunnelEnableCommandSupport
{
    internal const string TakesEffectOnNextStart =
        "Takes effect on the next `zenlezo start` — a running agent is not reconfigured.";

    internal static int Flip(TunnelEnableSettings settings, bool enabled)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        return TunnelSetCommandSupport.Guarded(store, () =>
        {
            var current = store.LoadForEdit();
            var updated = TunnelSetMutations.SetEnabled(current, settings.Name, enabled);
            var verb = enabled ? "STARTED" : "STOPPED";

            // A no-op is reported rather than rewritten.
            if (ReferenceEquals(updated, current))
            {
                AnsiConsole.MarkupLine($"[yellow][[{verb}]][/] [bold]{Markup.Escape(settings.Name)}[/] was already {(enabled ? "enabled" : "disabled")} — nothing to change.");
                return 0;
            }

            store.Save(updated);
            AnsiConsole.MarkupLine($"[green][[{verb}]][/] [bold]{Markup.Escape(settings.Name)}[/]");
            AnsiConsole.MarkupLine($"[dim]{TakesEffectOnNextStart}[/]");
            AnsiConsole.MarkupLine($"[dim]Config: {Markup.Escape(store.Path)}[/]");
            return 0;
        });
    }
}

/// <summary>
/// <c>tunnel stop &lt;name&gt;</c> — takes a configured tunnel out of service without deleting it; it is
/// re-enabled by <c>tunnel start</c>.
/// </summary>
internal sealed class TunnelStopCommand : Command<TunnelEnableSettings>
{
    public override int Execute(CommandContext context, TunnelEnableSettings settings) =>
        TunnelEnableCommandSupport.Flip(settings, enabled: false);
}

/// <summary>
/// <c>tunnel start &lt;name&gt;</c> — sets a suspended tunnel back in service.
/// </summary>
internal sealed class TunnelStartCommand : Command<TunnelEnableSettings>
{
    public override int Execute(CommandContext context, TunnelEnableSettings settings) =>
        TunnelEnableCommandSupport.Flip(settings, enabled: true);
}

/// <summary>
/// <c>tunnel rename &lt;old-name&gt; &lt;new-name&gt;</c>. The rules live in
/// <see cref="TunnelSetMutations.Rename"/>; this is just the edit-save-print shell around it.
/// </summary>
internal sealed class TunnelRenameCommand : Command<TunnelRenameSettings>
{
    public override int Execute(CommandContext context, TunnelRenameSettings settings)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        return TunnelSetCommandSupport.Guarded(store, () =>
        {
            var updated = TunnelSetMutations.Rename(store.LoadForEdit(), settings.OldName, settings.NewName);
            store.Save(updated);

            AnsiConsole.MarkupLine($"[green][[RENAMED]][/] {Markup.Escape(settings.OldName)} → [bold]{Markup.Escape(settings.NewName)}[/]");
            return 0;
        });
    }
}

/// <summary>
/// <c>tunnel list</c> — the set of configured tunnels this agent may serve.
/// </summary>
internal sealed class TunnelListCommand : Command<TunnelSetCommandSettings>
{
    public override int Execute(CommandContext context, TunnelSetCommandSettings settings)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        return TunnelSetCommandSupport.Guarded(store, () =>
        {
            if (!store.Exists)
            {
                AnsiConsole.MarkupLine("[yellow]No tunnel set configured.[/]");
                AnsiConsole.MarkupLine($"[dim]Expected at {Markup.Escape(store.Path)} — create one with `zenlezo tunnel add <name> --http <port>`.[/]");
                return 0;
            }

            var spec = store.LoadForEdit();
            var table = new Table().Border(TableBorder.Rounded);
            foreach (var header in TunnelSetTable.Headers)
            {
                table.AddColumn(header);
            }

            foreach (var row in TunnelSetTable.BuildRows(spec))
            {
                table.AddRow(row.Select(Markup.Escape).ToArray());
            }

            AnsiConsole.Write(table);
            AnsiConsole.MarkupLine($"[dim]Config: {Markup.Escape(store.Path)}[/]");
            return 0;
        });
    }
}

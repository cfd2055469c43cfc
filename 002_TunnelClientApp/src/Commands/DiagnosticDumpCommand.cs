/*
 * Prints labelled rows built from entry-assembly metadata, RuntimeInformation and environment
 * variables, then probes the loopback health endpoint for live status. Each label and value is
 * passed through Markup.Escape, so brackets in values cannot break Spectre markup. Telemetry and
 * proxy variables are reduced to a state or to "(set)" before printing. The command returns 0 in
 * every case; when the port is missing or the probe fails, it prints a note instead of failing.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Tunnel.ClientApp.Health;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Health;

namespace Tunnel.ClientApp.Commands
{
    /// <summary>
    /// Dumps a self-contained snapshot of "what is running and how it is configured", paste-able
    /// by the operator into a support thread: build/version, runtime, OS, configured telemetry
    /// posture, proxy configuration and — best effort — the live readiness payload from the local
    /// health endpoint. It never prints the telemetry DSN.
    /// </summary>
    internal sealed class DiagnosticDumpCommand : AsyncCommand
    {
        /// <summary>
        /// Only the names of these variables are held here; the DSN value is read solely to decide
        /// the telemetry state.
        /// </summary>
        private const string TelemetryDsnVar = "TUNNEL_TELEMETRY_DSN";
        private const string TelemetryOptOutVar = "TUNNEL_TELEMETRY_OPT_OUT";
        private const string TelemetryEnvVar = "TUNNEL_TELEMETRY_ENV";

        public override async Task<int> ExecuteAsync(Spectre.Console.Cli.CommandContext context)
        {
            AnsiConsole.MarkupLine("[bold cyan]xtunnel diagnostic dump[/]");
            AnsiConsole.MarkupLine($"[dim]generated {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}[/]");
            AnsiConsole.MarkupLine("");

            var asm = Assembly.GetEntryAssembly();
            // The entry assembly can be null, for example when the process is started from
            // unmanaged code, so each step is null-propagated down to "unknown".
            var assemblyVersion = asm?.GetName().Version?.ToString() ?? "unknown";

            Row("Release version", ClientReleaseInfo.Version ?? "(unstamped)");
            Row("Assembly version", assemblyVersion);
            // The commit and build date come from AssemblyMetadata attributes with these keys; a
            // build without them shows "unknown".
            Row("Commit", GetMetadata(asm, "GitCommitHash") ?? "unknown");
            Row("Build date", GetMetadata(asm, "BuildDate") ?? "unknown");
            Row("OS", RuntimeInformation.OSDescription);
            Row("Architecture", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
            Row("Runtime", RuntimeInformation.FrameworkDescription);

            // Telemetry posture as CONFIGURED in this environment — never the secret DSN itself.
            var dsn = Environment.GetEnvironmentVariable(TelemetryDsnVar);
            var optOut = Environment.GetEnvironmentVariable(TelemetryOptOutVar);
            var telEnv = Environment.GetEnvironmentVariable(TelemetryEnvVar);
            // A missing DSN takes precedence over opt-out. Example: with a DSN set and opt-out
            // "YES", the state is "disabled (opt-out)"; with opt-out "2", which is not truthy, it
            // is "enabled (crash-only)".
            var telState = string.IsNullOrWhiteSpace(dsn)
                ? "disabled (no DSN)"
                : IsTruthy(optOut) ? "disabled (opt-out)" : "enabled (crash-only)";
            Row("Telemetry", telState);
            // The telemetry environment row appears only when a DSN is also set.
            if (!string.IsNullOrWhiteSpace(dsn) && !string.IsNullOrWhiteSpace(telEnv))
                Row("Telemetry env", telEnv!);

            // Proxy configuration as configured in the environment (presence only, no value).
            foreach (var p in new[] { "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY" })
            {
                // The upper-case name is checked first, then the lower-case form, because both
                // spellings are common on Unix.
                var value = Environment.GetEnvironmentVariable(p) ?? Environment.GetEnvironmentVariable(p.ToLowerInvariant());
                if (!string.IsNullOrWhiteSpace(value)) Row(p, "(set)");
            }

            AnsiConsole.MarkupLine("");
            await WriteLiveStatusAsync();
            return 0;
        }

        private static async Task WriteLiveStatusAsync()
        {
            // A null port means no health port is configured for this environment, so no request
            // is made.
            var port = CliHealthEndpointHost.ResolvePort();
            if (port is null)
            {
                AnsiConsole.MarkupLine("[dim]Live status: not available — set [white]XTUNNEL_HEALTH_PORT[/] on the running tunnel to expose the loopback health endpoint, then re-run this command.[/]");
                return;
            }

            var route = "/health/ready";
            var url = $"http://127.0.0.1:{port.Value}{route}";
            try
            {
                // The three-second timeout stops the dump from hanging on an unresponsive
                // endpoint. GetAsync does not throw on error status codes, so a 503 body is still
                // printed along with its code.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                using var response = await http.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                AnsiConsole.MarkupLine($"[bold]Live status[/] [dim]({Escape(url)} -> {(int)response.StatusCode})[/]");
                // The body is printed line by line with '\r' removed, so CRLF responses indent
                // evenly under the header.
                foreach (var line in body.Split('\n'))
                    AnsiConsole.MarkupLine("  " + Escape(line.TrimEnd('\r')));
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout that surfaces as a cancellation exception, is
                // reported only by its exception type name.
                AnsiConsole.MarkupLine($"[yellow]Live status: health endpoint configured on :{port.Value} but not reachable " +
                                       $"({Escape(ex.GetType().Name)}). Is the tunnel running in this environment?[/]");
            }
        }

        private static void Row(string label, string value)
            => AnsiConsole.MarkupLine("[bold]" + Escape(label) + ":[/] " + Escape(value));

        /// <summary>
        /// Returns the value of the first metadata attribute whose key matches exactly, or null
        /// when the assembly or the key is absent.
        /// </summary>
        private static string? GetMetadata(Assembly? assembly, string key)
        {
            if (assembly == null) return null;
            return assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value;
        }

        /// <summary>
        /// Accepts exactly "1", or "true"/"yes" in any letter case; a value with surrounding spaces
        /// counts as false.
        /// </summary>
        private static bool IsTruthy(string? value)
            => value != null && (value.Equals("1", StringComparison.Ordinal)
                                  || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                                  || value.Equals("yes", StringComparison.OrdinalIgnoreCase));

        private static string Escape(string value)
            => Markup.Escape(value);
    }
}

using Xunit;

namespace Tunnel.Tests;

[Collection(AppCommandCollection.Name)]
public sealed class DiagnosticCommandTests
{
    [Fact]
    public async Task Diagnostic_reports_the_live_status_and_never_the_telemetry_dsn()
    {
        using var health = new LoopbackHttpServer(_ => (200, "{\"state\":\"Connected\"}"));
        using var _ = AppCommandRun.Environment(
            ("XTUNNEL_HEALTH_PORT", health.Port.ToString()),
            ("TUNNEL_TELEMETRY_DSN", "https://dsn-secret@telemetry.invalid/1"),
            ("TUNNEL_TELEMETRY_OPT_OUT", null));

        var (code, output) = await AppCommandRun.RunAsync("diagnostic");

        Assert.Equal(0, code);
        Assert.Contains("Telemetry: enabled (crash-only)", output);
        Assert.DoesNotContain("dsn-secret", output);
        Assert.Contains("/health/ready -> 200", output);
        Assert.Contains("{\"state\":\"Connected\"}", output);
        Assert.Equal(new[] { "GET /health/ready" }, health.Requests);
    }
}

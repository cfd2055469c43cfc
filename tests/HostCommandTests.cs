using Tunnel.ClientApp;
using Xunit;

namespace Tunnel.Tests;

/// <summary>
/// The tunnel commands (http, tcp, tunnels, start) through the command table: what they refuse before any server
/// is asked, and how a refusal of the licence stand-in reaches the user.
/// </summary>
[Collection(AppCommandCollection.Name)]
public sealed class HostCommandTests
{
    /// <summary>Runs the command table with the process console captured, as the tunnel's log writes to it.</summary>
    private static async Task<(int Code, string Output)> Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var captured = new StringWriter();
        Console.SetOut(captured);
        Console.SetError(captured);
        try
        {
            var (code, output) = await AppCommandRun.RunAsync(args);
            return (code, output + captured);
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Theory]
    [InlineData(1, "[REFUSED] --region 'eu' cannot be applied", "http", "8080", "--region", "eu")]
    [InlineData(1, "[REFUSED] --region 'eu' cannot be applied", "tcp", "5432", "--region", "eu")]
    [InlineData(1, "--allow rejected: not valid CIDR(s): 10.0.0.0/33", "http", "8080", "--allow", "10.0.0.0/33")]
    [InlineData(-1, "Invalid --local format: 'backend'", "http", "8080", "--local", "backend")]
    [InlineData(-1, "--force cannot be combined with --tunnel-id", "tcp", "5432", "--force", "--tunnel-id", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    public async Task Options_the_tunnel_cannot_run_with_are_refused_before_any_server_is_asked(int exitCode, string message, params string[] args)
    {
        var (code, output) = await Run(args);

        Assert.Equal(exitCode, code);
        Assert.Contains(message, output);
    }

    [Fact]
    public void A_misspelt_option_is_refused_with_the_advisors_suggestion()
    {
        var stderr = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            Assert.Equal(1, Program.Main(["http", "8080", "--regoin", "eu"]));
        }
        finally
        {
            Console.SetError(stderr);
        }

        Assert.Contains("Unknown option --regoin.", captured.ToString());
        Assert.Contains("Did you mean --region?", captured.ToString());
    }
}

using Xunit;

namespace Tunnel.Tests;

[Collection(AppCommandCollection.Name)]
public sealed class RegisterCommandTests
{
    private const string Refusal = "{\"success\":false,\"message\":\"Licence refused\",\"tier\":null}";

    [Fact]
    public async Task Register_without_a_key_explains_how_to_register()
    {
        var (code, output) = await AppCommandRun.RunAsync("register");

        Assert.Equal(0, code);
        Assert.Contains("To register:", output);
        Assert.Contains("register <key> --force", output);
    }

    [Fact]
    public async Task Register_shows_the_servers_refusal_with_troubleshooting()
    {
        using var server = new LoopbackHttpServer(_ => (200, Refusal));

        var (code, output) = await AppCommandRun.RunAsync("register", "FREE_KEY", "--server-url", server.BaseUrl);

        Assert.Equal(1, code);
        Assert.Contains("Registration failed!", output);
        Assert.Contains("Message: Licence refused", output);
        Assert.Contains($"curl -sf {server.BaseUrl}/health/live", output);
        Assert.Equal(new[] { "POST /api/v1/client/register" }, server.Requests);
    }

    [Fact]
    public async Task Register_force_signs_in_with_the_device_flow_then_sends_the_token()
    {
        string? bearer = null;
        LoopbackHttpServer? self = null;
        using var server = self = new LoopbackHttpServer(request =>
        {
            var realm = self!.BaseUrl + "/realm";
            switch (request.Url!.AbsolutePath)
            {
                case "/api/v1/auth/config":
                    return (200, $"{{\"authority\":\"{realm}\",\"client_id\":\"xtunnel-cli\"}}");
                case "/realm/.well-known/openid-configuration":
                    return (200, $"{{\"device_authorization_endpoint\":\"{realm}/device\",\"token_endpoint\":\"{realm}/token\"}}");
                case "/realm/device":
                    return (200, $"{{\"device_code\":\"dc\",\"user_code\":\"ABCD-EFGH\",\"verification_uri\":\"{realm}/activate\",\"expires_in\":60,\"interval\":1}}");
                case "/realm/token":
                    return (200, "{\"access_token\":\"token-1\"}");
                default:
                    bearer = request.Headers["Authorization"];
                    return (200, Refusal);
            }
        });

        var (code, output) = await AppCommandRun.RunAsync("register", "FREE_KEY", "--server-url", server.BaseUrl, "--force");

        Assert.Equal(1, code);
        Assert.Contains("Enter: ABCD-EFGH", output);
        Assert.Contains("Login successful!", output);
        Assert.Contains("Message: Licence refused", output);
        Assert.Equal("Bearer token-1", bearer);
        Assert.Equal("POST /api/v1/client/register/force", server.Requests[^1]);
    }

    [Fact]
    public async Task Register_reports_an_unreachable_server_as_a_failed_connection()
    {
        var url = $"http://127.0.0.1:{LoopbackHttpServer.FreePort()}";

        var (code, output) = await AppCommandRun.RunAsync("register", "FREE_KEY", "--server-url", url);

        Assert.Equal(1, code);
        Assert.Contains("Message: Connection failed", output);
    }
}

using Xunit;

namespace Tunnel.Tests;

[Collection(AppCommandCollection.Name)]
public sealed class VersionCommandTests
{
    [Theory]
    [InlineData("version")]
    [InlineData("v")]
    public async Task Version_prints_client_and_protocol_versions(string command)
    {
        var (code, output) = await AppCommandRun.RunAsync(command);

        Assert.Equal(0, code);
        Assert.Contains("Client version: 2.1.0", output);
        Assert.Contains("Protocol version: mux 3", output);
    }
}

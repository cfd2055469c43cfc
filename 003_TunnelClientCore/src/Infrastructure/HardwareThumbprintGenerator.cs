using System.Security.Cryptography;
using System.Text;
using DeviceId;

namespace Tunnel.ClientCore.Infrastructure;

/// <summary>
/// Derives this machine's hardware thumbprint: a SHA-256 (lower-case hex) over the DeviceId
/// components machine name, OS version and wired MAC addresses.
/// </summary>
internal sealed class HardwareThumbprintGenerator
{
    public string Generate()
    {
        var deviceId = new DeviceIdBuilder()
            .AddMachineName()
            .AddOsVersion()
            .AddMacAddress(excludeWireless: true, excludeDockerBridge: true)
            .ToString();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))).ToLowerInvariant();
    }
}

using System.Text.Json;

namespace Tunnel2.Protocol.Mux;

public static class PrivateSshAuthentication
{
    public static bool IsAcknowledged(byte[] payload)
    {
        if (payload.Length is > 1024 or 0)
        {
            return false;
        }

        try
        {
            var capabilities = JsonSerializer.Deserialize<string[]>(payload);
            return capabilities is not null &&
                   Array.Exists(capabilities, static value => string.Equals(value, "private-ssh-v1", StringComparison.Ordinal));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool IsRetryableRefusal(byte[] payload)
    {
        if (payload.Length is > 4096 or 0)
        {
            return false;
        }

        try
        {
            using var json = JsonDocument.Parse(payload);
            return json.RootElement.ValueKind == JsonValueKind.Object &&
                   json.RootElement.TryGetProperty("retryable", out var retryable) &&
                   retryable.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

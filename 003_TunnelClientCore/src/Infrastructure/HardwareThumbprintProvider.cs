using System.Security.Cryptography;
using System.Text;
using Tunnel.ClientCore;

namespace Tunnel.ClientCore.Infrastructure;

/// <summary>
/// Singleton provider for cached hardware thumbprint
/// Lazy-initializes on first access, then caches the result
/// </summary>
public static class HardwareThumbprintProvider
{
    private static string? _containerNodeId;

    /// <summary>
    /// Container-context NodeId registration.
    ///
    /// MUST be called before the first GetThumbprint() call. The Lazy is
    /// realised on first read; a call after that throws, so the caller's
    /// order matters.
    /// </summary>
    public static void SetContainerNodeId(string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            throw new ArgumentException("Container NodeId must be non-empty.", nameof(nodeId));
        }
        if (_thumbprint.IsValueCreated)
        {
            throw new InvalidOperationException(
                "HardwareThumbprintProvider.SetContainerNodeId must be called BEFORE the first GetThumbprint(). " +
                "The Lazy<T> is already realised; the override would not take effect.");
        }
        _containerNodeId = nodeId.Trim();
    }

    /// <summary>
    /// Container-context detection: the DOTNET_RUNNING_IN_CONTAINER variable
    /// or the presence of /.dockerenv.
    /// </summary>
    internal static bool IsContainerContext() =>
        string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
        || File.Exists("/.dockerenv");

    private const string ContainerHashDomain = "xtunnel-hwid-v1:";

    private static Lazy<string> _thumbprint = new(ComputeThumbprint, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Get cached hardware thumbprint (lazy-initialized on first access).
    ///
    /// Native clients: the thumbprint comes from HardwareThumbprintGenerator.
    ///
    /// Container context: the thumbprint is derived from the registered
    /// NodeId via SHA256 with the domain separator "xtunnel-hwid-v1:",
    /// written as lowercase hex.
    ///
    /// Containers MUST call SetContainerNodeId() before the first
    /// GetThumbprint().
    /// </summary>
    public static string GetThumbprint()
    {
        return _thumbprint.Value;
    }

    /// <summary>
    /// Whether the thumbprint has already been computed.
    /// </summary>
    public static bool IsInitialized => _thumbprint.IsValueCreated;

    private static string ComputeThumbprint()
    {
        if (IsContainerContext())
        {
            if (string.IsNullOrEmpty(_containerNodeId))
            {
                throw new InvalidOperationException(
                    "Container context detected but no NodeId registered. " +
                    "Tunnel.ClientAgent.Program must call HardwareThumbprintProvider.SetContainerNodeId(agentIdentity.NodeId) " +
                    "before TunnelClient.RunAsync().");
            }
            var bytes = Encoding.UTF8.GetBytes(ContainerHashDomain + _containerNodeId);
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(bytes);
            var thumbprint = Convert.ToHexString(hash).ToLowerInvariant();
            ConsoleHelper.WriteLine($"[THUMBPRINT] Initialized (container): {thumbprint[..16]}... (NodeId-derived)");
            return thumbprint;
        }

        var generator = new HardwareThumbprintGenerator();
        var candidate = generator.Generate();
        ConsoleHelper.WriteLine($"[THUMBPRINT] Initialized: {candidate[..16]}... (length: {candidate.Length})");
        return candidate;
    }

    /// <summary>
    /// Test-only: force re-computation on next GetThumbprint() and clear any
    /// SetContainerNodeId override. Not exposed via the public contract.
    /// </summary>
    internal static void ResetForTests()
    {
        _thumbprint = new Lazy<string>(ComputeThumbprint, LazyThreadSafetyMode.ExecutionAndPublication);
        _containerNodeId = null;
    }
}

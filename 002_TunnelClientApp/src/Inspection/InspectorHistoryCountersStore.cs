using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tunnel.ClientApp.Inspection;

/// <summary>
/// Counters derived from the inspector history ring buffer.
/// </summary>
public sealed class InspectorHistoryCounters
{
    /// <summary>Records evicted from the in-memory queue before a flush could persist them.</summary>
    [JsonPropertyName("queueDrops")]
    public long QueueDrops { get; set; }

    /// <summary>Records evicted from the ring buffer by age-based trimming.</summary>
    [JsonPropertyName("agedOut")]
    public long AgedOut { get; set; }

    public bool AnythingDropped => QueueDrops > 0 || AgedOut > 0;
}

/// <summary>
/// Reads and updates the <c>.counters.json</c> sidecar of the inspector history
/// file. All writes are best-effort: counter persistence must never disturb the
/// tunnel itself.
/// </summary>
public sealed class InspectorHistoryCountersStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false
    };

    private readonly string _filePath;
    private readonly object _writeLock = new();

    public InspectorHistoryCountersStore(string historyFilePath)
    {
        _filePath = DerivePath(historyFilePath);
    }

    public string FilePath => _filePath;

    /// <summary>Derives the counters path for a given history file path.</summary>
    public static string DerivePath(string historyFilePath)
        => historyFilePath + ".counters.json";

    public InspectorHistoryCounters? Read()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = File.ReadAllText(_filePath);
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<InspectorHistoryCounters>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the given deltas to the stored counters. Returns false when the
    /// sidecar could not be written (e.g. the history directory is gone) so the
    /// caller can keep its pending deltas for the next attempt rather than lose them.
    /// </summary>
    public bool Add(long queueDrops, long agedOut)
    {
        if (queueDrops <= 0 && agedOut <= 0)
        {
            return false;
        }

        try
        {
            lock (_writeLock)
            {
                var counters = Read() ?? new InspectorHistoryCounters();
                counters.QueueDrops += Math.Max(0L, queueDrops);
                counters.AgedOut += Math.Max(0L, agedOut);
                WriteUnlocked(counters);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Clear()
    {
        try
        {
            lock (_writeLock)
            {
                if (!File.Exists(_filePath))
                {
                    return false;
                }

                File.Delete(_filePath);
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void WriteUnlocked(InspectorHistoryCounters counters)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(counters, SerializerOptions));
        RestrictToOwner(_filePath);
    }

    private static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception)
        {
            // Mode restriction is best-effort.
        }
    }
}

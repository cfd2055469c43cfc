using System.Text.Json;
using Tunnel.ClientApp.Configuration;

namespace Tunnel.ClientApp.Inspection;

/// <summary>
/// The local inspector history: one JSON line per <see cref="InspectorHistoryRecord"/>, owner-only, beside its
/// <see cref="InspectorHistoryCountersStore"/> sidecar. Like the counters, every write is best-effort.
/// </summary>
internal sealed class InspectorHistoryStore
{
    private readonly object _writeLock = new();

    /// <summary>The history under the CLI state directory.</summary>
    public InspectorHistoryStore()
        : this(Path.Combine(CliAutoTunnel.StateDirectory, "inspector", "history.jsonl"))
    {
    }

    public InspectorHistoryStore(string filePath)
    {
        FilePath = filePath;
        Counters = new InspectorHistoryCountersStore(filePath);
    }

    public string FilePath { get; }

    public InspectorHistoryCountersStore Counters { get; }

    public void Append(List<InspectorHistoryRecord> records)
    {
        try
        {
            lock (_writeLock)
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllLines(FilePath, records.Select(r => JsonSerializer.Serialize(r)));
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
        }
        catch (Exception)
        {
            // History is best-effort: a full disk or a removed folder must never disturb the tunnel.
        }
    }

    /// <summary>Keeps the newest <paramref name="maxRecords"/> records and counts the rest as aged out.</summary>
    public void Trim(int maxRecords)
    {
        try
        {
            lock (_writeLock)
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }

                var lines = File.ReadAllLines(FilePath);
                if (lines.Length <= maxRecords)
                {
                    return;
                }

                File.WriteAllLines(FilePath, lines[^maxRecords..]);
                Counters.Add(0, lines.Length - maxRecords);
            }
        }
        catch (Exception)
        {
            // Best-effort, as Append.
        }
    }
}

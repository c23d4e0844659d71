using CyvaNor.Utilities;

namespace CyvaNor.History;

/// <summary>
/// Commands typed in every tab of the process, for the history popup. Held in memory only and
/// capped at MaxEntries, dropping the oldest. All members are thread-safe.
/// </summary>
public class SharedHistoryManager
{
    private const int MaxEntries = 1000;

    public static SharedHistoryManager Instance { get; } = new();

    private readonly List<SharedHistoryEntry> _entries = new();
    private readonly object _lock = new();

    private SharedHistoryManager()
    {
    }

    /// <summary>
    /// Entries of all tabs, repeats included.
    /// </summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    public void RecordCommand(string tabId, string tabTitle, string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return;

        lock (_lock)
        {
            _entries.Add(new SharedHistoryEntry { TabId = tabId, TabTitle = tabTitle, Command = command });
            if (_entries.Count > MaxEntries)
                _entries.RemoveAt(0);
        }
        DebugLog.LogEvent("SharedHistoryManager", "CommandRecorded", $"tabId={tabId}, length={command.Length}");
    }

    /// <summary>
    /// The newest maxCount distinct commands of one tab, or of all tabs when tabId is null,
    /// ordered oldest first so the most recent is last. A repeated command counts once, at its
    /// latest use.
    /// </summary>
    public List<SharedHistoryEntry> GetRecentCommands(string? tabId, int maxCount)
    {
        var result = new List<SharedHistoryEntry>();
        var seen = new HashSet<string>();
        lock (_lock)
        {
            for (int i = _entries.Count - 1; i >= 0 && result.Count < maxCount; i--)
            {
                var entry = _entries[i];
                if ((tabId == null || entry.TabId == tabId) && seen.Add(entry.Command))
                    result.Add(entry);
            }
        }
        result.Reverse();
        return result;
    }
}

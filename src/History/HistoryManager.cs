using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CyvaNor.Utilities;

namespace CyvaNor.History;

/// <summary>
/// Manages clipboard and pinned history items with persistence.
/// </summary>
public class HistoryManager : IHistoryManager
{
    private readonly string _pinnedPath;
    private readonly string _backupPath;

    /// <summary>Fires when the pinned items collection changes.</summary>
    public event Action? PinnedItemsChanged;

    /// <summary>
    /// Serializes Save calls so that one call's backup copy and write never interleave with
    /// another's.
    /// </summary>
    private readonly object _saveLock = new();

    /// <summary>
    /// Collection of pinned history items.
    /// </summary>
    public ObservableCollection<HistoryItem> PinnedItems { get; } = new();

    /// <summary>
    /// Creates a new HistoryManager.
    /// </summary>
    public HistoryManager(string pinnedPath)
    {
        _pinnedPath = pinnedPath;
        _backupPath = pinnedPath + ".backup";
    }

    /// <summary>
    /// Loads pinned items from disk.
    /// </summary>
    public void Load()
    {
        // Cleared first so a reload replaces the list. A missing main file leaves no pinned items
        // and skips the backup.
        PinnedItems.Clear();

        if (File.Exists(_pinnedPath))
        {
            try
            {
                var json = File.ReadAllText(_pinnedPath);
                var loaded = JsonConfig.SafeDeserialize<List<HistoryItem>>(json);
                if (loaded != null)
                {
                    foreach (var item in loaded)
                    {
                        // Everything in this file is pinned, so the flag is forced true whatever
                        // was stored. Pin and Unpin depend on this flag.
                        item.IsPinned = true;
                        PinnedItems.Add(item);
                    }
                }
                else if (File.Exists(_backupPath))
                {
                    // Primary file could not be parsed, try backup; an empty list loads as empty
                    TryLoadFromBackup();
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "LoadPinnedHistory");
                TryLoadFromBackup();
            }
        }
    }

    private void TryLoadFromBackup()
    {
        try
        {
            if (!File.Exists(_backupPath))
                return;

            var json = File.ReadAllText(_backupPath);
            var loaded = JsonConfig.SafeDeserialize<List<HistoryItem>>(json);
            // An empty backup list is accepted and simply adds nothing.
            if (loaded != null)
            {
                foreach (var item in loaded)
                {
                    item.IsPinned = true;
                    PinnedItems.Add(item);
                }
                DebugLog.Log("HistoryManager", "Recovered pinned history from backup");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "TryLoadFromBackup - failed to recover from backup");
        }
    }

    /// <summary>
    /// Saves pinned items to disk.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // Create backup before saving new data
                if (File.Exists(_pinnedPath))
                {
                    try
                    {
                        // The previous file is copied first, so a failed write still leaves the
                        // last good version in the backup. A copy failure is logged and the write
                        // goes on.
                        File.Copy(_pinnedPath, _backupPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.LogException(ex, "SavePinnedHistory - backup creation failed");
                    }
                }

                var json = JsonConfig.SafeSerialize(PinnedItems.ToList());
                // A null serialization leaves the file untouched. Errors are logged, not thrown.
                if (json != null)
                    File.WriteAllText(_pinnedPath, json);
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "SavePinnedHistory");
            }
        }
    }

    /// <summary>
    /// Adds an item to pinned items.
    /// </summary>
    public void Pin(HistoryItem item)
    {
        // The flag, not membership in the list, guards against a double insert. New pins go to the
        // top.
        if (item.IsPinned) return;

        item.IsPinned = true;
        PinnedItems.Insert(0, item);
        Save();
        PinnedItemsChanged?.Invoke();
    }

    /// <summary>
    /// Removes an item from pinned items.
    /// </summary>
    public void Unpin(HistoryItem item)
    {
        if (!item.IsPinned) return;

        // The flag is cleared so that a later Pin accepts the item again.
        item.IsPinned = false;
        PinnedItems.Remove(item);
        Save();
        PinnedItemsChanged?.Invoke();
    }

    /// <summary>
    /// Updates the label for a pinned item.
    /// </summary>
    public void UpdateLabel(HistoryItem item, string? label)
    {
        item.Label = label;
        // Only PinnedItems is saved, so a label change on an unpinned item is not saved.
        if (item.IsPinned)
        {
            Save();
            PinnedItemsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Removes an item entirely from pinned.
    /// </summary>
    public void Remove(HistoryItem item)
    {
        if (item.IsPinned)
        {
            // The flag is cleared as in Unpin, so a later Pin accepts the item again.
            item.IsPinned = false;
            PinnedItems.Remove(item);
            Save();
            PinnedItemsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Moves a pinned item up in the list.
    /// </summary>
    public void MovePinnedUp(HistoryItem item)
    {
        var index = PinnedItems.IndexOf(item);
        // IndexOf gives -1 for an item not in the list, and 0 means it is already at the top. Both
        // cases do nothing.
        if (index > 0)
        {
            PinnedItems.Move(index, index - 1);
            Save();
            PinnedItemsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Moves a pinned item down in the list.
    /// </summary>
    public void MovePinnedDown(HistoryItem item)
    {
        var index = PinnedItems.IndexOf(item);
        // Items not in the list and the last item are left where they are.
        if (index >= 0 && index < PinnedItems.Count - 1)
        {
            PinnedItems.Move(index, index + 1);
            Save();
            PinnedItemsChanged?.Invoke();
        }
    }
}

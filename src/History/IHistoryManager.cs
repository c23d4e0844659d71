using System.Collections.ObjectModel;

namespace CyvaNor.History;

/// <summary>
/// Shared interface for history management across Terminal and Editor windows.
/// Abstracts the pinned items collection and CRUD operations.
/// </summary>
public interface IHistoryManager
{
    /// <summary>
    /// Observable, so bound lists update as items change. PinnedItemsChanged offers notification
    /// without binding.
    /// </summary>
    ObservableCollection<HistoryItem> PinnedItems { get; }
    event Action? PinnedItemsChanged;
    void Load();
    void Save();
    void Pin(HistoryItem item);
    void Unpin(HistoryItem item);
    void UpdateLabel(HistoryItem item, string label);
    void Remove(HistoryItem item);
    void MovePinnedUp(HistoryItem item);
    void MovePinnedDown(HistoryItem item);
}

/*
 * Keeps the terminal session model: a flat list of every TerminalTab, a list of SplitContainers
 * that group tabs into panes, and TabBarOrder, an ordered list of ids that says what the tab bar
 * shows, with a split standing in for the tabs inside it. The mutating methods edit these
 * collections together, and many of them then raise the matching events and move the single active
 * item, which is either a tab or a split. SaveState copies the previous settings file to a backup
 * and then writes tabs, bar order and the active id as JSON. LoadState rebuilds tabs and the bar
 * order from that file or from the backup. Dispose clears the events and then disposes splits
 * before tabs.
 */
using System.Collections.ObjectModel;
using System.IO;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal;

public class TabManager : IDisposable
{
    /// <summary>
    /// Holds every tab, including tabs that sit inside a split. CreateSplit and AddTabToSplit leave
    /// a tab in this list and only take its id out of TabBarOrder. A tab leaves this list only
    /// through CloseTab or Dispose.
    /// </summary>
    public ObservableCollection<TerminalTab> Tabs { get; } = new();
    /// <summary>
    /// Holds every live split. A split is added by CreateSplit or DuplicateSplit and removed when
    /// it is dissolved or emptied.
    /// </summary>
    public ObservableCollection<SplitContainer> Splits { get; } = new();
    /// <summary>
    /// Holds ids of both tabs and splits, in the order the bar shows them. A tab that is inside a
    /// split has no entry of its own, because the split's id covers it. GetTabBarItems and
    /// ActivateFirstItem resolve each id by looking in Tabs first and then in Splits.
    /// </summary>
    public ObservableCollection<string> TabBarOrder { get; } = new();

    /// <summary>
    /// The setters keep at most one of these two fields non-null. Assigning one clears the other
    /// directly.
    /// </summary>
    private TerminalTab? _activeTab;
    private SplitContainer? _activeSplit;
    /// <summary>
    /// Mirrors the Id of whichever item is active, or null when nothing is. SaveState persists this
    /// value, and TryLoadFromPath matches it back against tabs only.
    /// </summary>
    private string? _activeItemId;
    /// <summary>
    /// Only SaveState takes this lock, so it serializes concurrent saves and nothing else.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly string _settingsPath;
    private readonly string _backupPath;

    public TerminalTab? ActiveTab
    {
        get => _activeTab;
        set
        {
            // Assigning the value that is already active is a no-op, so no log entry is written
            // and no event is raised.
            if (_activeTab != value)
            {
                var oldTabId = _activeTab?.Id ?? "null";
                var newTabId = value?.Id ?? "null";
                DebugLog.LogState("TabManager", $"ActiveTab changing: {oldTabId} -> {newTabId}");
                _activeTab = value;
                // The active split is cleared here without raising ActiveSplitChanged. Listeners
                // learn of the switch only through ActiveTabChanged.
                _activeSplit = null;
                _activeItemId = value?.Id;
                DebugLog.LogEvent("TabManager", "ActiveTabChanged", $"New active tab: {newTabId}");
                ThreadSafetyHelpers.SafeInvoke(ActiveTabChanged, value, "ActiveTabChanged");
            }
        }
    }

    public SplitContainer? ActiveSplit
    {
        get => _activeSplit;
        set
        {
            if (_activeSplit != value)
            {
                var oldSplitId = _activeSplit?.Id ?? "null";
                var newSplitId = value?.Id ?? "null";
                DebugLog.LogState("TabManager", $"ActiveSplit changing: {oldSplitId} -> {newSplitId}");
                _activeSplit = value;
                // Mirrors the tab setter: the active tab is dropped without ActiveTabChanged, and
                // only ActiveSplitChanged fires.
                _activeTab = null;
                _activeItemId = value?.Id;
                DebugLog.LogEvent("TabManager", "ActiveSplitChanged", $"New active split: {newSplitId}");
                ThreadSafetyHelpers.SafeInvoke(ActiveSplitChanged, value, "ActiveSplitChanged");
            }
        }
    }

    public string? ActiveItemId => _activeItemId;

    /// <summary>
    /// All seven events are raised through ThreadSafetyHelpers.SafeInvoke after the collections and
    /// fields have already been updated. Dispose sets every one of them to null.
    /// </summary>
    public event Action<TerminalTab?>? ActiveTabChanged;
    public event Action<SplitContainer?>? ActiveSplitChanged;
    public event Action<TerminalTab>? TabAdded;
    public event Action<TerminalTab>? TabRemoved;
    public event Action<SplitContainer>? SplitCreated;
    public event Action<SplitContainer>? SplitDissolved;
    public event Action? TabBarOrderChanged;

    /// <summary>
    /// Holds 0 while the manager is live and 1 once disposed. It is an int so that Dispose can flip
    /// it with Interlocked.CompareExchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Only stores the paths and touches no file. LoadState has to be called separately to restore
    /// a saved session.
    /// </summary>
    public TabManager(string settingsPath)
    {
        _settingsPath = settingsPath;
        _backupPath = settingsPath + ".backup";
        DebugLog.LogMethodEntry("TabManager", "Constructor", $"settingsPath={settingsPath}");
    }

    public TerminalTab CreateTab(string workingDirectory, string? title = null, bool addToTabBar = true, string? shell = null)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(CreateTab), $"workingDirectory={workingDirectory}, title={title ?? "null"}, addToTabBar={addToTabBar}, shell={shell ?? "null"}");
        // Trailing separators are trimmed first, because GetFileName would return "" for
        // "/home/me/proj/" instead of "proj". A root such as "/" trims to "" and still yields "",
        // so the check below falls back to the whole path.
        var folderName = Path.GetFileName(workingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(folderName))
        {
            folderName = workingDirectory;
        }
        // An explicit title wins over the folder name.
        var tab = new TerminalTab(title ?? folderName, workingDirectory, shell);
        Tabs.Add(tab);
        DebugLog.LogState(nameof(TabManager), $"Tab created: Id={tab.Id}, Title={tab.Title}, TotalTabs={Tabs.Count}");

        // Whether or not the tab goes into the bar, it is already in Tabs. TabBarOrderChanged
        // fires before TabAdded, and both fire before any ActiveTabChanged.
        if (addToTabBar)
        {
            TabBarOrder.Add(tab.Id);
            DebugLog.LogEvent(nameof(TabManager), nameof(TabBarOrderChanged), $"Added tab {tab.Id} to tab bar, TabBarOrder.Count={TabBarOrder.Count}");
            ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
        }

        DebugLog.LogEvent("TabManager", "TabAdded", $"Tab {tab.Id}");
        ThreadSafetyHelpers.SafeInvoke(TabAdded, tab, nameof(TabAdded));
        
        // The new tab becomes active only when neither a tab nor a split is active. Otherwise the
        // current selection is kept.
        if (ActiveTab == null && _activeSplit == null)
        {
            DebugLog.LogState("TabManager", $"Setting new tab as active: {tab.Id}");
            ActiveTab = tab;
        }
        
        DebugLog.LogMethodExit(nameof(TabManager), nameof(CreateTab), $"Tab {tab.Id}");
        return tab;
    }

    public void CloseTab(TerminalTab tab)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(CloseTab), $"tab.Id={tab.Id}, tab.Title={tab.Title}");
        
        // A tab inside a split has no entry in TabBarOrder, so it is handled on its own path. That
        // path returns before the bar-based reselection below.
        var containingSplit = FindSplitContainingTab(tab);
        if (containingSplit != null)
        {
            DebugLog.LogState("TabManager", $"Tab {tab.Id} is in split {containingSplit.Id}");
            var pane = containingSplit.AllPanes.FirstOrDefault(p => p.Tab == tab);
            if (pane != null)
            {
                DebugLog.LogState("TabManager", $"Removing pane {pane.Id} from split {containingSplit.Id}");
                // The pane is removed before the count is checked, so PaneCount already reflects
                // the tab leaving.
                containingSplit.RemovePane(pane.Id);
                
                // With one pane left, DissolveSplit puts the remaining tab back into the bar where
                // the split stood and makes it the active tab.
                if (containingSplit.PaneCount == 1)
                {
                    DebugLog.LogState("TabManager", $"Split {containingSplit.Id} has only 1 pane left, dissolving");
                    DissolveSplit(containingSplit);
                }
                else if (containingSplit.PaneCount == 0)
                {
                    DebugLog.LogState("TabManager", $"Split {containingSplit.Id} has no panes left, removing entirely");
                    // No tab is left to restore, so the split's bar entry and its Splits entry are
                    // simply dropped. SplitDissolved fires before Dispose, so handlers still see
                    // the split as it was.
                    TabBarOrder.Remove(containingSplit.Id);
                    Splits.Remove(containingSplit);
                    DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Removed split {containingSplit.Id}");
                    ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
                    DebugLog.LogEvent("TabManager", nameof(SplitDissolved), $"Split {containingSplit.Id}");
                    ThreadSafetyHelpers.SafeInvoke(SplitDissolved, containingSplit, nameof(SplitDissolved));
                    containingSplit.Dispose();
                }
            }
            // The tab is removed from Tabs whether or not a pane was found for it. It is disposed
            // only after TabRemoved, so handlers still receive an undisposed tab.
            Tabs.Remove(tab);
            DebugLog.LogEvent("TabManager", nameof(TabRemoved), $"Tab {tab.Id} removed from split");
            ThreadSafetyHelpers.SafeInvoke(TabRemoved, tab, nameof(TabRemoved));
            tab.Dispose();
            DebugLog.LogMethodExit(nameof(TabManager), nameof(CloseTab), "Tab was in split");
            return;
        }
        
        // A tab that is not in Tabs is left untouched, so it is neither removed nor disposed.
        var tabIndex = Tabs.IndexOf(tab);
        if (tabIndex < 0)
        {
            DebugLog.LogWarning("TabManager", $"CloseTab: Tab {tab.Id} not found in Tabs collection");
            return;
        }
        
        // This index is read before the removal, and the reselection below depends on that.
        var tabBarIndex = TabBarOrder.IndexOf(tab.Id);
        DebugLog.LogState("TabManager", $"Closing standalone tab {tab.Id} at index={tabIndex}, tabBarIndex={tabBarIndex}");
        // Both the list entry and the bar entry go. The disposal runs after TabRemoved for the
        // same reason as on the split path.
        Tabs.Remove(tab);
        TabBarOrder.Remove(tab.Id);
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Removed tab {tab.Id}, remaining tabs={Tabs.Count}");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
        DebugLog.LogEvent("TabManager", nameof(TabRemoved), $"Tab {tab.Id}");
        ThreadSafetyHelpers.SafeInvoke(TabRemoved, tab, nameof(TabRemoved));
        tab.Dispose();

        // The reference is still held after Dispose, so this compares the closed tab with the
        // active one.
        if (ActiveTab == tab)
        {
            DebugLog.LogState("TabManager", "Closed tab was active, finding next active item");
            if (TabBarOrder.Count > 0)
            {
                // tabBarIndex was read before removal, so the neighbour to the right now sits at
                // that index; Math.Min falls back to the new last item when the closed tab was
                // last. With [a,b,c], closing b activates c; closing c gives min(2,1)=1, so b. A
                // tab that had no place in the bar (-1) gives the first item.
                var nextIndex = Math.Min(Math.Max(tabBarIndex, 0), TabBarOrder.Count - 1);
                var nextId = TabBarOrder[nextIndex];
                DebugLog.LogState("TabManager", $"Next item candidate: index={nextIndex}, id={nextId}");
                // The neighbour id can name either a tab or a split, so tabs are tried first and
                // then splits.
                var nextTab = Tabs.FirstOrDefault(t => t.Id == nextId);
                if (nextTab != null)
                {
                    DebugLog.LogState("TabManager", $"Activating next tab: {nextTab.Id}");
                    ActiveTab = nextTab;
                }
                else
                {
                    var nextSplit = Splits.FirstOrDefault(s => s.Id == nextId);
                    if (nextSplit != null)
                    {
                        DebugLog.LogState("TabManager", $"Activating next split: {nextSplit.Id}");
                        ActiveSplit = nextSplit;
                    }
                }
            }
            else
            {
                DebugLog.LogState("TabManager", "No items left in tab bar, setting ActiveTab to null");
                // With nothing left in the bar, this clears the active tab and raises
                // ActiveTabChanged with null.
                ActiveTab = null;
            }
        }
        DebugLog.LogMethodExit(nameof(TabManager), nameof(CloseTab), "");
    }

    public TerminalTab DuplicateTab(TerminalTab tab)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(DuplicateTab), $"tab.Id={tab.Id}, tab.Title={tab.Title}");
        // The copy goes through CreateTab, so it is appended to the bar, raises the usual events,
        // and becomes active only if nothing else is. For example, a tab titled "api" gets a copy
        // titled "api (Copy)", with the same working directory and shell.
        var newTab = CreateTab(tab.WorkingDirectory, tab.Title + " (Copy)", addToTabBar: true, shell: tab.Shell);
        DebugLog.LogMethodExit(nameof(TabManager), nameof(DuplicateTab), $"New tab: {newTab.Id}");
        return newTab;
    }

    public SplitContainer? DuplicateSplit(SplitContainer split)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(DuplicateSplit), $"split.Id={split.Id}, split.Title={split.Title}");
        // The panes are copied into a list first, so later changes to the source split cannot
        // disturb the loop.
        var panes = split.AllPanes.ToList();
        // SplitContainer.Create needs two tabs, so a split with fewer than two panes yields null
        // and changes nothing.
        if (panes.Count < 2)
        {
            DebugLog.LogWarning("TabManager", $"DuplicateSplit: Split {split.Id} has fewer than 2 panes ({panes.Count})");
            return null;
        }
        
        DebugLog.LogState("TabManager", $"Duplicating split with {panes.Count} panes");
        var newTabs = new List<TerminalTab>();
        
        foreach (var pane in panes)
        {
            var originalTab = pane.Tab;
            // Each copy takes the title, working directory and shell of its original tab. The
            // copies are added straight to Tabs and never get their own bar entries, because the
            // new split's id stands for them.
            var newTab = new TerminalTab(originalTab.Title, originalTab.WorkingDirectory, originalTab.Shell);
            Tabs.Add(newTab);
            newTabs.Add(newTab);
            DebugLog.LogState("TabManager", $"Created duplicate tab {newTab.Id} from {originalTab.Id}");
        }
        
        // The copy is built from the flat pane order alone, always as a horizontal split of the
        // first two copies. The source split's layout and directions are not read.
        var newSplit = SplitContainer.Create(newTabs[0], newTabs[1], SplitDirection.Horizontal);
        DebugLog.LogState("TabManager", $"Created new split container {newSplit.Id}");
        
        if (newTabs.Count > 2)
        {
            // The first pane's id is captured once. Every further copy is added to the Right of
            // that same pane. With four panes, copies three and four are both placed relative to
            // pane one.
            var firstPaneId = newSplit.AllPanes.First().Id;
            for (int i = 2; i < newTabs.Count; i++)
            {
                newSplit.AddPane(newTabs[i], firstPaneId, DropZone.Right);
                DebugLog.LogState("TabManager", $"Added tab {newTabs[i].Id} to split {newSplit.Id}");
            }
        }
        
        // A custom title is copied with " (Copy)" appended. Without a custom title, the new split
        // keeps whatever title SplitContainer gives it.
        if (!string.IsNullOrEmpty(split.CustomTitle))
        {
            newSplit.CustomTitle = split.CustomTitle + " (Copy)";
            DebugLog.LogState("TabManager", $"Set custom title: {newSplit.CustomTitle}");
        }
        
        // The duplicate is appended at the end of the bar and is not made active.
        Splits.Add(newSplit);
        TabBarOrder.Add(newSplit.Id);
        DebugLog.LogEvent("TabManager", nameof(SplitCreated), $"Split {newSplit.Id}");
        ThreadSafetyHelpers.SafeInvoke(SplitCreated, newSplit, nameof(SplitCreated));
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Added split {newSplit.Id} to tab bar");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
        DebugLog.LogMethodExit(nameof(TabManager), nameof(DuplicateSplit), $"New split: {newSplit.Id}");
        return newSplit;
    }

    public void RenameTab(TerminalTab tab, string newTitle)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(RenameTab), $"tab.Id={tab.Id}, oldTitle={tab.Title}, newTitle={newTitle}");
        // Only the tab's Title is set. No manager event is raised.
        tab.Title = newTitle;
        DebugLog.LogMethodExit(nameof(TabManager), nameof(RenameTab), "");
    }

    public void MoveTab(TerminalTab tab, int newIndex)
    {
        var oldIndex = Tabs.IndexOf(tab);
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(MoveTab), $"tab.Id={tab.Id}, oldIndex={oldIndex}, newIndex={newIndex}");
        // A tab that is not in Tabs, or an unchanged index, leaves the list as it is. Any other
        // newIndex must lie in 0..Count-1, otherwise ObservableCollection.Move throws. This
        // overload and the next two reorder only Tabs, not TabBarOrder, and raise no manager
        // event.
        if (oldIndex < 0 || oldIndex == newIndex)
        {
            DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTab), "No move needed");
            return;
        }
        Tabs.Move(oldIndex, newIndex);
        DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTab), "Move completed");
    }

    public void MoveTab(TerminalTab sourceTab, TerminalTab targetTab)
    {
        var oldIndex = Tabs.IndexOf(sourceTab);
        var newIndex = Tabs.IndexOf(targetTab);
        DebugLog.LogMethodEntry(nameof(TabManager), "MoveTab(source,target)", $"source.Id={sourceTab.Id}[{oldIndex}], target.Id={targetTab.Id}[{newIndex}]");
        // The source takes the target's index. In [a,b,c], moving a onto c gives [b,c,a], so the
        // source lands after the target. Moving c onto a gives [c,a,b], so the source lands before
        // it.
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
        {
            DebugLog.LogMethodExit(nameof(TabManager), "MoveTab(source,target)", "No move needed");
            return;
        }
        Tabs.Move(oldIndex, newIndex);
        DebugLog.LogMethodExit(nameof(TabManager), "MoveTab(source,target)", "Move completed");
    }

    public void MoveTabToEnd(TerminalTab tab)
    {
        var oldIndex = Tabs.IndexOf(tab);
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(MoveTabToEnd), $"tab.Id={tab.Id}, oldIndex={oldIndex}, tabsCount={Tabs.Count}");
        // A tab that is missing, or already last, needs no move.
        if (oldIndex < 0 || oldIndex == Tabs.Count - 1)
        {
            DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTabToEnd), "No move needed");
            return;
        }
        Tabs.Move(oldIndex, Tabs.Count - 1);
        DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTabToEnd), "Move completed");
    }

    public void MoveTabBarItem(string itemId, int newIndex)
    {
        var oldIndex = TabBarOrder.IndexOf(itemId);
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(MoveTabBarItem), $"itemId={itemId}, oldIndex={oldIndex}, newIndex={newIndex}");
        // Only an unknown id or an unchanged position is skipped. A newIndex outside 0..Count-1
        // makes Move throw.
        if (oldIndex < 0 || oldIndex == newIndex)
        {
            DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTabBarItem), "No move needed");
            return;
        }
        TabBarOrder.Move(oldIndex, newIndex);
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Moved item {itemId} from {oldIndex} to {newIndex}");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
        DebugLog.LogMethodExit(nameof(TabManager), nameof(MoveTabBarItem), "Move completed");
    }

    /// <summary>
    /// Returns TerminalTab and SplitContainer objects mixed together, in bar order. Callers tell
    /// them apart by type.
    /// </summary>
    public List<object> GetTabBarItems()
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(GetTabBarItems), "");
        var result = new List<object>();
        foreach (var id in TabBarOrder)
        {
            var tab = Tabs.FirstOrDefault(t => t.Id == id);
            if (tab != null)
            {
                result.Add(tab);
            }
            else
            {
                // An id that matches neither a tab nor a split is skipped silently, so the result
                // can be shorter than TabBarOrder.
                var split = Splits.FirstOrDefault(s => s.Id == id);
                if (split != null)
                {
                    result.Add(split);
                }
            }
        }
        DebugLog.LogMethodExit(nameof(TabManager), nameof(GetTabBarItems), $"Found {result.Count} items");
        return result;
    }

    public SplitContainer CreateSplit(TerminalTab tab1, TerminalTab tab2, SplitDirection direction = SplitDirection.Horizontal)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(CreateSplit), $"tab1.Id={tab1?.Id ?? "null"}, tab2.Id={tab2?.Id ?? "null"}, direction={direction}");
        
        // Nulls are rejected before any collection is changed, so a failed call leaves the bar
        // intact.
        if (tab1 == null || tab2 == null)
        {
            var paramName = tab1 == null ? nameof(tab1) : nameof(tab2);
            DebugLog.LogException(new ArgumentNullException(paramName), nameof(CreateSplit));
            throw new ArgumentNullException(paramName);
        }
        
        // The position is taken from tab1 before either id is removed. With [a,b,c] and tab1=a,
        // tab2=c, removal leaves [b] and the split is inserted at 0, giving [s,b]. If tab2 sat
        // before tab1, the list has shrunk and the split lands further right. With tab1=c, tab2=a,
        // the index 2 exceeds a count of 1, so the split is appended.
        var tab1Index = TabBarOrder.IndexOf(tab1.Id);
        DebugLog.LogState(nameof(TabManager), $"tab1Index in TabBarOrder: {tab1Index}");
        TabBarOrder.Remove(tab1.Id);
        TabBarOrder.Remove(tab2.Id);
        DebugLog.LogState(nameof(TabManager), $"Removed tabs from TabBarOrder, count now: {TabBarOrder.Count}");

        // Both tabs stay in Tabs. Only their bar ids were removed above.
        var split = SplitContainer.Create(tab1, tab2, direction);
        DebugLog.LogState(nameof(TabManager), $"Created SplitContainer: Id={split.Id}");
        Splits.Add(split);

        if (tab1Index >= 0 && tab1Index <= TabBarOrder.Count)
        {
            TabBarOrder.Insert(tab1Index, split.Id);
            DebugLog.LogState(nameof(TabManager), $"Inserted split at index {tab1Index}");
        }
        else
        {
            TabBarOrder.Add(split.Id);
            DebugLog.LogState(nameof(TabManager), $"Added split to end of TabBarOrder");
        }
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Split {split.Id} added");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));

        DebugLog.LogEvent("TabManager", nameof(SplitCreated), $"Split {split.Id}");
        ThreadSafetyHelpers.SafeInvoke(SplitCreated, split, nameof(SplitCreated));
        DebugLog.LogState(nameof(TabManager), $"Activating split {split.Id}");
        // Unlike CreateTab, which only activates when nothing is active, a new split always
        // becomes the active item.
        ActiveSplit = split;
        
        DebugLog.LogMethodExit(nameof(TabManager), nameof(CreateSplit), $"Split {split.Id}");
        return split;
    }

    public bool AddTabToSplit(SplitContainer split, TerminalTab tab, DropZone position)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(AddTabToSplit), $"split.Id={split.Id}, tab.Id={tab.Id}, position={position}");
        
        // The new pane is placed next to the split's active pane, or next to the first pane when
        // none is active. A split with no panes is refused.
        var targetPane = split.ActivePane ?? split.AllPanes.FirstOrDefault();
        if (targetPane == null)
        {
            DebugLog.LogWarning("TabManager", "AddTabToSplit: No target pane found in split");
            return false;
        }
        
        DebugLog.LogState("TabManager", $"Target pane: {targetPane.Id}");
        // The tab's own bar entry is taken out and TabBarOrderChanged raised before AddPane runs.
        TabBarOrder.Remove(tab.Id);
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Removed tab {tab.Id} from tab bar (joining split)");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));

        var newPane = split.AddPane(tab, targetPane.Id, position);
        
        // Success is judged only by AddPane returning a pane. Tabs and the active item are not
        // changed here.
        var success = newPane != null;
        DebugLog.LogMethodExit(nameof(TabManager), nameof(AddTabToSplit), $"Success={success}, newPaneId={newPane?.Id ?? "null"}");
        return success;
    }

    public void DissolveSplit(SplitContainer split)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(DissolveSplit), $"split.Id={split.Id}");
        // The position and the pane tabs are captured before the split is removed, because both
        // are needed afterwards.
        var originalIndex = TabBarOrder.IndexOf(split.Id);
        DebugLog.LogState(nameof(TabManager), $"Split index in TabBarOrder: {originalIndex}");
        
        var tabs = split.AllPanes.Select(p => p.Tab).ToList();
        DebugLog.LogState(nameof(TabManager), $"Remaining tabs to restore: {tabs.Count} ({string.Join(", ", tabs.Select(t => t.Id))})");

        TabBarOrder.Remove(split.Id);
        Splits.Remove(split);
        DebugLog.LogState(nameof(TabManager), $"Removed split from collections, Splits.Count={Splits.Count}");

        // The tabs go back where the split stood, in pane order, by bumping the insert index each
        // time. With [x,s,y] and panes p,q, the result is [x,p,q,y]. A split that had no bar entry
        // (-1) has its tabs appended at the end.
        foreach (var tab in tabs)
        {
            if (originalIndex >= 0 && originalIndex <= TabBarOrder.Count)
            {
                TabBarOrder.Insert(originalIndex, tab.Id);
                DebugLog.LogState(nameof(TabManager), $"Inserted tab {tab.Id} at index {originalIndex}");
                originalIndex++;
            }
            else
            {
                TabBarOrder.Add(tab.Id);
                DebugLog.LogState(nameof(TabManager), $"Added tab {tab.Id} to end of TabBarOrder");
            }
        }
        
        DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Restored {tabs.Count} tabs from split");
        ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));

        DebugLog.LogEvent("TabManager", nameof(SplitDissolved), $"Split {split.Id}");
        ThreadSafetyHelpers.SafeInvoke(SplitDissolved, split, nameof(SplitDissolved));

        // The first restored tab becomes active, which clears any active split through the
        // ActiveTab setter. An empty split leaves the active item unchanged.
        if (tabs.Count > 0)
        {
            DebugLog.LogState(nameof(TabManager), $"Activating first remaining tab: {tabs[0].Id}");
            ActiveTab = tabs[0];
        }

        // Dispose runs last, after both events, so handlers still see the split's panes.
        split.Dispose();
        DebugLog.LogMethodExit(nameof(TabManager), nameof(DissolveSplit), "");
    }

    public TerminalTab? ExtractPaneFromSplit(SplitContainer split, string paneId)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(ExtractPaneFromSplit), $"split.Id={split.Id}, paneId={paneId}");
        // RemovePane hands back the tab that was in the pane, or null when the id does not match.
        // On null nothing else is changed.
        var tab = split.RemovePane(paneId);
        if (tab == null)
        {
            DebugLog.LogWarning("TabManager", $"ExtractPaneFromSplit: RemovePane returned null for paneId={paneId}");
            return null;
        }
        DebugLog.LogState("TabManager", $"Extracted tab {tab.Id} from pane {paneId}");
        
        // This is checked before any dissolve, because DissolveSplit below only re-adds the tabs
        // still left in the split.
        var wasInTabBarOrder = TabBarOrder.Contains(tab.Id);
        DebugLog.LogState("TabManager", $"Tab already in TabBarOrder: {wasInTabBarOrder}, split.PaneCount={split.PaneCount}");

        // Here DissolveSplit restores and activates the one remaining tab. The extracted tab is
        // then appended at the end of the bar, so [s] becomes [remaining, extracted].
        if (split.PaneCount == 1)
        {
            DebugLog.LogState("TabManager", "Split has 1 pane left, dissolving");
            DissolveSplit(split);
            if (!wasInTabBarOrder)
            {
                TabBarOrder.Add(tab.Id);
                DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Added extracted tab {tab.Id}");
                ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
            }
        }
        else if (split.PaneCount == 0)
        {
            DebugLog.LogState("TabManager", "Split has 0 panes left, removing entirely");
            TabBarOrder.Remove(split.Id);
            Splits.Remove(split);
            DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Removed empty split {split.Id}");
            ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
            DebugLog.LogEvent("TabManager", nameof(SplitDissolved), $"Split {split.Id}");
            ThreadSafetyHelpers.SafeInvoke(SplitDissolved, split, nameof(SplitDissolved));
            split.Dispose();
            if (!wasInTabBarOrder)
            {
                TabBarOrder.Add(tab.Id);
                DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Added extracted tab {tab.Id}");
                ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
            }
        }
        else if (!wasInTabBarOrder)
        {
            // While the split survives, the extracted tab is placed right after the split's entry.
            // With [s,y] this gives [s,t,y].
            var splitIndex = TabBarOrder.IndexOf(split.Id);
            if (splitIndex >= 0)
            {
                TabBarOrder.Insert(splitIndex + 1, tab.Id);
                DebugLog.LogState("TabManager", $"Inserted tab {tab.Id} at index {splitIndex + 1}");
            }
            else
            {
                TabBarOrder.Add(tab.Id);
                DebugLog.LogState("TabManager", $"Added tab {tab.Id} to end of TabBarOrder");
            }
            DebugLog.LogEvent("TabManager", nameof(TabBarOrderChanged), $"Added extracted tab {tab.Id}");
            ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));
        }

        // The extracted tab stays in Tabs and is not disposed. It is not made active here.
        DebugLog.LogMethodExit(nameof(TabManager), nameof(ExtractPaneFromSplit), $"Tab {tab.Id}");
        return tab;
    }

    public SplitContainer? FindSplitContainingTab(TerminalTab tab)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(FindSplitContainingTab), $"tab.Id={tab.Id}");
        // Pane tabs are compared by reference, and the first split that holds the tab wins. The
        // cost grows with the number of splits times their panes.
        var result = Splits.FirstOrDefault(s => s.AllPanes.Any(p => p.Tab == tab));
        DebugLog.LogMethodExit(nameof(TabManager), nameof(FindSplitContainingTab), result != null ? $"Found in split {result.Id}" : "Not in any split");
        return result;
    }

    public bool IsTabInSplit(TerminalTab tab)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(IsTabInSplit), $"tab.Id={tab.Id}");
        var result = FindSplitContainingTab(tab) != null;
        DebugLog.LogMethodExit(nameof(TabManager), nameof(IsTabInSplit), result.ToString());
        return result;
    }

    public void SaveState()
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(SaveState), "");
        lock (_stateLock)
        {
            try
            {
                DebugLog.LogState(nameof(TabManager), $"Saving state: Tabs.Count={Tabs.Count}, TabBarOrder.Count={TabBarOrder.Count}, ActiveItemId={_activeItemId ?? "null"}");
                
                // The previous settings file is copied over the backup before the new one is
                // written. A failed copy is only logged and the save goes ahead.
                if (File.Exists(_settingsPath))
                {
                    try
                    {
                        File.Copy(_settingsPath, _backupPath, true);
                        DebugLog.LogState(nameof(TabManager), $"Created backup at {_backupPath}");
                    }
                    catch (Exception backupEx)
                    {
                        DebugLog.LogWarning(nameof(TabManager), $"Failed to create backup: {backupEx.Message}");
                    }
                }
                
                // Only ids that belong to a tab survive in the saved order, so split ids are
                // dropped. Tabs that were inside a split are still in Tabs and are saved. On load
                // they are missing from the order and get appended as standalone tabs.
                var tabIds = new HashSet<string>(Tabs.Select(t => t.Id));
                var state = new TabManagerState
                {
                    Tabs = Tabs.Select(t => new TabState
                    {
                        Id = t.Id,
                        Title = t.Title,
                        WorkingDirectory = t.WorkingDirectory,
                        IsManuallyNamed = t.IsManuallyNamed,
                        Shell = t.Shell
                    }).ToList(),
                    TabBarOrder = TabBarOrder.Where(id => tabIds.Contains(id)).ToList(),
                    ActiveItemId = _activeItemId
                };
                DebugLog.LogState(nameof(TabManager), $"Serializing {state.Tabs.Count} tabs, {state.TabBarOrder.Count} tab bar items");
                
                var json = JsonConfig.SafeSerialize(state);
                // When serialization yields null, the settings file is left as it was, even though
                // the backup has already been refreshed.
                if (json != null)
                {
                    File.WriteAllText(_settingsPath, json);
                    DebugLog.LogState(nameof(TabManager), $"State saved to {_settingsPath}");
                }
                else
                {
                    DebugLog.LogWarning(nameof(TabManager), "SaveState: JSON serialization returned null");
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, nameof(SaveState));
                DebugLog.LogException(ex, "SaveTabState");
            }
        }
        DebugLog.LogMethodExit(nameof(TabManager), nameof(SaveState), "");
    }

    /// <summary>
    /// Tabs are appended to, never cleared, so this is meant for a manager with no tabs yet.
    /// Whenever the main file is missing, unreadable or cannot be parsed, the backup is tried.
    /// </summary>
    public void LoadState()
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(LoadState), "");
        
        // The backup is consulted even when the main file does not exist, for example when an
        // earlier run stopped between writes.
        if (!File.Exists(_settingsPath))
        {
            DebugLog.LogState(nameof(TabManager), $"Settings file not found: {_settingsPath}");
            
            if (File.Exists(_backupPath))
            {
                DebugLog.LogState(nameof(TabManager), $"Attempting to load from backup: {_backupPath}");
                // The result is ignored here, because there is nothing further to fall back to.
                TryLoadFromPath(_backupPath);
            }
            else
            {
                DebugLog.LogState(nameof(TabManager), "No backup file found either");
            }
            
            DebugLog.LogMethodExit(nameof(TabManager), nameof(LoadState), "No settings file");
            return;
        }

        DebugLog.LogState(nameof(TabManager), $"Loading state from: {_settingsPath}");
        // A false result means the file was missing, unreadable, or did not yield a tab list. Only
        // then is the backup tried.
        if (!TryLoadFromPath(_settingsPath))
        {
            DebugLog.LogWarning(nameof(TabManager), "Failed to load from main settings file, trying backup");
            TryLoadFromPath(_backupPath);
        }
        DebugLog.LogMethodExit(nameof(TabManager), nameof(LoadState), "");
    }

    private bool TryLoadFromPath(string path)
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(TryLoadFromPath), $"path={path}");
        
        if (!File.Exists(path))
        {
            DebugLog.LogMethodExit(nameof(TabManager), nameof(TryLoadFromPath), "File does not exist");
            return false;
        }
        
        try
        {
            var json = File.ReadAllText(path);
            DebugLog.LogState(nameof(TabManager), $"Read {json.Length} characters from file");
            
            var state = JsonConfig.SafeDeserialize<TabManagerState>(json);
            // Only a state that cannot be parsed counts as a failure, so LoadState moves on to the
            // backup; a state with no tabs loads no tab.
            if (state?.Tabs != null)
            {
                DebugLog.LogState(nameof(TabManager), $"Deserialized state: {state.Tabs.Count} tabs, {state.TabBarOrder?.Count ?? 0} tab bar items, ActiveItemId={state.ActiveItemId ?? "null"}");
                
                foreach (var ts in state.Tabs)
                {
                    // Entries without an id or a working directory are skipped one by one, so one
                    // bad entry does not stop the rest from loading.
                    if (string.IsNullOrEmpty(ts.Id) || string.IsNullOrEmpty(ts.WorkingDirectory))
                    {
                        DebugLog.LogWarning(nameof(TabManager), $"Skipping invalid tab state: Id={ts.Id ?? "null"}, WorkingDirectory={ts.WorkingDirectory ?? "null"}");
                        continue;
                    }
                    
                    // A tab whose directory no longer exists is dropped rather than opened in a
                    // missing folder.
                    if (!Directory.Exists(ts.WorkingDirectory))
                    {
                        DebugLog.LogWarning(nameof(TabManager), $"Skipping tab {ts.Id}: working directory does not exist: {ts.WorkingDirectory}");
                        continue;
                    }
                    
                    // The saved Id overwrites the generated one, so that the saved TabBarOrder and
                    // ActiveItemId still match the tab. A missing title becomes "Terminal".
                    var tab = new TerminalTab(ts.Title ?? "Terminal", ts.WorkingDirectory, ts.Shell)
                    {
                        Id = ts.Id,
                        IsManuallyNamed = ts.IsManuallyNamed
                    };
                    Tabs.Add(tab);
                    DebugLog.LogState(nameof(TabManager), $"Loaded tab: Id={tab.Id}, Title={tab.Title}, WorkingDirectory={tab.WorkingDirectory}");
                    ThreadSafetyHelpers.SafeInvoke(TabAdded, tab, nameof(TabAdded));
                }
                
                // This counts all of Tabs, including tabs that existed before the load. Returning
                // true when nothing is valid stops LoadState from also trying the backup.
                if (Tabs.Count == 0)
                {
                    DebugLog.LogWarning(nameof(TabManager), "No valid tabs loaded");
                    DebugLog.LogMethodExit(nameof(TabManager), nameof(TryLoadFromPath), "No valid tabs");
                    return true;
                }
                
                DebugLog.LogState(nameof(TabManager), $"Successfully loaded {Tabs.Count} tabs");
                
                if (state.TabBarOrder != null && state.TabBarOrder.Count > 0)
                {
                    // The bar is rebuilt from scratch. Saved ids that name no loaded tab, such as
                    // skipped tabs or splits, are dropped.
                    TabBarOrder.Clear();
                    foreach (var id in state.TabBarOrder)
                    {
                        if (!string.IsNullOrEmpty(id) && Tabs.Any(t => t.Id == id))
                        {
                            TabBarOrder.Add(id);
                        }
                    }
                    DebugLog.LogState(nameof(TabManager), $"Restored {TabBarOrder.Count} items from saved TabBarOrder");
                    
                    var orphanedCount = 0;
                    // Any loaded tab the saved order did not mention is appended after the
                    // restored entries, in Tabs order.
                    foreach (var tab in Tabs)
                    {
                        if (!TabBarOrder.Contains(tab.Id))
                        {
                            TabBarOrder.Add(tab.Id);
                            orphanedCount++;
                        }
                    }
                    if (orphanedCount > 0)
                        DebugLog.LogState(nameof(TabManager), $"Added {orphanedCount} orphaned tabs to TabBarOrder");
                }
                else
                {
                    DebugLog.LogState(nameof(TabManager), "No TabBarOrder in saved state, using tab order");
                    // Without a saved order, the bar follows the order of Tabs.
                    foreach (var tab in Tabs)
                    {
                        TabBarOrder.Add(tab.Id);
                    }
                }
                
                DebugLog.LogEvent(nameof(TabManager), nameof(TabBarOrderChanged), $"Loaded {TabBarOrder.Count} items");
                ThreadSafetyHelpers.SafeInvoke(TabBarOrderChanged, nameof(TabBarOrderChanged));

                // The saved active id is matched against tabs only. An id that names a split or a
                // skipped tab falls back to ActivateFirstItem.
                if (!string.IsNullOrEmpty(state.ActiveItemId))
                {
                    var activeTab = Tabs.FirstOrDefault(t => t.Id == state.ActiveItemId);
                    if (activeTab != null)
                    {
                        DebugLog.LogState(nameof(TabManager), $"Restoring active tab: {activeTab.Id}");
                        ActiveTab = activeTab;
                    }
                    else
                    {
                        DebugLog.LogState(nameof(TabManager), $"Saved active item {state.ActiveItemId} not found, activating first item");
                        ActivateFirstItem();
                    }
                }
                else
                {
                    DebugLog.LogState(nameof(TabManager), "No saved active item, activating first item");
                    ActivateFirstItem();
                }
                
                DebugLog.LogMethodExit(nameof(TabManager), nameof(TryLoadFromPath), "Success");
                return true;
            }
            // Reached when deserialization gives null or a state with no tab list. The method
            // returns false so LoadState can move on to the backup.
            DebugLog.LogWarning(nameof(TabManager), "Deserialized state is null or has no tab list");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"{nameof(TryLoadFromPath)}({path})");
            DebugLog.LogException(ex, $"LoadTabState from {path}");
        }
        
        DebugLog.LogMethodExit(nameof(TabManager), nameof(TryLoadFromPath), "Failed");
        return false;
    }

    /// <summary>
    /// The first bar entry is preferred, whether it is a tab or a split. When the bar is empty, or
    /// its first id resolves to nothing, the first entry in Tabs is used, and null when there are
    /// no tabs.
    /// </summary>
    private void ActivateFirstItem()
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(ActivateFirstItem), "");
        if (TabBarOrder.Count > 0)
        {
            var firstId = TabBarOrder[0];
            DebugLog.LogState(nameof(TabManager), $"First item in TabBarOrder: {firstId}");
            var firstTab = Tabs.FirstOrDefault(t => t.Id == firstId);
            if (firstTab != null)
            {
                DebugLog.LogState(nameof(TabManager), $"Activating first tab: {firstTab.Id}");
                ActiveTab = firstTab;
                DebugLog.LogMethodExit(nameof(TabManager), nameof(ActivateFirstItem), $"Activated tab {firstTab.Id}");
                return;
            }
            var firstSplit = Splits.FirstOrDefault(s => s.Id == firstId);
            if (firstSplit != null)
            {
                DebugLog.LogState(nameof(TabManager), $"Activating first split: {firstSplit.Id}");
                ActiveSplit = firstSplit;
                DebugLog.LogMethodExit(nameof(TabManager), nameof(ActivateFirstItem), $"Activated split {firstSplit.Id}");
                return;
            }
            DebugLog.LogWarning(nameof(TabManager), $"First item {firstId} not found in Tabs or Splits");
        }
        var fallbackTab = Tabs.FirstOrDefault();
        if (fallbackTab != null)
        {
            DebugLog.LogState(nameof(TabManager), $"Falling back to first tab in Tabs collection: {fallbackTab.Id}");
        }
        else
        {
            DebugLog.LogWarning(nameof(TabManager), "No tabs available to activate");
        }
        ActiveTab = fallbackTab;
        DebugLog.LogMethodExit(nameof(TabManager), nameof(ActivateFirstItem), fallbackTab != null ? $"Activated fallback tab {fallbackTab.Id}" : "No tab activated");
    }

    public void Dispose()
    {
        DebugLog.LogMethodEntry(nameof(TabManager), nameof(Dispose), "");
        // Only the first call to Dispose gets past this exchange, even when calls race on
        // different threads. Every later call returns here.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
        {
            DebugLog.LogWarning(nameof(TabManager), "Dispose: Already disposed");
            return;
        }
        
        DebugLog.LogState(nameof(TabManager), $"Disposing TabManager: {Tabs.Count} tabs, {Splits.Count} splits");
        
        // The events are cleared first, so disposing and clearing below raise no manager events.
        // The ObservableCollections still raise their own CollectionChanged to their subscribers.
        ActiveTabChanged = null;
        ActiveSplitChanged = null;
        TabAdded = null;
        TabRemoved = null;
        SplitCreated = null;
        SplitDissolved = null;
        TabBarOrderChanged = null;
        DebugLog.LogState(nameof(TabManager), "Cleared event handlers");

        // The loop walks a copy of the list. Each split and each tab is disposed in its own try,
        // so one failure is logged and the rest are still disposed. Splits go before the tabs they
        // hold.
        foreach (var split in Splits.ToList())
        {
            try
            {
                DebugLog.LogState(nameof(TabManager), $"Disposing split {split.Id}");
                split.Dispose();
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, $"Dispose split {split.Id}");
            }
        }
        Splits.Clear();
        
        foreach (var tab in Tabs.ToList())
        {
            try
            {
                DebugLog.LogState(nameof(TabManager), $"Disposing tab {tab.Id}");
                tab.Dispose();
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, $"Dispose tab {tab.Id}");
            }
        }
        Tabs.Clear();
        TabBarOrder.Clear();
        
        DebugLog.LogMethodExit(nameof(TabManager), nameof(Dispose), "");
        // After a completed Dispose the finalizer is suppressed, so the destructor below runs only
        // for a manager that was never disposed.
        GC.SuppressFinalize(this);
    }

    ~TabManager()
    {
        // The finalizer runs the same Dispose path, and the _disposed flag keeps it from running
        // twice.
        Dispose();
    }
}

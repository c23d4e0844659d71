using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.Utilities;
using CyvaNor.History;

namespace CyvaNor.Terminal
{
    /// <summary>
    /// Inline dropdown popup for history selection.
    /// Displays shared command history from SharedHistoryManager.
    /// Navigated with Up/Down arrows.
    /// </summary>
    public partial class HistoryPopup : UserControl
    {
        /// <summary>
        /// Fired when the user selects a command from history.
        /// </summary>
        public event Action<string>? CommandSelected;

        /// <summary>
        /// Fired when the user closes the popup without selection (Escape).
        /// </summary>
        public event Action? CloseRequested;

        private string? _currentTabId;
        private string? _currentTabTitle;
        private bool _filterToCurrentTab;
        private List<SharedHistoryEntry> _entries = new();
        private int _selectedIndex = -1;

        public HistoryPopup()
        {
            InitializeComponent();
            DebugLog.LogEvent("HistoryPopup", "Created", "");
        }

        /// <summary>
        /// Shows the popup with history entries.
        /// </summary>
        public void Show(string? currentTabId, string? currentTabTitle)
        {
            DebugLog.LogMethodEntry("HistoryPopup", "Show", $"tabId={currentTabId}, tabTitle={currentTabTitle}");

            // Check if history exists at all
            var totalCount = SharedHistoryManager.Instance.Count;
            DebugLog.Log("HistoryPopup", $"Total history entries available: {totalCount}");

            if (totalCount == 0)
            {
                DebugLog.Log("HistoryPopup", "No history in SharedHistoryManager, not showing popup");
                return;
            }

            _currentTabId = currentTabId;
            _currentTabTitle = currentTabTitle;
            
            // Start with filter on by default (current tab only)
            _filterToCurrentTab = true;
            RefreshEntries();

            // If no entries for current tab, fall back to all tabs
            if (_entries.Count == 0 && _filterToCurrentTab)
            {
                DebugLog.Log("HistoryPopup", $"No entries for current tab '{currentTabId}', falling back to all tabs");
                _filterToCurrentTab = false;
                RefreshEntries();

                // Extra safety: if still 0 entries but history exists, this is a bug
                if (_entries.Count == 0 && totalCount > 0)
                {
                    DebugLog.LogWarning("HistoryPopup", $"BUG: SharedHistoryManager has {totalCount} entries but GetRecentCommands(null) returned 0!");
                }
            }

            if (_entries.Count == 0)
            {
                DebugLog.Log("HistoryPopup", "No history entries after fallback, not showing popup");
                return;
            }

            DebugLog.Log("HistoryPopup", $"Showing popup with {_entries.Count} entries");

            Visibility = System.Windows.Visibility.Visible;

            // Select the last entry (most recent at the bottom)
            SelectIndex(_entries.Count - 1);

            DebugLog.LogMethodExit("HistoryPopup", "Show", "");
        }

        /// <summary>
        /// Hides the popup.
        /// </summary>
        public void Hide()
        {
            DebugLog.LogMethodEntry("HistoryPopup", "Hide", "");
            Visibility = System.Windows.Visibility.Collapsed;
            _selectedIndex = -1;
            HistoryList.SelectedIndex = -1;
            DebugLog.LogMethodExit("HistoryPopup", "Hide", "");
        }

        /// <summary>
        /// Whether the popup is currently visible.
        /// </summary>
        public bool IsOpen => Visibility == System.Windows.Visibility.Visible;

        /// <summary>
        /// Handles key events when popup is open. Returns true if key was handled.
        /// </summary>
        public bool HandleKeyDown(Key key)
        {
            if (!IsOpen)
                return false;

            DebugLog.Log("HistoryPopup", $"HandleKeyDown: {key}");

            switch (key)
            {
                case Key.Up:
                    MoveSelection(-1);
                    return true;

                case Key.Down:
                    MoveSelection(1);
                    return true;

                case Key.Enter:
                    SelectCurrentEntry();
                    return true;

                case Key.Escape:
                    Hide();
                    CloseRequested?.Invoke();
                    return true;

                case Key.Tab:
                    ToggleTabFilter();
                    return true;

                default:
                    // Any other key: close popup and let parent handle
                    Hide();
                    return false;
            }
        }

        private void RefreshEntries()
        {
            DebugLog.LogMethodEntry("HistoryPopup", "RefreshEntries", "");

            // Diagnostic: log total entries before filtering
            var totalCount = SharedHistoryManager.Instance.Count;
            DebugLog.Log("HistoryPopup", $"SharedHistoryManager total entries: {totalCount}");

            if (_filterToCurrentTab)
            {
                DebugLog.Log("HistoryPopup", $"Filtering to tab: {_currentTabId}");
                _entries = SharedHistoryManager.Instance.GetRecentCommands(_currentTabId, 50);
                TabFilterText.Text = $"[{_currentTabTitle ?? "Current"}]";
            }
            else
            {
                _entries = SharedHistoryManager.Instance.GetRecentCommands(null, 50);
                TabFilterText.Text = "[All Tabs]";
            }

            HistoryList.ItemsSource = _entries;

            DebugLog.LogState("HistoryPopup", $"Loaded {_entries.Count} entries, filter={_filterToCurrentTab}, tabId={_currentTabId}");
            DebugLog.LogMethodExit("HistoryPopup", "RefreshEntries", "");
        }

        private void MoveSelection(int delta)
        {
            if (_entries.Count == 0)
                return;

            var newIndex = _selectedIndex + delta;
            
            // Wrap around
            if (newIndex < 0)
                newIndex = _entries.Count - 1;
            else if (newIndex >= _entries.Count)
                newIndex = 0;

            SelectIndex(newIndex);
        }

        private void SelectIndex(int index)
        {
            if (index < 0 || index >= _entries.Count)
                return;

            _selectedIndex = index;
            HistoryList.SelectedIndex = index;
            HistoryList.ScrollIntoView(_entries[index]);

            DebugLog.Log("HistoryPopup", $"Selected index {index}: {_entries[index].DisplayCommand}");
        }

        private void SelectCurrentEntry()
        {
            if (_selectedIndex >= 0 && _selectedIndex < _entries.Count)
            {
                var entry = _entries[_selectedIndex];
                
                DebugLog.LogEvent("HistoryPopup", "CommandSelected", entry.Command);

                // Hide popup first
                Hide();

                // Fire callback with selected command
                CommandSelected?.Invoke(entry.Command);
            }
        }

        private void ToggleTabFilter()
        {
            // Preserve current selection by command text before toggling
            string? selectedCommand = null;
            if (_selectedIndex >= 0 && _selectedIndex < _entries.Count)
            {
                selectedCommand = _entries[_selectedIndex].Command;
            }

            _filterToCurrentTab = !_filterToCurrentTab;
            RefreshEntries();

            // Try to restore selection by matching command text, fallback to last item
            int targetIndex = _entries.Count - 1;
            if (selectedCommand != null && _entries.Count > 0)
            {
                var matchIndex = _entries.FindIndex(e => e.Command == selectedCommand);
                if (matchIndex >= 0)
                    targetIndex = matchIndex;
            }

            if (_entries.Count > 0)
            {
                SelectIndex(targetIndex);
            }

            DebugLog.LogEvent("HistoryPopup", "TabFilterToggled", $"filterToCurrentTab={_filterToCurrentTab}, preservedSelection={selectedCommand != null}");
        }

        /// <summary>
        /// Handle a click on a list item.
        /// </summary>
        private void HistoryList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a click on an entry chooses it; the scrollbar and empty space do not.
            if (ItemsControl.ContainerFromElement(HistoryList, (System.Windows.DependencyObject)e.OriginalSource) is not ListBoxItem)
                return;

            // Get the clicked item
            var item = HistoryList.SelectedItem as SharedHistoryEntry;
            if (item != null)
            {
                DebugLog.LogEvent("HistoryPopup", "MouseClick", item.Command);
                Hide();
                CommandSelected?.Invoke(item.Command);
            }
        }
    }
}

/*
 * Keeps a WPF tab bar in step with a TabManager by copying its TabBarOrder into one observable
 * list of view models. Existing view-model instances are reused, so bound item containers keep
 * their identity. Activating a tab or split switches which of the host's views is visible,
 * attaches the item and then re-runs Refresh, so the active flags follow the manager. Mouse
 * handlers activate an item on mouse-down, treat a second mouse-up on the same item within 400 ms
 * as a double-click that opens inline title editing, and let menu actions work on whichever tab or
 * split the manager reports as active. Only one title edit is open at a time, tracked in
 * _editingItem until FinishEditing commits or reverts it, and the drag helpers turn a cursor
 * position into an insert index by summing the rendered item widths.
 */
using CyvaNor.Settings;
using CyvaNor.Terminal;
using CyvaNor.Utilities;
using CyvaNor.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyvaNor.Services
{
    /// <summary>
    /// Controller for managing tab bar UI and tab/split operations
    /// </summary>
    internal partial class TabBarController
    {
        /// <summary>
        /// The host supplies every UI element this controller touches (tab bar, views, home screen,
        /// scroll viewer and button panels) as well as the settings; the controller never creates
        /// them.
        /// </summary>
        private readonly ITabBarHost _host;
        private readonly TabManager _tabManager;
        /// <summary>
        /// The single collection bound as TabBar.ItemsSource; Refresh edits it in place instead of
        /// replacing it, so WPF keeps the existing item containers, including one showing an open
        /// title editor.
        /// </summary>
        private readonly ObservableCollection<TabBarItemViewModel> _tabBarViewModels = new();
        /// <summary>
        /// Double-click tracking: after each mouse-up at most one of _lastClickedTab and
        /// _lastClickedSplit is non-null, and both share the timestamp _lastTabClick.
        /// </summary>
        private TerminalTab? _lastClickedTab;
        private SplitContainer? _lastClickedSplit;
        private DateTime _lastTabClick = DateTime.MinValue;
        /// <summary>
        /// The item whose title is in edit mode, or null; StartEditing closes any earlier edit
        /// before replacing it.
        /// </summary>
        private TabBarItemViewModel? _editingItem;
        private Point _dragStartPoint;
        private bool _isDragging = false;
        /// <summary>
        /// Starts at -1, the same value GetInsertIndexAtScreenPoint gives for a point outside the
        /// bar.
        /// </summary>
        private int _lastDragTargetIndex = -1;

        internal ObservableCollection<TabBarItemViewModel> ViewModels => _tabBarViewModels;

        // Drag operation state
        public bool IsDragging { get => _isDragging; set => _isDragging = value; }
        public Point DragStartPoint { get => _dragStartPoint; set => _dragStartPoint = value; }
        public int LastDragTargetIndex { get => _lastDragTargetIndex; set => _lastDragTargetIndex = value; }

        public TabBarController(ITabBarHost host, TabManager tabManager)
        {
            // Both dependencies are required, and a null one fails at construction rather than at
            // first use.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _tabManager = tabManager ?? throw new ArgumentNullException(nameof(tabManager));
            DebugLog.LogEvent(nameof(TabBarController), "Constructor", "Initialized");
        }

        /// <summary>
        /// Refreshes the tab bar UI to reflect the current state of the tab manager
        /// </summary>
        public void Refresh()
        {
            DebugLog.LogMethodEntry(nameof(TabBarController), nameof(Refresh), "");

            // Build a list of current items
            var currentItems = new List<(string Id, TabBarItemViewModel ViewModel)>();

            // First pass: build the wanted sequence of view models in TabBarOrder order, reusing
            // instances already in the collection.
            foreach (var id in _tabManager.TabBarOrder)
            {
                // Each id is looked up as a tab first and then as a split; an id that matches
                // neither adds nothing and so drops out of the bar.
                var tab = _tabManager.Tabs.FirstOrDefault(t => t.Id == id);
                if (tab != null)
                {
                    // Find the existing TabViewModel to preserve identity
                    var existingVm = _tabBarViewModels.OfType<TabViewModel>()
                                                     .FirstOrDefault(vm => vm.Tab == tab);
                    // Reusing the same instance lets the later passes find it by reference and
                    // move it, instead of removing it and adding a fresh one.
                    if (existingVm != null)
                    {
                        // Update existing view model
                        existingVm.Title = tab.Title;
                        // IsActive is recomputed on every refresh, so after activation only the
                        // item whose id equals ActiveItemId is flagged.
                        existingVm.IsActive = (tab.Id == _tabManager.ActiveItemId);
                        currentItems.Add((id, existingVm));
                    }
                    else
                    {
                        // Create new if not found
                        var newVm = new TabViewModel
                        {
                            Tab = tab,
                            Title = tab.Title,
                            IsActive = (tab.Id == _tabManager.ActiveItemId)
                        };
                        currentItems.Add((id, newVm));
                    }
                }
                else
                {
                    // Splits follow the same pattern as tabs: reuse the instance by reference to
                    // its container, or create a new one.
                    var split = _tabManager.Splits.FirstOrDefault(s => s.Id == id);
                    if (split != null)
                    {
                        // Find existing SplitViewModel
                        var existingVm = _tabBarViewModels.OfType<SplitViewModel>()
                                                         .FirstOrDefault(vm => vm.Split == split);
                        if (existingVm != null)
                        {
                            // Update existing view model
                            existingVm.Title = split.Title;
                            existingVm.IsActive = (split.Id == _tabManager.ActiveItemId);
                            currentItems.Add((id, existingVm));
                        }
                        else
                        {
                            // Create new one
                            var newVm = new SplitViewModel
                            {
                                Split = split,
                                Title = split.Title,
                                IsActive = (split.Id == _tabManager.ActiveItemId)
                            };
                            currentItems.Add((id, newVm));
                        }
                    }
                }
            }

            // Remove items that are no longer in the tab order
            for (int i = _tabBarViewModels.Count - 1; i >= 0; i--)
            {
                // Second pass runs backwards so that RemoveAt does not shift the indices still to
                // be visited; membership is tested by reference, not by equality.
                bool stillExists = currentItems.Any(item =>
                    ReferenceEquals(item.ViewModel, _tabBarViewModels[i]));

                if (!stillExists)
                {
                    _tabBarViewModels.RemoveAt(i);
                }
            }

            // Add or reorder items
            for (int i = 0; i < currentItems.Count; i++)
            {
                // Third pass: after removals the collection holds only wanted items, so walking
                // the wanted list in order and inserting or moving each one yields the exact
                // order. Example: collection [A,C], wanted [A,B,C]: A is already at 0, B is
                // missing and inserted at min(1,2)=1, and C is then at 2.
                var viewModelInstance = currentItems[i].ViewModel;
                var currentIndex = _tabBarViewModels.IndexOf(viewModelInstance);

                if (currentIndex < 0)
                {
                    // Item not in collection, insert at desired position
                    var insertIndex = Math.Min(i, _tabBarViewModels.Count);
                    _tabBarViewModels.Insert(insertIndex, viewModelInstance);
                }
                else if (currentIndex != i)
                {
                    // Item is in collection but at wrong position, move it
                    // Ensure we handle edge cases where i might be out of bounds
                    var targetIndex = Math.Min(i, _tabBarViewModels.Count - 1);
                    if (targetIndex >= 0 && currentIndex != targetIndex)
                    {
                        _tabBarViewModels.Move(currentIndex, targetIndex);
                    }
                }
            }

            // Set the items source
            if (!ReferenceEquals(_host.TabBar.ItemsSource, _tabBarViewModels))
            {
                _host.TabBar.ItemsSource = _tabBarViewModels;
            }

            // Update button visibility based on tab overflow
            _host.BeginInvokeOnUI(UpdateButtonVisibility);

            DebugLog.LogMethodExit(nameof(TabBarController), nameof(Refresh), $"viewModels={_tabBarViewModels.Count}");
        }

        /// <summary>
        /// Updates the visibility of tab buttons based on tab overflow
        /// </summary>
        public void UpdateButtonVisibility()
        {
            // If any of the three elements is missing, visibility is left untouched.
            if (_host.TabScrollViewer == null || _host.InlineTabButtons == null || _host.StickyTabButtons == null)
                return;

            // A positive ScrollableWidth means the tabs are wider than the viewport, so the
            // buttons move from the inline panel to the sticky one; with no overflow it is the
            // other way round.
            if (_host.TabScrollViewer.ScrollableWidth > 0)
            {
                _host.InlineTabButtons.Visibility = Visibility.Collapsed;
                _host.StickyTabButtons.Visibility = Visibility.Visible;
            }
            else
            {
                _host.InlineTabButtons.Visibility = Visibility.Visible;
                _host.StickyTabButtons.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Activates a specific tab
        /// </summary>
        public void ActivateTab(TerminalTab tab)
        {
            DebugLog.LogMethodEntry(nameof(TabBarController), nameof(ActivateTab), $"tab={tab?.Id}");

            // Hide home screen when activating a tab
            _host.HomeScreen.Visibility = Visibility.Collapsed;

            // Detach all panes if leaving a split view
            _host.SplitView.DetachAllPanes();
            _host.SplitView.Visibility = Visibility.Collapsed;

            _host.TerminalView.Visibility = Visibility.Visible;
            // The previous tab is detached before ActiveTab changes and the new one is attached,
            // so the terminal view holds only one tab at a time.
            _host.TerminalView.DetachTab();

            _tabManager.ActiveTab = tab;
            _host.TerminalView.AttachTab(tab);

            // Apply shell-specific style (only if ShellStyleManager is available)
            if (_host.ShellStyleManager != null)
            {
                // The shell style is looked up from the tab's Shell and is applied only when the
                // host provides a ShellStyleManager.
                var shellStyle = _host.ShellStyleManager.GetStyleForShell(tab.Shell);
                _host.TerminalView.ApplyShellStyle(shellStyle);
            }

            _host.RefreshHistorySidebar();
            // Refresh runs after ActiveTab is set so that the IsActive flags reflect the new tab,
            // and focus is given to the terminal last.
            Refresh();
            _host.TerminalView.FocusTerminal();
            DebugLog.LogMethodExit(nameof(TabBarController), nameof(ActivateTab), "");
        }

        /// <summary>
        /// Activates a specific split container
        /// </summary>
        public void ActivateSplit(SplitContainer split)
        {
            DebugLog.LogMethodEntry(nameof(TabBarController), nameof(ActivateSplit), $"split={split?.Id}");

            // Hide home screen when activating a split
            _host.HomeScreen.Visibility = Visibility.Collapsed;

            // Mirror of ActivateTab: the single-tab view is emptied and hidden, the split view is
            // shown with this container, and the manager's active split is updated before focus
            // and refresh.
            _host.TerminalView.DetachTab();
            _host.TerminalView.Visibility = Visibility.Collapsed;
            _host.SplitView.Visibility = Visibility.Visible;
            _host.SplitView.Container = split;
            _tabManager.ActiveSplit = split;
            _host.SplitView.FocusActivePane();
            _host.RefreshHistorySidebar();
            Refresh();
            DebugLog.LogMethodExit(nameof(TabBarController), nameof(ActivateSplit), "");
        }

        /// <summary>
        /// Handles mouse down on a tab bar item
        /// </summary>
        public void HandleTabMouseDown(FrameworkElement sender, MouseButtonEventArgs e)
        {
            // Store start point for drag detection
            _dragStartPoint = e.GetPosition(null);

            // Activation happens on mouse-down, after the drag start point is recorded, so the
            // pressed item is already active when a drag begins.
            if (sender.DataContext is TabViewModel tvm)
            {
                ActivateTab(tvm.Tab);
            }
            else if (sender.DataContext is SplitViewModel svm)
            {
                ActivateSplit(svm.Split);
            }
            // Don't mark as handled - allow drag detection to work
        }

        /// <summary>
        /// Handles mouse up on a tab bar item (for double-click detection)
        /// </summary>
        public void HandleTabMouseUp(FrameworkElement sender, MouseButtonEventArgs e)
        {
            // Double-click detection: a mouse-up on the same tab within 400 ms of the previous one
            // starts editing. Example: mouse-up at 0 ms is recorded, and mouse-up at 250 ms on
            // that tab gives elapsed 250 < 400, so editing starts.
            if (sender.DataContext is TabViewModel tvm)
            {
                var now = DateTime.Now;
                if (ReferenceEquals(_lastClickedTab, tvm.Tab))
                {
                    var elapsed = now - _lastTabClick;
                    if (elapsed.TotalMilliseconds < 400)
                    {
                        StartEditing(tvm);
                        // Clearing the last-clicked tab means a third quick click does not start
                        // editing a second time.
                        _lastClickedTab = null;
                        return;
                    }
                }

                _lastClickedTab = tvm.Tab;
                // Clearing the split field means alternating clicks on a tab and a split never
                // count as a double-click.
                _lastClickedSplit = null;
                _lastTabClick = now;
            }
            else if (sender.DataContext is SplitViewModel svm)
            {
                var now = DateTime.Now;
                if (ReferenceEquals(_lastClickedSplit, svm.Split))
                {
                    var elapsed = now - _lastTabClick;
                    if (elapsed.TotalMilliseconds < 400)
                    {
                        StartEditing(svm);
                        _lastClickedSplit = null;
                        return;
                    }
                }

                _lastClickedSplit = svm.Split;
                _lastClickedTab = null;
                _lastTabClick = now;
            }
        }

        /// <summary>
        /// Handles right-click on a tab bar item (context menu)
        /// </summary>
        public void HandleTabRightClick(FrameworkElement sender)
        {
            // Right-click only marks the item active and refreshes, without swapping views, so
            // that context-menu actions such as HandleRename act on the clicked item.
            if (sender.DataContext is TabViewModel tvm)
            {
                _tabManager.ActiveTab = tvm.Tab;
                Refresh();
            }
            else if (sender.DataContext is SplitViewModel svm)
            {
                _tabManager.ActiveSplit = svm.Split;
                Refresh();
            }
        }

        /// <summary>
        /// Starts editing the title of a tab or split
        /// </summary>
        internal void StartEditing(TabBarItemViewModel vm)
        {
            DebugLog.LogMethodEntry(nameof(TabBarController), nameof(StartEditing), $"vm={vm?.Id}");

            // Only one editor may be open; an earlier edit is finished with save=false, which
            // reverts its title.
            if (_editingItem != null)
            {
                FinishEditing(_editingItem, false);
            }

            _editingItem = vm;
            vm.IsEditing = true;

            // A split's editor starts from its CustomTitle, or empty when it has none, instead of
            // the displayed Title; a tab keeps its current title in the editor.
            if (vm is SplitViewModel svm)
            {
                vm.Title = svm.Split.CustomTitle ?? "";
            }

            // Find the TextBox and focus it
            _host.BeginInvokeOnUI(() =>
            {
                var container = _host.TabBar.ItemContainerGenerator.ContainerFromItem(vm);
                var textBox = FindVisualChild<TextBox>(container as FrameworkElement);
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            });
            DebugLog.LogMethodExit(nameof(TabBarController), nameof(StartEditing), "");
        }

        /// <summary>
        /// Finishes editing a tab or split title
        /// </summary>
        internal void FinishEditing(TabBarItemViewModel vm, bool save)
        {
            // Returning when the item is not editing makes repeated calls harmless: Enter finishes
            // the edit, and the LostFocus call that follows, when focus moves to the terminal,
            // then does nothing.
            if (vm == null)
                return;

            if (!vm.IsEditing)
                return;

            DebugLog.LogMethodEntry(nameof(TabBarController), nameof(FinishEditing), $"vm={vm.Id}, save={save}");

            // IsEditing is cleared before anything else so that a re-entrant call caused by the
            // focus change below returns early.
            vm.IsEditing = false;

            if (vm is TabViewModel tvm)
            {
                // A blank title is never saved to a tab; the view model reverts to the tab's
                // title. A saved title also sets IsManuallyNamed on the tab.
                if (save && !string.IsNullOrWhiteSpace(vm.Title))
                {
                    tvm.Tab.Title = vm.Title;
                    tvm.Tab.IsManuallyNamed = true;
                }
                else
                {
                    vm.Title = tvm.Tab.Title;
                }
            }
            else if (vm is SplitViewModel svm)
            {
                // For a split, a blank title clears CustomTitle to null, and the display then
                // always shows Split.Title, whether or not anything was saved.
                if (save)
                {
                    svm.Split.CustomTitle = string.IsNullOrWhiteSpace(vm.Title) ? null : vm.Title;
                }
                vm.Title = svm.Split.Title;
            }

            _editingItem = null;

            _host.TerminalView.FocusTerminal();
            DebugLog.LogMethodExit(nameof(TabBarController), nameof(FinishEditing), "");
        }

        /// <summary>
        /// Handles key down in title editor TextBox
        /// </summary>
        public void HandleTitleEditorKeyDown(TextBox textBox, KeyEventArgs e)
        {
            if (textBox.DataContext is TabBarItemViewModel tbvm)
            {
                // Enter commits and Escape reverts; both mark the key handled, so the TextBox does
                // not process it further.
                if (e.Key == Key.Enter)
                {
                    FinishEditing(tbvm, true);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    FinishEditing(tbvm, false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles lost focus in title editor TextBox
        /// </summary>
        public void HandleTitleEditorLostFocus(TextBox textBox)
        {
            // Losing focus commits the edit, unless Enter or Escape has already closed it.
            if (textBox.DataContext is TabBarItemViewModel tbvm)
            {
                FinishEditing(tbvm, true);
            }
        }

        /// <summary>
        /// Handles close button click on a tab
        /// </summary>
        public void HandleCloseClick(Button button, RoutedEventArgs e)
        {
            // Walks up from the button to the nearest Border, whose DataContext is the item's view
            // model; the first step uses the button's Parent and later steps use the visual tree.
            DependencyObject? parent = button.Parent;
            while (parent != null && !(parent is Border))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent is FrameworkElement border)
            {
                if (border.DataContext is TabViewModel tvm)
                {
                    // A tab is closed, while a split is dissolved through the manager; the event
                    // is marked handled only when one of these matched.
                    _tabManager.CloseTab(tvm.Tab);
                    e.Handled = true;
                }
                else if (border.DataContext is SplitViewModel svm)
                {
                    _tabManager.DissolveSplit(svm.Split);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles rename tab action
        /// </summary>
        public void HandleRename()
        {
            // When a tab is active it takes precedence, and the split branch runs only when no tab
            // is active.
            if (_tabManager.ActiveTab != null)
            {
                var vm = _tabBarViewModels.OfType<TabViewModel>().FirstOrDefault(v => v.Tab == _tabManager.ActiveTab);
                if (vm != null)
                    StartEditing(vm);
            }
            else if (_tabManager.ActiveSplit != null)
            {
                var vm = _tabBarViewModels.OfType<SplitViewModel>().FirstOrDefault(v => v.Split == _tabManager.ActiveSplit);
                if (vm != null)
                    StartEditing(vm);
            }
        }

        /// <summary>
        /// Handles duplicate tab action
        /// </summary>
        public void HandleDuplicate()
        {
            if (_tabManager.ActiveTab != null)
            {
                var newTab = _tabManager.DuplicateTab(_tabManager.ActiveTab);
                ActivateTab(newTab);
            }
            else if (_tabManager.ActiveSplit != null)
            {
                // DuplicateSplit's result is checked for null, and no split is activated in that
                // case.
                var newSplit = _tabManager.DuplicateSplit(_tabManager.ActiveSplit);
                if (newSplit != null)
                {
                    ActivateSplit(newSplit);
                }
            }
        }

        /// <summary>
        /// Handles change directory action
        /// </summary>
        public void HandleChangeDirectory()
        {
            // Only an active tab can change directory; when a split is active, this does nothing.
            if (_tabManager.ActiveTab == null)
                return;

            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select new working directory",
                UseDescriptionForTitle = true,
                SelectedPath = _tabManager.ActiveTab.WorkingDirectory
            };

            // Changing directory closes the active tab and creates a new one in the chosen folder.
            // The new tab keeps the old title but takes the default shell from settings, not the
            // old tab's shell.
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var oldTitle = _tabManager.ActiveTab.Title;
                _tabManager.CloseTab(_tabManager.ActiveTab);
                var newTab = _tabManager.CreateTab(folderDialog.SelectedPath, oldTitle, true, _host.Settings.DefaultShell);
                ActivateTab(newTab);
            }
        }

        /// <summary>
        /// Handles close tab action
        /// </summary>
        public void HandleClose()
        {
            if (_tabManager.ActiveTab != null)
            {
                _tabManager.CloseTab(_tabManager.ActiveTab);
            }
        }

        /// <summary>
        /// Creates a new default tab
        /// </summary>
        public TerminalTab CreateDefaultTab()
        {
            var userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // New default tabs open in the user's profile folder with no title and the default
            // shell from settings.
            var tab = _tabManager.CreateTab(userProfileDir, null, true, _host.Settings.DefaultShell);
            ActivateTab(tab);
            return tab;
        }

        /// <summary>
        /// Creates a new tab with folder selection
        /// </summary>
        public TerminalTab? CreateTabInFolder()
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select working directory for new tab",
                UseDescriptionForTitle = true
            };
            // Cancelling the dialog creates nothing and returns null.
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var tab = _tabManager.CreateTab(folderDialog.SelectedPath, null, true, _host.Settings.DefaultShell);
                ActivateTab(tab);
                return tab;
            }
            return null;
        }

        /// <summary>
        /// Calculates the insert index for a drag operation based on cursor position
        /// </summary>
        public int CalculateInsertIndex(double cursorX)
        {
            // position accumulates the widths of the items to the left, so each item's centre is
            // measured from the panel's left edge.
            double position = 0;
            int index = 0;

            // The first StackPanel found depth-first under the tab bar is taken as the panel that
            // hosts the items; without one, the index falls back to the end.
            var panel = FindVisualChild<StackPanel>(_host.TabBar);
            if (panel == null)
                return _tabManager.TabBarOrder.Count; // Fallback to end

            foreach (var item in panel.Children)
            {
                if (item is FrameworkElement fe)
                {
                    // The index is that of the first item whose centre lies right of the cursor.
                    // Example: widths 100 and 120, cursor 130: item 0 has centre 50 and is passed
                    // (position becomes 100), item 1 has centre 160 > 130, so the result is 1.
                    double itemCenter = position + (fe.ActualWidth / 2);

                    if (cursorX < itemCenter)
                    {
                        // Cursor is left of this item's center
                        return index;
                    }

                    position += fe.ActualWidth;
                    index++;
                }
            }

            // Cursor is after all items
            return _tabManager.TabBarOrder.Count;
        }

        /// <summary>
        /// Checks whether a given screen point is within the tab bar bounds.
        /// Returns the insert index for that point, or -1 when outside the tab bar.
        /// </summary>
        public (bool inBounds, int targetIndex) GetInsertIndexAtScreenPoint(Point screenPoint)
        {
            // Converts the screen point to tab-bar coordinates; a point exactly on the edges
            // counts as inside.
            var tabBarPoint = _host.TabBar.PointFromScreen(screenPoint);

            if (tabBarPoint.X < 0 || tabBarPoint.X > _host.TabBar.ActualWidth ||
                tabBarPoint.Y < 0 || tabBarPoint.Y > _host.TabBar.ActualHeight)
            {
                return (false, -1);
            }

            return (true, CalculateInsertIndex(tabBarPoint.X));
        }

        /// <summary>
        /// The first T below parent in the visual tree, depth-first with children in order; null
        /// when there is none or parent is null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            // Depth-first in child order: each child is tested before its own descendants, and the
            // first match ends the search.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var match = child as T ?? FindVisualChild<T>(child);
                if (match != null)
                    return match;
            }
            return null;
        }
    }
}

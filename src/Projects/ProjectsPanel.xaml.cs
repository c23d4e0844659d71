/*
 * Shows the recent-project list in a sidebar, narrowed by a mode picked in a combo box and by
 * search text. The panel keeps no project data of its own. After SetRecentProjectsManager, it
 * rebuilds the list from the manager's GetAll on every ProjectsChanged event, every search
 * keystroke and every filter change. Clicks and menu commands either raise events for the host
 * (open, open in new tab, open folder) or call the manager's TogglePin, Remove and ClearNonPinned.
 * The manager's change event then refreshes the panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.Utilities;

namespace CyvaNor.Projects
{
    /// <summary>
    /// Sidebar panel showing recent projects with filtering and search
    /// </summary>
    public partial class ProjectsPanel : UserControl
    {
        /// <summary>
        /// Null until SetRecentProjectsManager runs; every method here that uses it checks for null
        /// first, so input before then has no effect.
        /// </summary>
        private RecentProjectsManager? _recentProjectsManager;

        /// <summary>
        /// Chosen by FilterCombo index in FilterCombo_SelectionChanged: 1 maps to Layouts, 2 to
        /// Pinned, anything else to All.
        /// </summary>
        private enum FilterMode
        {
            All,
            Layouts,
            Pinned
        }

        private FilterMode _filterMode = FilterMode.All;
        /// <summary>
        /// Raw search box text; empty or whitespace means no search filter is applied.
        /// </summary>
        private string _currentFilter = "";

        /// <summary>
        /// Raised on a left click or the Open menu item with the project folder and whether a
        /// layout file was found there.
        /// </summary>
        public event Action<string, bool>? ProjectOpenRequested; // path, withLayout
        /// <summary>
        /// Carries only the folder path, with no layout flag.
        /// </summary>
        public event Action<string>? ProjectOpenInNewTabRequested;
        public event Action? OpenFolderRequested;

        public ProjectsPanel()
        {
            DebugLog.LogMethodEntry("ProjectsPanel", "ctor", "");
            InitializeComponent();
        }

        /// <summary>
        /// Subscribes RefreshList to the manager's change event and fills the list at once; each
        /// call adds a new subscription without removing an earlier one.
        /// </summary>
        public void SetRecentProjectsManager(RecentProjectsManager manager)
        {
            DebugLog.LogMethodEntry("ProjectsPanel", "SetRecentProjectsManager", "");
            _recentProjectsManager = manager;
            _recentProjectsManager.ProjectsChanged += RefreshList;
            RefreshList();
        }

        public void RefreshList()
        {
            DebugLog.LogMethodEntry("ProjectsPanel", "RefreshList", "");

            // Covers calls that arrive before the manager is set or while the named XAML elements
            // are still null, such as a handler raised during InitializeComponent.
            if (_recentProjectsManager == null || ProjectsList == null || EmptyText == null)
            {
                DebugLog.LogState("ProjectsPanel", "RefreshList skipped - not fully initialized");
                return;
            }

            var projects = GetFilteredProjects();

            // The empty message is chosen by mode first and by search only for All, so Pinned mode
            // with a search still reads as no pinned projects.
            if (projects.Count == 0)
            {
                ProjectsList.ItemsSource = null;
                EmptyText.Visibility = Visibility.Visible;

                // Update empty text based on filter
                EmptyText.Text = _filterMode switch
                {
                    FilterMode.Layouts => "No projects with layouts found",
                    FilterMode.Pinned => "No pinned projects",
                    _ when !string.IsNullOrEmpty(_currentFilter) => "No matching projects",
                    _ => "No recent projects"
                };
            }
            else
            {
                // A new list is assigned on every refresh, so the list control shows a filtered
                // snapshot rather than the manager's live collection.
                ProjectsList.ItemsSource = projects;
                EmptyText.Visibility = Visibility.Collapsed;
            }

            DebugLog.LogState("ProjectsPanel", $"Displaying {projects.Count} projects (filter={_filterMode}, search='{_currentFilter}')");
        }

        /// <summary>
        /// Starts from GetAll, which already leaves out projects whose folder no longer exists,
        /// then applies the mode filter and the search filter, keeping the manager's order.
        /// Example: mode Pinned with search "api" keeps only pinned projects whose Name or
        /// DirectoryPath contains "api" in any letter case.
        /// </summary>
        private IReadOnlyList<RecentProject> GetFilteredProjects()
        {
            if (_recentProjectsManager == null)
                return new List<RecentProject>();

            IEnumerable<RecentProject> projects = _recentProjectsManager.GetAll();

            // Apply mode filter
            projects = _filterMode switch
            {
                FilterMode.Layouts => projects.Where(p => p.HasLayoutFile),
                FilterMode.Pinned => projects.Where(p => p.IsPinned),
                _ => projects
            };

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(_currentFilter))
            {
                var filter = _currentFilter.ToLowerInvariant();
                // Matches the text anywhere in the name or the full path, ignoring case, so "src"
                // matches every project located under a folder named src.
                projects = projects.Where(p =>
                    p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    p.DirectoryPath.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }

            // Materialized here so the deferred Where clauses run once against the current
            // snapshot instead of on each enumeration by the list control.
            return projects.ToList();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _currentFilter = SearchBox.Text;
            RefreshList();
        }

        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0, and -1 when nothing is selected, both fall back to All.
            _filterMode = FilterCombo.SelectedIndex switch
            {
                1 => FilterMode.Layouts,
                2 => FilterMode.Pinned,
                _ => FilterMode.All
            };
            RefreshList();
        }

        private void ProjectItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked row's DataContext is its bound RecentProject; clicks on anything else
            // are ignored.
            if (sender is FrameworkElement element && element.DataContext is RecentProject project)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectItem_Click", $"project={project.Name}");
                ProjectOpenRequested?.Invoke(project.DirectoryPath, project.HasLayoutFile);
            }
        }

        private void ProjectItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // FindResource throws if the TerminalBrush key cannot be found in scope.
                border.Background = (System.Windows.Media.Brush)FindResource("TerminalBrush");
            }
        }

        private void ProjectItem_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // Resets to Transparent instead of a saved value, so any earlier background on the
                // Border is not restored.
                border.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Runs each time the menu opens so the pin item's header matches the project's current
            // state; the item is found by Name among the menu's direct items only.
            if (sender is ContextMenu menu && menu.PlacementTarget is FrameworkElement element &&
                element.DataContext is RecentProject project)
            {
                // Update pin menu header based on current state
                foreach (var item in menu.Items)
                {
                    if (item is MenuItem menuItem && menuItem.Name == "PinMenuItem")
                    {
                        menuItem.Header = project.IsPinned ? "Unpin" : "Pin to Top";
                    }
                }
            }
        }

        private void ProjectMenu_Open_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProjectFromMenuItem(sender);
            if (project != null)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectMenu_Open_Click", $"project={project.Name}");
                ProjectOpenRequested?.Invoke(project.DirectoryPath, project.HasLayoutFile);
            }
        }

        private void ProjectMenu_OpenInNewTab_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProjectFromMenuItem(sender);
            if (project != null)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectMenu_OpenInNewTab_Click", $"project={project.Name}");
                ProjectOpenInNewTabRequested?.Invoke(project.DirectoryPath);
            }
        }

        private void ProjectMenu_Pin_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProjectFromMenuItem(sender);
            if (project != null && _recentProjectsManager != null)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectMenu_Pin_Click", $"project={project.Name}");
                // The manager re-sorts, saves and raises ProjectsChanged, which refreshes this
                // panel.
                _recentProjectsManager.TogglePin(project);
            }
        }

        private void ProjectMenu_OpenInExplorer_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProjectFromMenuItem(sender);
            if (project != null)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectMenu_OpenInExplorer_Click", $"project={project.Name}");
                try
                {
                    // The path is quoted so a folder name with spaces reaches explorer as one
                    // argument; a failure to start is logged and otherwise ignored.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{project.DirectoryPath}\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    DebugLog.LogException(ex, "ProjectsPanel.ProjectMenu_OpenInExplorer_Click");
                }
            }
        }

        private void ProjectMenu_Remove_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProjectFromMenuItem(sender);
            if (project != null && _recentProjectsManager != null)
            {
                DebugLog.LogEvent("ProjectsPanel", "ProjectMenu_Remove_Click", $"project={project.Name}");
                // Removal needs the same object that is in the manager's collection; GetAll hands
                // out those same instances, so a bound row's project qualifies.
                _recentProjectsManager.Remove(project);
            }
        }

        /// <summary>
        /// Walks from the MenuItem to its ContextMenu and then to the element the menu opened on.
        /// It returns null for a nested item, whose Parent is another MenuItem, or when the
        /// target's DataContext is not a RecentProject; callers then do nothing.
        /// </summary>
        private RecentProject? GetProjectFromMenuItem(object sender)
        {
            if (sender is MenuItem menuItem &&
                menuItem.Parent is ContextMenu contextMenu &&
                contextMenu.PlacementTarget is FrameworkElement element)
            {
                return element.DataContext as RecentProject;
            }
            return null;
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogEvent("ProjectsPanel", "OpenFolderButton_Click", "");
            OpenFolderRequested?.Invoke();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogEvent("ProjectsPanel", "ClearButton_Click", "");
            // Asks before clearing; pinned projects are kept either way.
            var result = MessageBox.Show(
                "Clear all non-pinned projects from the recent list?",
                "Clear Recent Projects",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes && _recentProjectsManager != null)
            {
                _recentProjectsManager.ClearNonPinned();
            }
        }
    }
}

/*
 * A WPF control that shows the recent-projects list and the session buttons, and mostly turns
 * clicks into events for the host to act on. SetRecentProjectsManager stores the manager,
 * subscribes RefreshProjects to its ProjectsChanged event and draws the list once. Project rows
 * and their context-menu items find their RecentProject through the row's DataContext, then either
 * raise ProjectOpenRequested or ProjectOpenInNewTabRequested, or call TogglePin or Remove on the
 * manager, or open Explorer. The shell dropdown builds a new menu on each click, so installed
 * shells are checked again every time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyvaNor.Projects;
using CyvaNor.Utilities;

namespace CyvaNor.Home;

/// <summary>
/// Home screen shown when no terminal tabs are open.
/// </summary>
public partial class HomeScreen : UserControl
{
    /// <summary>
    /// Stays null until SetRecentProjectsManager is called; while it is null, RefreshProjects hides
    /// the recent-projects section and the Pin and Remove menu items do nothing.
    /// </summary>
    private RecentProjectsManager? _recentProjectsManager;

    /// <summary>Fires when user clicks the New Session button (plain cmd.exe).</summary>
    public event Action? NewSessionRequested;

    /// <summary>Fires when user wants to open a folder.</summary>
    public event Action? OpenFolderRequested;

    /// <summary>Fires when user selects a project (directoryPath, hasLayoutFile).</summary>
    public event Action<string, bool>? ProjectOpenRequested;

    /// <summary>Fires when user wants to open a project in a new tab.</summary>
    public event Action<string>? ProjectOpenInNewTabRequested;

    /// <summary>Fires when user wants to start a shell session. Param is shell type (null for cmd).</summary>
    public event Action<string?>? ShellSessionRequested;

    /// <summary>
    /// Creates a new HomeScreen.
    /// </summary>
    public HomeScreen()
    {
        DebugLog.LogMethodEntry("HomeScreen", "ctor");
        InitializeComponent();
    }

    /// <summary>
    /// Sets the recent projects manager to display projects.
    /// </summary>
    public void SetRecentProjectsManager(RecentProjectsManager manager)
    {
        DebugLog.LogMethodEntry("HomeScreen", "SetRecentProjectsManager");
        _recentProjectsManager = manager;
        // With this subscription, later changes in the manager redraw the list without the host
        // calling RefreshProjects.
        _recentProjectsManager.ProjectsChanged += RefreshProjects;
        RefreshProjects();
    }

    /// <summary>
    /// Refreshes the projects list display.
    /// </summary>
    public void RefreshProjects()
    {
        DebugLog.LogMethodEntry("HomeScreen", "RefreshProjects");

        if (_recentProjectsManager == null)
        {
            RecentProjectsSection.Visibility = Visibility.Collapsed;
            return;
        }

        var projects = _recentProjectsManager.GetAll();

        // An empty list keeps the section visible with the placeholder text, and ItemsSource is
        // cleared so rows from an earlier refresh don't stay on screen.
        if (projects.Count == 0)
        {
            RecentProjectsSection.Visibility = Visibility.Visible;
            ProjectsList.ItemsSource = null;
            NoProjectsText.Visibility = Visibility.Visible;
        }
        else
        {
            RecentProjectsSection.Visibility = Visibility.Visible;
            ProjectsList.ItemsSource = projects;
            NoProjectsText.Visibility = Visibility.Collapsed;
        }

        DebugLog.LogState("HomeScreen", $"Displaying {projects.Count} recent projects");
    }

    private void NewSessionButton_Click(object sender, MouseButtonEventArgs e)
    {
        DebugLog.LogEvent("HomeScreen", "NewSessionButton_Click");
        NewSessionRequested?.Invoke();
        // Marking the event handled stops the mouse click from routing on to parent elements.
        e.Handled = true;
    }

    private void ShellDropdownButton_Click(object sender, MouseButtonEventArgs e)
    {
        DebugLog.LogEvent("HomeScreen", "ShellDropdownButton_Click");

        // The sender becomes the menu's PlacementTarget, so anything other than a FrameworkElement
        // is ignored.
        if (sender is not FrameworkElement element) return;

        // A fresh menu on each click means a shell installed or removed since the last click is
        // shown correctly.
        var contextMenu = BuildShellContextMenu();
        contextMenu.PlacementTarget = element;
        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        contextMenu.IsOpen = true;

        e.Handled = true;
    }

    private ContextMenu BuildShellContextMenu()
    {
        var menu = new ContextMenu();

        // The loop reads only the first two values of each tuple: the shell id, which becomes the
        // item's Tag, and the display name. Command Prompt uses an empty id.
        var shells = new[]
        {
            ("", "Command Prompt", "cmd"),
            ("powershell.exe", "PowerShell", "PS"),
            ("pwsh.exe", "PowerShell 7", "7"),
            ("bash.exe", "Git Bash", "bash"),
            ("wsl.exe", "WSL", "wsl"),
        };

        foreach (var (shellId, displayName, _) in shells)
        {
            // Shells that aren't installed still get an entry, disabled and labelled, so the list
            // always has the same five items.
            bool installed = ShellDetector.IsInstalled(shellId);
            string label = displayName;
            if (!installed)
                label += " (not installed)";

            var item = new MenuItem
            {
                Header = label,
                Tag = shellId,
                IsEnabled = installed
            };
            item.Click += ShellMenuItem_Click;
            menu.Items.Add(item);
        }

        DebugLog.LogState("HomeScreen", $"Built shell context menu with {menu.Items.Count} items");
        return menu;
    }

    private void ShellMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.Tag is string shellId)
        {
            DebugLog.LogEvent("HomeScreen", "ShellMenuItem_Click", $"shell={shellId}");
            // An empty Tag becomes null, which the event treats as cmd: Command Prompt sends null,
            // while PowerShell sends "powershell.exe".
            ShellSessionRequested?.Invoke(string.IsNullOrEmpty(shellId) ? null : shellId);
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogEvent("HomeScreen", "OpenFolderButton_Click");
        OpenFolderRequested?.Invoke();
    }

    private void ProjectItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is RecentProject project)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectItem_Click", $"project={project.Name}");
            // Passing HasLayoutFile lets the host choose how to open the folder without checking
            // the disk again.
            ProjectOpenRequested?.Invoke(project.DirectoryPath, project.HasLayoutFile);
        }
    }

    private void ProjectItem_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border border)
        {
            // FindResource throws if no SidebarBrush resource can be found up the element tree.
            border.Background = (Brush)FindResource("SidebarBrush");
        }
    }

    private void ProjectItem_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border border)
        {
            // Leaving sets Transparent rather than restoring an earlier background, so rows are
            // expected to start transparent.
            border.Background = Brushes.Transparent;
        }
    }

    private void ProjectMenu_Open_Click(object sender, RoutedEventArgs e)
    {
        var project = GetProjectFromMenuItem(sender);
        if (project != null)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectMenu_Open_Click", $"project={project.Name}");
            ProjectOpenRequested?.Invoke(project.DirectoryPath, project.HasLayoutFile);
        }
    }

    private void ProjectMenu_OpenInNewTab_Click(object sender, RoutedEventArgs e)
    {
        var project = GetProjectFromMenuItem(sender);
        if (project != null)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectMenu_OpenInNewTab_Click", $"project={project.Name}");
            ProjectOpenInNewTabRequested?.Invoke(project.DirectoryPath);
        }
    }

    private void ProjectMenu_Pin_Click(object sender, RoutedEventArgs e)
    {
        var project = GetProjectFromMenuItem(sender);
        if (project != null && _recentProjectsManager != null)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectMenu_Pin_Click", $"project={project.Name}");
            // Pin is a toggle, which is why ContextMenu_Opened rewrites this item's header to
            // match the project's current state.
            _recentProjectsManager.TogglePin(project);
        }
    }

    private void ProjectMenu_OpenInExplorer_Click(object sender, RoutedEventArgs e)
    {
        var project = GetProjectFromMenuItem(sender);
        if (project != null)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectMenu_OpenInExplorer_Click", $"project={project.Name}");
            try
            {
                // The path is quoted so a folder with spaces reaches Explorer as one argument; a
                // failed launch is only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{project.DirectoryPath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "HomeScreen.ProjectMenu_OpenInExplorer_Click");
            }
        }
    }

    private void ProjectMenu_Remove_Click(object sender, RoutedEventArgs e)
    {
        var project = GetProjectFromMenuItem(sender);
        if (project != null && _recentProjectsManager != null)
        {
            DebugLog.LogEvent("HomeScreen", "ProjectMenu_Remove_Click", $"project={project.Name}");
            _recentProjectsManager.Remove(project);
        }
    }

    /// <summary>
    /// Menu items don't carry the project themselves, so the code walks from the item to its
    /// ContextMenu and then to the placement target, whose DataContext is the row's project. It
    /// returns null for a sender that isn't a direct item of a placed context menu.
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

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Update menu items based on project state
        if (sender is ContextMenu contextMenu &&
            contextMenu.PlacementTarget is FrameworkElement element &&
            element.DataContext is RecentProject project)
        {
            foreach (var item in contextMenu.Items)
            {
                // The item is found by its Name, so the name set in XAML has to stay "PinMenuItem"
                // or the header is no longer updated.
                if (item is MenuItem menuItem && menuItem.Name == "PinMenuItem")
                {
                    menuItem.Header = project.IsPinned ? "Unpin" : "Pin to Top";
                }
            }
        }
    }
}

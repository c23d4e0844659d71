using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.History;
using CyvaNor.Layouts;
using CyvaNor.Models;
using CyvaNor.Projects;
using CyvaNor.Services;
using CyvaNor.Settings;
using CyvaNor.Terminal;
using CyvaNor.Utilities;
using CyvaNor.ViewModels;

namespace CyvaNor;

/// <summary>
/// The main window: holds the app's parts and acts on the startup and forwarded commands. It
/// shows one of a single tab (TerminalView), a split (SplitView) or, with no tabs, the home
/// screen. The first window restores and saves tabs.json; a later one (a new window or an
/// extracted pane) starts empty or with the tab handed to it, and is not saved.
/// </summary>
public partial class MainWindow : Window, IStartupCommandHost, ITabBarHost, IKeyboardShortcutHost
{
    /// <summary>
    /// One for the process, because TerminalPane holds it statically.
    /// </summary>
    private static ShellStyleManager? _shellStyleManager;
    private static bool _tabsFileTaken;

    /// <summary>One of each for the process, shared by every window and the settings window.</summary>
    private static readonly HistoryManager _historyManager = new(AppPaths.PinnedHistoryPath);
    private static readonly TrustedLayoutManager _trustedLayoutManager = new(AppPaths.TrustedLayoutsPath);
    private static readonly RecentProjectsManager _recentProjectsManager = new(AppPaths.RecentProjectsPath);
    private readonly TabManager _tabManager;
    private readonly TabBarController _tabBarController;
    private readonly KeyboardShortcutService _shortcuts;
    private readonly bool _ownsTabsFile;
    private readonly string? _startupDirectory;
    private bool _closed;

    /// <summary>
    /// The tab-bar item under the pressed mouse button, and what was shown before the press
    /// showed it: a drag of the item shows that again, so the item can be dropped onto it.
    /// </summary>
    private TabBarItemViewModel? _pressedItem;
    private object? _shownBeforePress;

    private AppSettings Settings => App.Settings;

    string? IStartupCommandHost.InitialCommandName { get; set; }
    string? IStartupCommandHost.InitialDirectExec { get; set; }
    string? IStartupCommandHost.InitialShell { get; set; }

    ItemsControl ITabBarHost.TabBar => TabBar;
    ScrollViewer ITabBarHost.TabScrollViewer => TabScrollViewer;
    StackPanel ITabBarHost.InlineTabButtons => InlineTabButtons;
    StackPanel ITabBarHost.StickyTabButtons => StickyTabButtons;
    TerminalControl ITabBarHost.TerminalView => TerminalView;
    SplitPaneHost ITabBarHost.SplitView => SplitView;
    FrameworkElement ITabBarHost.HomeScreen => HomeScreen;
    TabManager ITabBarHost.TabManager => _tabManager;
    ShellStyleManager ITabBarHost.ShellStyleManager => _shellStyleManager!;
    AppSettings ITabBarHost.Settings => Settings;
    SplitPaneHost IKeyboardShortcutHost.SplitView => SplitView;
    TerminalControl IKeyboardShortcutHost.TerminalView => TerminalView;

    static MainWindow()
    {
        _historyManager.Load();
        _trustedLayoutManager.Load();
        _recentProjectsManager.Load();
    }

    /// <param name="startup">The command line of the first window.</param>
    /// <param name="handedTab">A running tab moved here from another window.</param>
    public MainWindow(InstanceCommand? startup = null, TerminalTab? handedTab = null)
    {
        InitializeComponent();

        var host = (IStartupCommandHost)this;
        host.InitialCommandName = startup?.CommandName;
        host.InitialDirectExec = startup?.DirectExec;
        host.InitialShell = startup?.Shell;
        _startupDirectory = startup?.WorkingDirectory;

        if (_shellStyleManager == null)
        {
            _shellStyleManager = new ShellStyleManager();
            TerminalPane.SetShellStyleManager(_shellStyleManager);
        }
        TerminalPane.GlobalStyleChanged += OnGlobalStyleChanged;

        _tabManager = new TabManager(AppPaths.TabsPath);
        _tabBarController = new TabBarController(this, _tabManager);
        _shortcuts = new KeyboardShortcutService(this, _tabManager);
        // TabManager does not switch the view after a close or a dissolve; this window does,
        // once the call has finished.
        _tabManager.TabBarOrderChanged += () => Later(() =>
        {
            _tabBarController.Refresh();
            UpdateHomeScreenVisibility();
        });
        _tabManager.TabRemoved += _ => Later(ShowActiveItem);
        _tabManager.SplitDissolved += split =>
        {
            if (SplitView.Container == split) SplitView.DetachAllPanes();
            Later(ShowActiveItem);
        };

        _ownsTabsFile = !_tabsFileTaken && handedTab == null;
        _tabsFileTaken |= _ownsTabsFile;
        if (_ownsTabsFile)
            _tabManager.LoadState();
        if (handedTab != null)
        {
            _tabManager.Tabs.Add(handedTab);
            _tabManager.TabBarOrder.Add(handedTab.Id);
            _tabManager.ActiveTab = handedTab;
        }

        HomeScreen.SetRecentProjectsManager(_recentProjectsManager);
        // A null shell is Command Prompt.
        HomeScreen.NewSessionRequested += () => OpenTab(null, "cmd.exe");
        HomeScreen.ShellSessionRequested += shell => OpenTab(null, shell ?? "cmd.exe");
        InitializeProjects();

        TerminalView.HistoryItemAdded += _ => ((ITabBarHost)this).RefreshHistorySidebar();
        SplitView.HistoryItemAdded += _ => ((ITabBarHost)this).RefreshHistorySidebar();
        SplitView.CloseRequested += pane =>
        {
            if (pane.Pane != null) _tabManager.CloseTab(pane.Pane.Tab);
        };
        SplitView.ExtractRequested += ExtractPane;
        SplitView.TabDropped += AddTabToShownSplit;
        InitializeSidebar();

        PlaceSidebar();
        PlaceWindow();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ShowActiveItem();

        var host = (IStartupCommandHost)this;
        if (host.InitialCommandName != null || host.InitialDirectExec != null || host.InitialShell != null)
        {
            ExecuteInstanceCommand(new InstanceCommand
            {
                CommandName = host.InitialCommandName,
                DirectExec = host.InitialDirectExec,
                Shell = host.InitialShell,
                WorkingDirectory = _startupDirectory
            });
        }
    }

    /// <summary>
    /// Acts on a command given at start or forwarded by a later instance, and brings the window
    /// to the front. A shell or an exec opens a tab in the command's folder, with the shell (or
    /// the default one), and types the exec into it.
    /// </summary>
    internal void ExecuteInstanceCommand(InstanceCommand command)
    {
        DebugLog.LogEvent("MainWindow", "ExecuteInstanceCommand",
            $"CommandName={command.CommandName}, Dir={command.WorkingDirectory}, Exec={command.DirectExec}, Shell={command.Shell}");
        if (command.CommandName != null)
        {
            // A custom command runs its steps in a new tab, as a layout's startup entry would.
            var tab = OpenTab(command.WorkingDirectory, command.Shell ?? Settings.DefaultShell);
            _ = RunWhenStartedAsync(tab, [new LayoutStartupCommand { ExplorerCommand = command.CommandName }]);
        }
        else if (command.Shell != null || command.DirectExec != null)
        {
            var tab = OpenTab(command.WorkingDirectory, command.Shell ?? Settings.DefaultShell);
            if (command.DirectExec != null)
                tab.WriteLine(command.DirectExec);
        }
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Opens a tab and shows it, which starts its shell. A null folder is the user's profile
    /// folder.
    /// </summary>
    private TerminalTab OpenTab(string? directory, string? shell)
    {
        var tab = _tabManager.CreateTab(directory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null, true, shell);
        _tabBarController.ActivateTab(tab);
        return tab;
    }

    /// <summary>
    /// Shows the active split or tab; with an empty tab bar, the home screen.
    /// </summary>
    private void ShowActiveItem()
    {
        if (_tabManager.ActiveSplit is { } split)
            _tabBarController.ActivateSplit(split);
        else if (_tabManager.ActiveTab is { } tab)
            _tabBarController.ActivateTab(tab);
        else
            _tabBarController.Refresh();
        UpdateHomeScreenVisibility();
    }

    private void UpdateHomeScreenVisibility()
    {
        if (_tabManager.TabBarOrder.Count > 0)
        {
            HomeScreen.Visibility = Visibility.Collapsed;
            return;
        }
        TerminalView.DetachTab();
        SplitView.DetachAllPanes();
        TerminalView.Visibility = Visibility.Collapsed;
        SplitView.Visibility = Visibility.Collapsed;
        HomeScreen.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs the action on the UI thread after the current call, unless the window has closed.
    /// </summary>
    private void Later(Action action) => Dispatcher.BeginInvoke(() =>
    {
        if (!_closed) action();
    });

    /// <summary>
    /// The pane's tab leaves the split and this window, still running, for a new window.
    /// </summary>
    private void ExtractPane(TerminalPane pane)
    {
        if (SplitView.Container is not { } split || pane.Pane == null) return;
        var tab = _tabManager.ExtractPaneFromSplit(split, pane.Pane.Id);
        if (tab == null) return;

        _tabManager.Tabs.Remove(tab);
        _tabManager.TabBarOrder.Remove(tab.Id);
        ShowActiveItem();
        new MainWindow(handedTab: tab).Show();
    }

    /// <summary>
    /// A standalone tab of this window dropped on an edge of a pane joins the split there. The
    /// centre, which swaps panes, does not apply to a tab from the bar.
    /// </summary>
    private void AddTabToShownSplit(TerminalPane pane, TerminalTab tab, DropZone zone)
    {
        if (SplitView.Container is not { } split || pane.Pane == null ||
            zone is DropZone.None or DropZone.Center || !_tabManager.TabBarOrder.Contains(tab.Id))
            return;
        // New panes go beside the split's active pane.
        split.SetActivePane(pane.Pane.Id);
        _tabManager.AddTabToSplit(split, tab, zone);
        _tabBarController.ActivateSplit(split);
    }

    /// <summary>
    /// A standalone tab of this window dragged from the tab bar, other than the one shown.
    /// </summary>
    private TerminalTab? DraggedTab(DragEventArgs e) =>
        e.Data.GetData("TabViewModel") is TabViewModel { Tab: var tab } &&
        tab != TerminalView.Tab && _tabManager.TabBarOrder.Contains(tab.Id) ? tab : null;

    private void TerminalView_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DraggedTab(e) != null ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// A tab dropped on the single tab shown makes a split of the two, side by side.
    /// </summary>
    private void TerminalView_Drop(object sender, DragEventArgs e)
    {
        if (DraggedTab(e) is { } tab && TerminalView.Tab is { } shown)
            _tabBarController.ActivateSplit(_tabManager.CreateSplit(shown, tab));
        e.Handled = true;
    }

    private void OnGlobalStyleChanged(string shellId)
    {
        if (TerminalView.Tab is { } tab)
            TerminalView.ApplyShellStyle(_shellStyleManager!.GetStyleForShell(tab.Shell));
        foreach (var pane in SplitView.Panes)
            pane.OnStyleChanged(shellId);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_shortcuts.HandleKeyDown(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers))
            e.Handled = true;
    }

    private void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var element = (FrameworkElement)sender;
        _shownBeforePress = SplitView.Visibility == Visibility.Visible ? SplitView.Container
            : TerminalView.Visibility == Visibility.Visible ? TerminalView.Tab : null;
        _pressedItem = element.DataContext as TabBarItemViewModel;
        _tabBarController.HandleTabMouseDown(element, e);
    }

    private void Tab_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _pressedItem = null;
        _tabBarController.HandleTabMouseUp((FrameworkElement)sender, e);
    }

    private void Tab_MouseRightButtonDown(object sender, MouseButtonEventArgs e) =>
        _tabBarController.HandleTabRightClick((FrameworkElement)sender);

    /// <summary>
    /// Drags the pressed item once the mouse has moved far enough, with the "TabViewModel"
    /// format: onto the tab bar to reorder, onto the tab or split shown to join it.
    /// </summary>
    private void Tab_MouseMove(object sender, MouseEventArgs e)
    {
        var element = (FrameworkElement)sender;
        if (e.LeftButton != MouseButtonState.Pressed)
            _pressedItem = null;
        if (_pressedItem == null || _tabBarController.IsDragging || element.DataContext != _pressedItem)
            return;
        var moved = _tabBarController.DragStartPoint - e.GetPosition(null);
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var item = _pressedItem;
        _pressedItem = null;
        _tabBarController.IsDragging = true;
        if (_shownBeforePress is TerminalTab tab && tab != (item as TabViewModel)?.Tab && _tabManager.TabBarOrder.Contains(tab.Id))
            _tabBarController.ActivateTab(tab);
        else if (_shownBeforePress is SplitContainer split && split != (item as SplitViewModel)?.Split && _tabManager.Splits.Contains(split))
            _tabBarController.ActivateSplit(split);
        DragDrop.DoDragDrop(element, new DataObject("TabViewModel", item), DragDropEffects.Move);
        _tabBarController.IsDragging = false;
        _tabBarController.LastDragTargetIndex = -1;
    }

    private void TabBar_DragOver(object sender, DragEventArgs e)
    {
        var isItem = e.Data.GetData("TabViewModel") is TabBarItemViewModel;
        if (isItem)
            _tabBarController.LastDragTargetIndex = _tabBarController.CalculateInsertIndex(e.GetPosition(TabBar).X);
        e.Effects = isItem ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void TabBar_Drop(object sender, DragEventArgs e)
    {
        // The insert index counts the dragged item in place; past it, its final place is one less.
        var index = _tabBarController.LastDragTargetIndex;
        if (e.Data.GetData("TabViewModel") is TabBarItemViewModel item && _tabManager.TabBarOrder.Contains(item.Id) && index >= 0)
            _tabManager.MoveTabBarItem(item.Id, index > _tabManager.TabBarOrder.IndexOf(item.Id) ? index - 1 : index);
        e.Handled = true;
    }

    private void TabCloseButton_Click(object sender, RoutedEventArgs e) => _tabBarController.HandleCloseClick((Button)sender, e);
    private void TitleEditor_KeyDown(object sender, KeyEventArgs e) => _tabBarController.HandleTitleEditorKeyDown((TextBox)sender, e);
    private void TitleEditor_LostFocus(object sender, RoutedEventArgs e) => _tabBarController.HandleTitleEditorLostFocus((TextBox)sender);
    private void TabRename_Click(object sender, RoutedEventArgs e) => _tabBarController.HandleRename();
    private void TabDuplicate_Click(object sender, RoutedEventArgs e) => _tabBarController.HandleDuplicate();
    private void TabChangeDirectory_Click(object sender, RoutedEventArgs e) => _tabBarController.HandleChangeDirectory();
    private void TabClose_Click(object sender, RoutedEventArgs e) => _tabBarController.HandleClose();
    private void NewTabButton_Click(object sender, RoutedEventArgs e) => _tabBarController.CreateDefaultTab();
    private void NewTabInFolderButton_Click(object sender, RoutedEventArgs e) => _tabBarController.CreateTabInFolder();
    private void TabScrollViewer_Changed(object sender, RoutedEventArgs e) => _tabBarController.UpdateButtonVisibility();

    void ITabBarHost.RefreshHistorySidebar() => RefreshHistoryPanel();

    void ITabBarHost.UpdateHomeScreenVisibility() => UpdateHomeScreenVisibility();
    void ITabBarHost.InvokeOnUI(Action action) => Dispatcher.Invoke(action);
    void ITabBarHost.BeginInvokeOnUI(Action action) => Dispatcher.BeginInvoke(action);

    void IKeyboardShortcutHost.CreateNewWindow() => new MainWindow().Show();
    void IKeyboardShortcutHost.CreateNewTab() => _tabBarController.CreateDefaultTab();
    void IKeyboardShortcutHost.ActivateTab(TerminalTab tab) => _tabBarController.ActivateTab(tab);
    void IKeyboardShortcutHost.ActivateSplit(SplitContainer split) => _tabBarController.ActivateSplit(split);

    /// <summary>
    /// In a split, the active pane's tab; otherwise the active tab.
    /// </summary>
    void IKeyboardShortcutHost.CloseActiveTab()
    {
        if (SplitView.Visibility == Visibility.Visible && SplitView.Container?.ActivePane is { } pane)
            _tabManager.CloseTab(pane.Tab);
        else
            _tabBarController.HandleClose();
    }

    /// <summary>Puts the sidebar on the saved side, at the saved width.</summary>
    private void PlaceSidebar()
    {
        var sidebarColumn = Settings.SidebarOnRight ? 2 : 0;
        Grid.SetColumn(SidebarTabs, sidebarColumn);
        Grid.SetColumn(TerminalArea, 2 - sidebarColumn);
        ContentGrid.ColumnDefinitions[sidebarColumn].Width = new GridLength(Settings.SidebarWidth);
        ContentGrid.ColumnDefinitions[2 - sidebarColumn].Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>Places the window from the saved size, position and window mode.</summary>
    private void PlaceWindow()
    {
        Width = Settings.WindowWidth;
        Height = Settings.WindowHeight;
        if (Settings.WindowLeft != -1 && Settings.WindowTop != -1)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Settings.WindowLeft;
            Top = Settings.WindowTop;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        PlaceOnPreferredMonitor();

        WindowState = (Settings.WindowMode ?? WindowMode.RememberLast) switch
        {
            WindowMode.AlwaysMaximized => WindowState.Maximized,
            WindowMode.AlwaysWindowed => WindowState.Normal,
            _ => Settings.IsMaximized ? WindowState.Maximized : WindowState.Normal
        };
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        Settings.WindowLeft = bounds.Left;
        Settings.WindowTop = bounds.Top;
        Settings.WindowWidth = bounds.Width;
        Settings.WindowHeight = bounds.Height;
        Settings.IsMaximized = WindowState == WindowState.Maximized;
        Settings.SidebarWidth = SidebarTabs.ActualWidth;
        Settings.IsFirstRun = false;
        App.SaveSettings();
    }

    /// <summary>
    /// Saves the tabs (first window only), then ends every shell of this window.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _closed = true;
        TerminalPane.GlobalStyleChanged -= OnGlobalStyleChanged;
        if (_ownsTabsFile)
            _tabManager.SaveState();
        _tabManager.Dispose();
    }
}

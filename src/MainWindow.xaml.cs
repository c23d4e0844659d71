using System.Windows;
using CyvaNor.History;
using CyvaNor.Models;
using CyvaNor.Services;
using CyvaNor.Settings;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The main window: holds the app's parts and acts on the startup and forwarded commands.
/// </summary>
public partial class MainWindow : Window, IStartupCommandHost
{
    private readonly HistoryManager _historyManager;
    private readonly string? _startupDirectory;

    private AppSettings Settings => App.Settings;

    string? IStartupCommandHost.InitialCommandName { get; set; }
    string? IStartupCommandHost.InitialDirectExec { get; set; }
    string? IStartupCommandHost.InitialShell { get; set; }

    public MainWindow(InstanceCommand? startup = null)
    {
        InitializeComponent();

        var host = (IStartupCommandHost)this;
        host.InitialCommandName = startup?.CommandName;
        host.InitialDirectExec = startup?.DirectExec;
        host.InitialShell = startup?.Shell;
        _startupDirectory = startup?.WorkingDirectory;

        _historyManager = new HistoryManager(AppPaths.PinnedHistoryPath);
        _historyManager.Load();

        PlaceWindow();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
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
    /// to the front.
    /// </summary>
    internal void ExecuteInstanceCommand(InstanceCommand command)
    {
        DebugLog.LogEvent("MainWindow", "ExecuteInstanceCommand",
            $"CommandName={command.CommandName}, Dir={command.WorkingDirectory}, Exec={command.DirectExec}, Shell={command.Shell}");
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Places the window from the saved size, position and window mode.</summary>
    private void PlaceWindow()
    {
        Width = Settings.WindowWidth;
        Height = Settings.WindowHeight;
        if (Settings.WindowLeft >= 0 && Settings.WindowTop >= 0)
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
        Settings.IsFirstRun = false;
        App.SaveSettings();
    }
}

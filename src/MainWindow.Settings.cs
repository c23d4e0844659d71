using System.Windows;
using CyvaNor.Settings;
using CyvaNor.Terminal;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The settings window and the custom commands: the one command manager and registrar.
/// </summary>
public partial class MainWindow
{
    private readonly CustomCommandManager _customCommandManager = LoadCustomCommands();
    private readonly ExplorerCommandRegistrar _registrar = new();

    private static CustomCommandManager LoadCustomCommands()
    {
        var manager = new CustomCommandManager(AppPaths.CustomCommandsPath);
        manager.Load();
        return manager;
    }

    /// <summary>
    /// Centres the window on AppSettings.PreferredMonitor unless its saved place is already there;
    /// -1 (or a monitor no longer present) keeps the saved place.
    /// </summary>
    private void PlaceOnPreferredMonitor()
    {
        if (MonitorHelper.GetWorkArea(Settings.PreferredMonitor) is Rect area && !area.Contains(Left, Top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = area.X + Math.Max(0, (area.Width - Width) / 2);
            Top = area.Y + Math.Max(0, (area.Height - Height) / 2);
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("MainWindow", "SettingsButton_Click");
        // The one ShellStyleManager (ITabBarHost.ShellStyleManager) goes here once MainWindow holds it.
        new SettingsWindow(Settings, null, _customCommandManager, _registrar, App.SaveSettings) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Runs a custom command that came with --command: a new tab in the command's folder, then,
    /// once its shell has printed something (its prompt) or 10 s have passed, the command's
    /// effective steps as ProjectLayoutApplier runs them: the step's delay, its text, and Enter as
    /// two carriage returns 50 ms apart.
    /// </summary>
    private async Task RunCustomCommandAsync(TabManager tabManager, InstanceCommand command)
    {
        var custom = _customCommandManager.GetByName(command.CommandName ?? "");
        if (custom == null)
        {
            DebugLog.LogWarning("MainWindow", $"Custom command '{command.CommandName}' not found");
            return;
        }

        var tab = tabManager.CreateTab(command.WorkingDirectory ?? Environment.CurrentDirectory, null, true, command.Shell ?? Settings.DefaultShell);
        tabManager.ActiveTab = tab;

        var started = new TaskCompletionSource();
        void OnOutput() => started.TrySetResult();
        tab.BufferUpdated += OnOutput;
        await Task.WhenAny(started.Task, Task.Delay(10000));
        tab.BufferUpdated -= OnOutput;

        foreach (var step in custom.GetEffectiveSteps())
        {
            if (step.DelayAfterMs > 0)
                await Task.Delay(step.DelayAfterMs);
            tab.Write(step.Text);
            if (step.SendEnter)
            {
                tab.Write("\r");
                await Task.Delay(50);
                tab.Write("\r");
            }
        }
        DebugLog.LogEvent("MainWindow", "CustomCommandRun", custom.Name);
    }
}

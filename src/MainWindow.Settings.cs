using System.Windows;
using CyvaNor.Settings;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The settings window and the custom commands: the one command manager and registrar.
/// </summary>
public partial class MainWindow
{
    private static readonly CustomCommandManager _customCommandManager = LoadCustomCommands();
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
        new SettingsWindow(Settings, _shellStyleManager!, _customCommandManager, _registrar, _trustedLayoutManager, App.SaveSettings)
            { Owner = this }.ShowDialog();
    }
}

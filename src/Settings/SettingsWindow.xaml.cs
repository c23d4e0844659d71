using System.Windows;
using CyvaNor.Models;

namespace CyvaNor.Settings;

/// <summary>
/// The settings tabs, each given the app's shared instances.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <param name="shellStyleManager">The one the terminals use; without it the Shell Styles tab stays empty.</param>
    /// <param name="saveSettings">Writes the shared AppSettings to settings.json.</param>
    public SettingsWindow(AppSettings appSettings, ShellStyleManager? shellStyleManager,
        ICustomCommandManager commandManager, ExplorerCommandRegistrar registrar, Action saveSettings)
    {
        InitializeComponent();
        GeneralTab.Initialize(registrar, appSettings, saveSettings);
        if (shellStyleManager != null)
            ShellStylesTab.Initialize(shellStyleManager);
        CustomCommandsTab.Initialize(commandManager, registrar);
    }
}

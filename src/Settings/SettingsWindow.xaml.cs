using System.Windows;
using CyvaNor.Models;

namespace CyvaNor.Settings;

/// <summary>
/// The settings tabs, each given the app's shared instances.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <param name="saveSettings">Writes the shared AppSettings to settings.json.</param>
    public SettingsWindow(AppSettings appSettings, ICustomCommandManager commandManager,
        ExplorerCommandRegistrar registrar, Action saveSettings)
    {
        InitializeComponent();
        GeneralTab.Initialize(registrar, appSettings, saveSettings);
        CustomCommandsTab.Initialize(commandManager, registrar);
    }
}

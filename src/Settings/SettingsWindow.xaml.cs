using System.Windows;
using CyvaNor.Layouts;
using CyvaNor.Models;

namespace CyvaNor.Settings;

/// <summary>
/// The settings tabs, each given the app's shared instances.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <param name="shellStyleManager">The one the terminals use.</param>
    /// <param name="trustedLayoutManager">The one the layout trust prompt uses.</param>
    /// <param name="saveSettings">Writes the shared AppSettings to settings.json.</param>
    public SettingsWindow(AppSettings appSettings, ShellStyleManager shellStyleManager,
        ICustomCommandManager commandManager, ExplorerCommandRegistrar registrar,
        TrustedLayoutManager trustedLayoutManager, Action saveSettings)
    {
        InitializeComponent();
        GeneralTab.Initialize(registrar, appSettings, saveSettings);
        ShellStylesTab.Initialize(shellStyleManager);
        CustomCommandsTab.Initialize(commandManager, registrar);
        TrustedLayoutsTab.Initialize(trustedLayoutManager);
        // No other tab shows the licence, so a licence change has nothing else to refresh.
        LicenseTab.Initialize(() => { });
    }
}

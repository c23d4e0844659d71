/*
 * Fills the settings tab's controls from the Explorer registrar, installed-shell detection,
 * AppSettings and the separate UpdateSettings store, then writes user changes back. Initialize
 * must be called after construction; until then the dependency fields are null and the handlers
 * return early. Shell toggles register or unregister through HandleShellToggleChanged and are set
 * back when that call fails, with _isRevertingToggle stopping the handler from running again.
 * Combo and auto-update handlers store the chosen value, save it and report through SetStatus,
 * while _isInitializing keeps them from saving during Initialize.
 */
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Models;
using CyvaNor.Updates;
using CyvaNor.Utilities;

namespace CyvaNor.Settings.Tabs;

/// <summary>
/// Interaction logic for GeneralSettingsTab.xaml
/// Handles status, explorer integration, default shell, window size, monitor, and auto-update.
/// </summary>
public partial class GeneralSettingsTab : UserControl
{
    /// <summary>
    /// Null until Initialize runs; every shell toggle path checks it and does nothing without it.
    /// </summary>
    private ExplorerCommandRegistrar? _registrar;
    private AppSettings? _appSettings;
    /// <summary>
    /// Invoked after each AppSettings change; the auto-update toggle saves through
    /// UpdateSettings.Save instead and does not use this callback.
    /// </summary>
    private Action? _saveSettingsCallback;

    // Flag to prevent triggering events during initialization
    private bool _isInitializing = true;

    // Set while a shell toggle is put back after a failed change, so its handler does not run again
    private bool _isRevertingToggle;

    /// <summary>
    /// Default constructor - used by XAML parser.
    /// </summary>
    public GeneralSettingsTab()
    {
        // The controls exist after this but hold their XAML defaults until Initialize supplies
        // real values.
        InitializeComponent();
    }

    /// <summary>
    /// Initializes the tab with required dependencies.
    /// </summary>
    /// <param name="registrar">Context menu registrar</param>
    /// <param name="appSettings">Application settings</param>
    /// <param name="saveSettingsCallback">Callback to save settings to disk</param>
    public void Initialize(ExplorerCommandRegistrar registrar, AppSettings appSettings, Action saveSettingsCallback)
    {
        DebugLog.LogMethodEntry("GeneralSettingsTab", nameof(Initialize), "");

        _registrar = registrar;
        _appSettings = appSettings;
        _saveSettingsCallback = saveSettingsCallback;

        // Set again because Initialize can run more than once; setting combo selections and the
        // auto-update toggle below raises their change events, which return early while this flag
        // is true.
        _isInitializing = true;
        InitializeCmdReplacementToggle();
        InitializePowerShellReplacementToggle();
        InitializeBashReplacementToggle();
        InitializeWslReplacementToggle();
        InitializeDefaultShellCombo();
        InitializeWindowSettings();
        InitializeAutoUpdateToggle();
        // From here on, any user change to a combo or the auto-update toggle writes to settings.
        _isInitializing = false;

        DebugLog.LogMethodExit("GeneralSettingsTab", nameof(Initialize), "");
    }

    #region Shell Replacement

    /// <summary>
    /// Reads the current registration state for a built-in shell toggle and attaches event handlers.
    /// </summary>
    private void InitializeShellToggle(System.Windows.Controls.Primitives.ToggleButton toggle, Func<bool> isRegisteredFunc, RoutedEventHandler changedHandler)
    {
        // Handlers are removed before IsChecked is set so the initial state does not trigger
        // register or unregister; removing first also keeps a second Initialize call from
        // attaching them twice.
        toggle.Checked -= changedHandler;
        toggle.Unchecked -= changedHandler;
        toggle.IsChecked = isRegisteredFunc();
        toggle.Checked += changedHandler;
        toggle.Unchecked += changedHandler;
    }

    /// <summary>
    /// Reads the current registration state for an optional shell toggle, checking if the shell is installed first.
    /// </summary>
    private void InitializeOptionalShellToggle(System.Windows.Controls.Primitives.ToggleButton toggle, string shellExeName, string notInstalledMessage, Func<bool> isRegisteredFunc, RoutedEventHandler changedHandler)
    {
        // When the executable is not found, the toggle is disabled with an explanatory tooltip and
        // no handlers are attached, so it keeps its XAML state and can never fire a registration.
        if (!ShellDetector.IsInstalled(shellExeName))
        {
            toggle.IsEnabled = false;
            toggle.ToolTip = notInstalledMessage;
            return;
        }
        InitializeShellToggle(toggle, isRegisteredFunc, changedHandler);
    }

    /// <summary>
    /// Handles toggle change for a shell replacement, performing register or unregister as needed.
    /// </summary>
    private void HandleShellToggleChanged(System.Windows.Controls.Primitives.ToggleButton toggle, string shellName, string shellDisplayName, Func<RegistrationResult> registerFunc, Func<RegistrationResult> unregisterFunc)
    {
        // RevertShellToggle sets IsChecked back, which raises Checked or Unchecked again; without
        // this check that would call the opposite register or unregister function.
        if (_isRevertingToggle)
            return;

        // IsChecked is a bool?, so only true takes the register path; false or null unregisters.
        if (toggle.IsChecked == true)
        {
            var result = registerFunc();
            if (result == RegistrationResult.Success)
            {
                SetStatus($"{shellDisplayName} replacement enabled. Type '{shellName}' in Explorer to open CyvaNor.");
                DebugLog.LogEvent("GeneralSettingsTab", "ShellReplacementEnabled", shellName);
            }
            else if (result == RegistrationResult.AccessDenied)
            {
                // AccessDenied is only told apart when registering; every failed unregister gets
                // the generic message below.
                SetStatus("Access denied. Try running as administrator.", isError: true);
                // The toggle returns to unchecked so it matches the real state, e.g. checking
                // PowerShell, getting AccessDenied, shows a red message and unchecks without
                // calling unregister.
                RevertShellToggle(toggle, false);
            }
            else
            {
                SetStatus($"Failed to enable {shellDisplayName} replacement.", isError: true);
                RevertShellToggle(toggle, false);
            }
        }
        else
        {
            var result = unregisterFunc();
            if (result == RegistrationResult.Success)
            {
                SetStatus($"{shellDisplayName} replacement disabled. Normal {shellDisplayName} behavior restored.");
                DebugLog.LogEvent("GeneralSettingsTab", "ShellReplacementDisabled", shellName);
            }
            else
            {
                SetStatus($"Failed to disable {shellDisplayName} replacement.", isError: true);
                // The toggle goes back to checked because the replacement is still registered.
                RevertShellToggle(toggle, true);
            }
        }
    }

    /// <summary>
    /// The flag wraps the assignment because WPF raises Checked or Unchecked synchronously inside
    /// the IsChecked setter, so HandleShellToggleChanged sees the flag still set.
    /// </summary>
    private void RevertShellToggle(System.Windows.Controls.Primitives.ToggleButton toggle, bool isChecked)
    {
        _isRevertingToggle = true;
        toggle.IsChecked = isChecked;
        _isRevertingToggle = false;
    }

    /// <summary>
    /// Initializes the toggle state for CMD replacement.
    /// </summary>
    private void InitializeCmdReplacementToggle()
    {
        if (_registrar == null)
        {
            return;
        }

        // The registrar's check is passed as a delegate and only called inside
        // InitializeShellToggle, after handlers are detached.
        InitializeShellToggle(CmdReplacementToggle, _registrar.IsCmdReplacementRegistered, CmdReplacementToggle_Changed);
    }

    /// <summary>
    /// Initializes the toggle state for PowerShell replacement.
    /// </summary>
    private void InitializePowerShellReplacementToggle()
    {
        if (_registrar == null)
        {
            return;
        }

        InitializeShellToggle(PowerShellReplacementToggle, _registrar.IsPowerShellReplacementRegistered, PowerShellReplacementToggle_Changed);
    }

    /// <summary>
    /// Initializes the toggle state for Bash replacement, disabling if Git Bash is not installed.
    /// </summary>
    private void InitializeBashReplacementToggle()
    {
        if (_registrar == null)
        {
            return;
        }

        // The executable name is what ShellDetector looks for; the message becomes the disabled
        // toggle's tooltip.
        InitializeOptionalShellToggle(BashReplacementToggle, "bash.exe", "Git Bash is not installed", _registrar.IsBashReplacementRegistered, BashReplacementToggle_Changed);
    }

    /// <summary>
    /// Initializes the toggle state for WSL replacement, disabling if WSL is not installed.
    /// </summary>
    private void InitializeWslReplacementToggle()
    {
        if (_registrar == null)
        {
            return;
        }

        InitializeOptionalShellToggle(WslReplacementToggle, "wsl.exe", "WSL is not installed", _registrar.IsWslReplacementRegistered, WslReplacementToggle_Changed);
    }

    private void CmdReplacementToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_registrar == null)
        {
            return;
        }

        // The second argument is the word shown in the success message as what to type in
        // Explorer; the third is the display name used in all messages.
        HandleShellToggleChanged(CmdReplacementToggle, "cmd", "cmd.exe", _registrar.RegisterCmdReplacement, _registrar.UnregisterCmdReplacement);
    }

    private void PowerShellReplacementToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_registrar == null)
        {
            return;
        }

        HandleShellToggleChanged(PowerShellReplacementToggle, "powershell", "PowerShell", _registrar.RegisterPowerShellReplacement, _registrar.UnregisterPowerShellReplacement);
    }

    private void BashReplacementToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_registrar == null)
        {
            return;
        }

        HandleShellToggleChanged(BashReplacementToggle, "bash", "Git Bash", _registrar.RegisterBashReplacement, _registrar.UnregisterBashReplacement);
    }

    private void WslReplacementToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_registrar == null)
        {
            return;
        }

        HandleShellToggleChanged(WslReplacementToggle, "wsl", "WSL", _registrar.RegisterWslReplacement, _registrar.UnregisterWslReplacement);
    }

    #endregion

    #region Default Shell Settings

    /// <summary>
    /// Initializes the default shell dropdown selection.
    /// </summary>
    private void InitializeDefaultShellCombo()
    {
        if (_appSettings == null)
        {
            return;
        }

        // Disable shells that are not installed
        foreach (var item in DefaultShellCombo.Items)
        {
            // Items that are not ComboBoxItems or lack a string tag get an empty tag and are
            // skipped, so a tagless item is never disabled here.
            var tag = (item as ComboBoxItem)?.Tag as string ?? "";
            if (!string.IsNullOrEmpty(tag))
            {
                bool isInstalled = ShellDetector.IsInstalled(tag);
                if (!isInstalled)
                {
                    // Append "(not installed)" to label and disable
                    string label = (item as ComboBoxItem)?.Content?.ToString() ?? "";
                    // Prevents a second Initialize call from appending the suffix twice.
                    if (!label.Contains("(not installed)"))
                    {
                        (item as ComboBoxItem)!.Content = label + " (not installed)";
                    }
                    ((ComboBoxItem)item).IsEnabled = false;
                    ((ComboBoxItem)item).Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x60));
                }
            }
        }

        // Find and select the matching item by tag
        string targetTag = _appSettings.DefaultShell ?? "";
        // A null DefaultShell becomes an empty string, which matches the first item whose tag is
        // missing or empty.
        foreach (var item in DefaultShellCombo.Items)
        {
            var comboItem = item as ComboBoxItem;
            string tag = comboItem?.Tag as string ?? "";

            if (tag == targetTag)
            {
                DefaultShellCombo.SelectedItem = comboItem;
                break;
            }
        }

        // If nothing selected, select the first item (Auto-detect)
        if (DefaultShellCombo.SelectedItem == null && DefaultShellCombo.Items.Count > 0)
        {
            // Fallback when the saved shell matches no item, for example a value no longer in the
            // list.
            DefaultShellCombo.SelectedIndex = 0;
        }
    }

    private void DefaultShellCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by Initialize itself are not saved.
        if (_isInitializing || _appSettings == null)
        {
            return;
        }

        var selectedItem = DefaultShellCombo.SelectedItem as ComboBoxItem;
        if (selectedItem == null)
        {
            return;
        }

        var tag = selectedItem.Tag as string;
        // An empty tag is stored as null, and on the next Initialize null maps back to an empty
        // string, so the tagless item is selected again.
        _appSettings.DefaultShell = string.IsNullOrEmpty(tag) ? null : tag;

        // Save settings
        _saveSettingsCallback?.Invoke();

        SetStatus($"Default shell set to: {selectedItem.Content}");
        DebugLog.LogEvent("GeneralSettingsTab", "DefaultShellChanged", $"{tag ?? "(default)"}");
    }

    #endregion

    #region Window Settings

    /// <summary>
    /// Initializes the window size and monitor selection dropdowns.
    /// </summary>
    private void InitializeWindowSettings()
    {
        if (_appSettings == null)
        {
            return;
        }

        // Set window mode selection
        foreach (var item in WindowModeCombo.Items)
        {
            if (item is ComboBoxItem comboItem)
            {
                var tag = comboItem.Tag?.ToString();
                // The tag is compared with the enum's ToString name, so tags must be spelled
                // exactly as the WindowMode member names.
                if (tag == _appSettings.WindowMode.ToString())
                {
                    WindowModeCombo.SelectedItem = comboItem;
                    break;
                }
            }
        }

        // Populate monitors list in left-to-right order by X position
        var monitors = MonitorHelper.GetAllMonitors()
            .Select((monitor, index) => new { Monitor = monitor, OriginalIndex = index })
            .OrderBy(m => m.Monitor.Bounds.X)
            .ToArray();

        // The list is rebuilt on every Initialize; the SelectionChanged raised by clearing is
        // ignored because _isInitializing is still true.
        PreferredMonitorCombo.Items.Clear();

        // Add "Remember Last Position" option first (Tag = -1)
        PreferredMonitorCombo.Items.Add(new ComboBoxItem { Content = "Remember Last Position", Tag = -1 });

        // Add monitors sorted by position (left to right)
        for (int i = 0; i < monitors.Length; i++)
        {
            // The label number is the left-to-right position, but the tag is the index in the
            // GetAllMonitors result; e.g. monitors at X=1920 (index 0) and X=0 (index 1) become
            // "Monitor 1" with tag 1 and "Monitor 2" with tag 0, and the stored value is the tag.
            var item = monitors[i];
            var monitor = item.Monitor;
            var primaryMarker = monitor.IsPrimary ? " (Primary)" : "";
            // The casts drop any fractional part of the bounds.
            var displayText = $"Monitor {i + 1}{primaryMarker} - {(int)monitor.Bounds.Width}x{(int)monitor.Bounds.Height}";
            PreferredMonitorCombo.Items.Add(new ComboBoxItem { Content = displayText, Tag = item.OriginalIndex });
        }

        // Set monitor selection
        foreach (var item in PreferredMonitorCombo.Items)
        {
            if (item is ComboBoxItem comboItem)
            {
                // Every item added above has an int tag, -1 for the remember option; if
                // PreferredMonitor matches none, for example a monitor that is no longer
                // connected, nothing is selected.
                var tag = (int)(comboItem.Tag ?? -1);
                if (tag == _appSettings.PreferredMonitor)
                {
                    PreferredMonitorCombo.SelectedItem = comboItem;
                    break;
                }
            }
        }
    }

    private void WindowModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _appSettings == null)
        {
            return;
        }

        var selectedItem = WindowModeCombo.SelectedItem as ComboBoxItem;
        if (selectedItem == null)
        {
            return;
        }

        var tag = selectedItem.Tag as string;
        // Items without a tag, or with a tag that does not parse to a WindowMode, change nothing
        // and show no status.
        if (tag != null && Enum.TryParse<WindowMode>(tag, out var mode))
        {
            _appSettings.WindowMode = mode;

            // Save settings
            _saveSettingsCallback?.Invoke();

            SetStatus($"Window mode set to: {selectedItem.Content}");
            DebugLog.LogEvent("GeneralSettingsTab", "WindowModeChanged", tag);
        }
    }

    private void PreferredMonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _appSettings == null)
        {
            return;
        }

        var selectedItem = PreferredMonitorCombo.SelectedItem as ComboBoxItem;
        if (selectedItem == null)
        {
            return;
        }

        // Tag is an object, so the pattern match both checks and unboxes it; -1 stores the
        // remember-last-position choice.
        if (selectedItem.Tag is int monitorIndex)
        {
            _appSettings.PreferredMonitor = monitorIndex;

            // Save settings
            _saveSettingsCallback?.Invoke();

            SetStatus($"Preferred monitor set to: {selectedItem.Content}");
            DebugLog.LogEvent("GeneralSettingsTab", "PreferredMonitorChanged", monitorIndex.ToString());
        }
    }

    #endregion

    #region Auto-Update Settings

    /// <summary>
    /// Initializes the auto-update toggle state.
    /// </summary>
    private void InitializeAutoUpdateToggle()
    {
        // Update settings come from their own store rather than the AppSettings passed to
        // Initialize, so this works even when that argument is null.
        var settings = UpdateSettings.Load();
        AutoUpdateCheckToggle.Checked -= AutoUpdateCheckToggle_Changed;
        AutoUpdateCheckToggle.Unchecked -= AutoUpdateCheckToggle_Changed;
        AutoUpdateCheckToggle.IsChecked = settings.AutoCheckEnabled;
        AutoUpdateCheckToggle.Checked += AutoUpdateCheckToggle_Changed;
        AutoUpdateCheckToggle.Unchecked += AutoUpdateCheckToggle_Changed;
    }

    private void AutoUpdateCheckToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the change raised while Initialize sets the stored value.
        if (_isInitializing)
        {
            return;
        }

        var newValue = AutoUpdateCheckToggle.IsChecked == true;
        // Reloaded instead of cached, so the save starts from the current stored values with only
        // AutoCheckEnabled changed.
        var settings = UpdateSettings.Load();
        settings.AutoCheckEnabled = newValue;
        settings.Save();

        SetStatus(newValue
            ? "Auto-update check enabled. CyvaNor will check for updates on startup."
            : "Auto-update check disabled. Use Help > Check for Updates to check manually.");

        DebugLog.LogEvent("GeneralSettingsTab", "AutoUpdateCheckChanged", newValue.ToString());
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Sets the status message with appropriate styling.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        // Shared by every handler: red text for errors, green otherwise, with a new brush created
        // on each call.
        GeneralStatusText.Text = message;
        GeneralStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            isError
                ? System.Windows.Media.Color.FromRgb(0xF1, 0x4C, 0x4C)
                : System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0x4E));
    }

    #endregion
}

using System.IO;
using System.Windows;
using CyvaNor.Api;
using CyvaNor.Auth;
using CyvaNor.Licensing;
using CyvaNor.Models;
using CyvaNor.Settings;
using CyvaNor.Snippets;
using CyvaNor.Sync;
using CyvaNor.Updates;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// Start of the program: forwards the command line to a running copy, or becomes the first
/// instance and shows the main window.
/// </summary>
public partial class App : Application
{
    private SingleInstanceManager? _singleInstance;
    private static Task<bool> _sessionRestore = Task.FromResult(false);
    private static bool _settingsLoaded;

    /// <summary>The one settings instance, shared with every window and tab.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>The one snippet library, shared with every window and with cloud sync.</summary>
    public static SnippetManager SnippetManager { get; } = new();

    /// <summary>The update checker, shared by every window.</summary>
    public static UpdateManager UpdateManager { get; } = new();

    /// <summary>The licence manager of this run, created by the licence gate at start.</summary>
    public static LicenseManager? LicenseManager { get; private set; }

    /// <summary>The current licence status; set at start and on every change.</summary>
    public static LicenseStatus? LicenseStatus { get; private set; }

    /// <summary>Stores a new licence status, at once, for every reader of LicenseStatus.</summary>
    public static void UpdateLicenseStatus(LicenseStatus status)
    {
        DebugLog.LogState("App", $"License status: {status.Type}");
        LicenseStatus = status;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DebugLog.LogMethodEntry("App", "OnStartup", string.Join(" ", e.Args));

        var command = ParseArguments(e.Args);
        if (SingleInstanceManager.IsOtherInstanceRunning() && SingleInstanceManager.SendCommandToFirstInstance(command))
        {
            Shutdown();
            return;
        }

        _singleInstance = new SingleInstanceManager();
        if (!_singleInstance.TryAcquire() && SingleInstanceManager.SendCommandToFirstInstance(command))
        {
            Shutdown();
            return;
        }
        _singleInstance.CommandReceived += (_, received) =>
            Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.ExecuteInstanceCommand(received));
        _singleInstance.StartPipeServer();
        ApiClientBase.WarmUp();

        Settings = LoadSettings();
        _settingsLoaded = true;
        SnippetManager.Load();
        SyncManager.Instance.SnippetManager = SnippetManager;

        // ShutdownMode stays OnExplicitShutdown until the main window shows, so closing the
        // activation dialog does not end the app by itself.
        if (!await RunLicenseGateAsync())
        {
            Shutdown();
            return;
        }

        var window = new MainWindow(command);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        window.Show();

        // Sync starts once the session is restored, and only with cloud sync.
        await _sessionRestore;
        await SyncManager.Instance.InitializeAsync();
        await window.CheckForUpdatesAtStartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SaveSettings();
        SyncManager.Instance.Shutdown();
        UpdateManager.Dispose();
        LicenseManager?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The licence gate: a signed local licence, else a restored session with an active
    /// subscription, else the server's licence or trial check. Any status that does not allow use
    /// shows the activation dialog; false when it was closed without activating.
    /// </summary>
    private static async Task<bool> RunLicenseGateAsync()
    {
        LicenseManager = new LicenseManager();
        var status = LicenseManager.CheckLocalLicenseOnly();
        _sessionRestore = AuthManager.Instance.InitializeAsync();
        if (status == null)
        {
            // No licence on this machine: a restored session with a subscription may allow use.
            // With a licence, the session is restored without holding up the start.
            await _sessionRestore;
            status = AuthManager.Instance.IsLoggedIn && AuthManager.Instance.HasActiveSubscription
                ? LicenseStatus.SubscriptionActive(AuthManager.Instance.Subscription)
                : await LicenseManager.CheckLicenseAsync(fastStartup: true);
        }
        UpdateLicenseStatus(status);
        if (status.AllowsUse) return true;

        var dialog = new ActivationDialog(LicenseManager, status);
        if (dialog.ShowDialog() != true)
        {
            DebugLog.LogEvent("App", "ActivationCancelled");
            return false;
        }
        UpdateLicenseStatus(dialog.ActivatedViaSubscription
            ? LicenseStatus.SubscriptionActive(AuthManager.Instance.Subscription)
            : LicenseStatus.Licensed(LicenseManager.GetLocalLicenseKey() ?? ""));
        return true;
    }

    /// <summary>
    /// Reads --command, --exec, --shell and --dir. The folder defaults to the current one.
    /// </summary>
    internal static InstanceCommand ParseArguments(string[] args)
    {
        var command = new InstanceCommand { WorkingDirectory = Environment.CurrentDirectory };
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--command": command.CommandName = args[++i]; break;
                case "--exec": command.DirectExec = args[++i]; break;
                case "--shell": command.Shell = args[++i]; break;
                case "--dir": command.WorkingDirectory = args[++i]; break;
            }
        }
        return command;
    }

    private static AppSettings LoadSettings()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsPath))
                return JsonConfig.SafeDeserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "App.LoadSettings");
        }
        return new AppSettings();
    }

    /// <summary>Writes the shared settings to settings.json, once this run has loaded them.</summary>
    public static void SaveSettings()
    {
        if (!_settingsLoaded) return;
        var json = JsonConfig.SafeSerialize(Settings);
        if (json == null) return;
        try
        {
            File.WriteAllText(AppPaths.SettingsPath, json);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "App.SaveSettings");
        }
    }
}

using System.IO;
using System.Windows;
using CyvaNor.Models;
using CyvaNor.Settings;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// Start of the program: forwards the command line to a running copy, or becomes the first
/// instance and shows the main window.
/// </summary>
public partial class App : Application
{
    private SingleInstanceManager? _singleInstance;

    /// <summary>The one settings instance, shared with every window and tab.</summary>
    public static AppSettings Settings { get; private set; } = new();

    protected override void OnStartup(StartupEventArgs e)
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

        Settings = LoadSettings();

        var window = new MainWindow(command);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SaveSettings();
        _singleInstance?.Dispose();
        base.OnExit(e);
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

    /// <summary>Writes the shared settings to settings.json.</summary>
    public static void SaveSettings()
    {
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

using System.IO;

namespace CyvaNor.Utilities;

/// <summary>
/// Locations of every file the app keeps, all under ApplicationData/CyvaNor.
/// The folder is created on first use, so writers need not create it.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Set once, on first use of any path. If the folder cannot be created, the exception surfaces
    /// as a TypeInitializationException.
    /// </summary>
    public static string AppDataPath { get; } = CreateAppDataPath();

    /// <summary>
    /// Each path is rebuilt on every read, but all go through AppDataPath, so the folder exists
    /// before any of them is used.
    /// </summary>
    public static string SettingsPath => Path.Combine(AppDataPath, "settings.json");
    public static string TabsPath => Path.Combine(AppDataPath, "tabs.json");
    public static string PinnedHistoryPath => Path.Combine(AppDataPath, "pinned_history.json");
    public static string TrustedLayoutsPath => Path.Combine(AppDataPath, "trusted_layouts.json");
    public static string RecentProjectsPath => Path.Combine(AppDataPath, "recent_projects.json");
    public static string SnippetsPath => Path.Combine(AppDataPath, "snippets.json");
    public static string CustomCommandsPath => Path.Combine(AppDataPath, "custom_commands.json");
    public static string ShellStylesPath => Path.Combine(AppDataPath, "shell_styles.json");
    public static string LicensePath => Path.Combine(AppDataPath, "license.dat");
    public static string AuthPath => Path.Combine(AppDataPath, "auth.json");
    public static string UpdateSettingsPath => Path.Combine(AppDataPath, "update_settings.json");

    private static string CreateAppDataPath()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvaNor");
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(path);
        return path;
    }
}

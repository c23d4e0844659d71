using System.IO;
using System.Security;
using CyvaNor.Utilities;
using Microsoft.Win32;

namespace CyvaNor.Settings;

/// <summary>
/// Makes a word typed in the Explorer address bar open CyvaNor, for the current user only: a copy
/// of CyvaNorLauncher.exe named &lt;name&gt;.exe in AppData\CyvaNor\commands, and the key
/// HKCU\Software\Microsoft\Windows\CurrentVersion\App Paths\&lt;name&gt;.exe pointing at it. The key's
/// Path value puts the app folder on the copy's PATH, so it finds CyvaNor.exe. The shell
/// replacements are the same with the names cmd, powershell, bash and wsl; the launcher passes
/// those on as --shell.
/// </summary>
public class ExplorerCommandRegistrar
{
    private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private const string LauncherName = "CyvaNorLauncher";

    private static string CommandsFolder => Path.Combine(AppPaths.AppDataPath, "commands");
    private static string LauncherPath => Path.Combine(AppContext.BaseDirectory, LauncherName + ".exe");

    private static string CopyPath(string name) => Path.Combine(CommandsFolder, name + ".exe");

    public RegistrationResult Register(CustomCommand command) => RegisterName(command.Name);
    public RegistrationResult Unregister(CustomCommand command) => UnregisterName(command.Name);

    public bool IsCmdReplacementRegistered() => IsRegistered("cmd");
    public bool IsPowerShellReplacementRegistered() => IsRegistered("powershell");
    public bool IsBashReplacementRegistered() => IsRegistered("bash");
    public bool IsWslReplacementRegistered() => IsRegistered("wsl");
    public RegistrationResult RegisterCmdReplacement() => RegisterName("cmd");
    public RegistrationResult UnregisterCmdReplacement() => UnregisterName("cmd");
    public RegistrationResult RegisterPowerShellReplacement() => RegisterName("powershell");
    public RegistrationResult UnregisterPowerShellReplacement() => UnregisterName("powershell");
    public RegistrationResult RegisterBashReplacement() => RegisterName("bash");
    public RegistrationResult UnregisterBashReplacement() => UnregisterName("bash");
    public RegistrationResult RegisterWslReplacement() => RegisterName("wsl");
    public RegistrationResult UnregisterWslReplacement() => UnregisterName("wsl");

    /// <summary>
    /// True when the App Paths key for the name points at this app's copy of the launcher.
    /// </summary>
    public bool IsRegistered(string commandName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"{AppPathsKey}\{commandName}.exe");
            return key?.GetValue(null) is string target
                && target.Equals(CopyPath(commandName), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ExplorerCommandRegistrar.IsRegistered");
            return false;
        }
    }

    /// <summary>
    /// True when the name already starts something else: a file on PATH with one of PATHEXT's
    /// extensions (System32 is on PATH).
    /// </summary>
    public bool ConflictsWithSystemCommand(string commandName)
    {
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return folders.Any(folder => extensions.Any(ext => File.Exists(Path.Combine(folder.Trim(), commandName + ext))));
    }

    private RegistrationResult RegisterName(string name)
    {
        DebugLog.LogMethodEntry("ExplorerCommandRegistrar", "Register", $"name={name}");
        if (!File.Exists(LauncherPath))
        {
            DebugLog.LogWarning("ExplorerCommandRegistrar", $"Launcher not found: {LauncherPath}");
            return RegistrationResult.LauncherNotFound;
        }

        try
        {
            using var existing = Registry.CurrentUser.OpenSubKey($@"{AppPathsKey}\{name}.exe");
            if (existing != null && !IsRegistered(name))
                return RegistrationResult.AlreadyExists;

            // The copy is an app host: it loads CyvaNorLauncher.dll beside it, so that and its
            // runtime config go to the commands folder too.
            Directory.CreateDirectory(CommandsFolder);
            foreach (var file in new[] { LauncherName + ".dll", LauncherName + ".runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(CommandsFolder, file), overwrite: true);
            File.Copy(LauncherPath, CopyPath(name), overwrite: true);

            using var key = Registry.CurrentUser.CreateSubKey($@"{AppPathsKey}\{name}.exe");
            key.SetValue(null, CopyPath(name));
            key.SetValue("Path", AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            DebugLog.LogEvent("ExplorerCommandRegistrar", "Registered", name);
            return RegistrationResult.Success;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            DebugLog.LogException(ex, "ExplorerCommandRegistrar.Register");
            return RegistrationResult.AccessDenied;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ExplorerCommandRegistrar.Register");
            return RegistrationResult.Failed;
        }
    }

    /// <summary>
    /// Removes this app's key and copy for the name; a key of another program is left alone.
    /// </summary>
    private RegistrationResult UnregisterName(string name)
    {
        DebugLog.LogMethodEntry("ExplorerCommandRegistrar", "Unregister", $"name={name}");
        try
        {
            if (IsRegistered(name))
                Registry.CurrentUser.DeleteSubKeyTree($@"{AppPathsKey}\{name}.exe", throwOnMissingSubKey: false);
            if (File.Exists(CopyPath(name)))
                File.Delete(CopyPath(name));
            DebugLog.LogEvent("ExplorerCommandRegistrar", "Unregistered", name);
            return RegistrationResult.Success;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            DebugLog.LogException(ex, "ExplorerCommandRegistrar.Unregister");
            return RegistrationResult.AccessDenied;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ExplorerCommandRegistrar.Unregister");
            return RegistrationResult.Failed;
        }
    }
}

using System.IO;

namespace CyvaNor.Utilities;

/// <summary>
/// Tells whether a shell can be started on this machine. An empty id means Command Prompt, which
/// is always there; "bash.exe" means Git Bash, not the WSL launcher of the same name in System32.
/// </summary>
public static class ShellDetector
{
    public static bool IsInstalled(string shellId)
    {
        var id = shellId.Trim().ToLowerInvariant();
        if (id.Length == 0 || id == "cmd.exe") return true;
        if (FindInFolders(id) != null) return true;

        // Git Bash's folder is usually not on PATH, and System32 holds WSL's bash.exe, so only the
        // Git folders count for it.
        return id != "bash.exe" && IsOnPath(id);
    }

    /// <summary>
    /// The shell's file in one of the folders it installs to; null when it is in none of them or
    /// is not one of these shells.
    /// </summary>
    public static string? FindInFolders(string shellId)
    {
        var id = shellId.Trim().ToLowerInvariant();
        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localPrograms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

        string[] candidates = id switch
        {
            "powershell.exe" => [Path.Combine(system32, "WindowsPowerShell", "v1.0", "powershell.exe")],
            "pwsh.exe" => [Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe")],
            "bash.exe" => [Path.Combine(programFiles, "Git", "bin", "bash.exe"),
                           Path.Combine(programFilesX86, "Git", "bin", "bash.exe"),
                           Path.Combine(localPrograms, "Git", "bin", "bash.exe")],
            "wsl.exe" => [Path.Combine(system32, "wsl.exe")],
            _ => []
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    private static bool IsOnPath(string exeName)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir.Trim(), exeName)));
    }
}

using System.Diagnostics;

namespace CyvaNorLauncher;

/// <summary>
/// Started as &lt;name&gt;.exe (a copy made by ExplorerCommandRegistrar) or as CyvaNorLauncher.exe
/// with the name as its first argument. Starts CyvaNor.exe with --command &lt;name&gt; --dir
/// &lt;current folder&gt;; under a shell's name (cmd, powershell, bash, wsl) with --shell &lt;name&gt;.exe
/// instead. A running CyvaNor receives it through its single-instance forwarding.
/// </summary>
internal static class Program
{
    private static readonly string[] ShellNames = { "cmd", "powershell", "bash", "wsl" };

    private static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (name.Equals("CyvaNorLauncher", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length == 0)
                return 1;
            name = args[0];
        }

        // A copy in the commands folder has no CyvaNor.exe beside it; its App Paths key puts the
        // app folder on its PATH, where the system finds it.
        var app = Path.Combine(AppContext.BaseDirectory, "CyvaNor.exe");
        if (!File.Exists(app))
            app = "CyvaNor.exe";

        var start = new ProcessStartInfo(app) { UseShellExecute = false };
        var isShell = ShellNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        start.ArgumentList.Add(isShell ? "--shell" : "--command");
        start.ArgumentList.Add(isShell ? name.ToLowerInvariant() + ".exe" : name);
        start.ArgumentList.Add("--dir");
        start.ArgumentList.Add(Environment.CurrentDirectory);
        Process.Start(start);
        return 0;
    }
}

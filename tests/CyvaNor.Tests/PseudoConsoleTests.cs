/*
 * Starts PseudoConsole with shell names that fail to launch and reads the error line it reports.
 * That line shows which command line the shell name was turned into. A bare name, or a name with
 * arguments, is passed on as given. "bash.exe" becomes the quoted full path of a bash.exe found
 * under the local Programs\Git\bin folder.
 */
using CyvaNor.Terminal;

namespace CyvaNor.Tests;

public class PseudoConsoleTests
{
    /// <summary>No shell starts here, so Start's one line of output names the command line it used.</summary>
    private static string StartOutput(string shell)
    {
        using var console = new PseudoConsole();
        var output = "";
        // Output is read as soon as Start returns, so the test relies on the failure line being
        // raised during Start.
        console.OutputReceived += text => output += text;
        console.Start(80, 24, TestEnvironment.NewTempFolder(), shell);
        return output;
    }

    [Fact]
    public void GitBashFoundInItsFolderStartsFromThatFileAndOtherCommandLinesAsGiven()
    {
        Assert.StartsWith("Could not start bash.exe:", StartOutput("bash.exe"));
        Assert.StartsWith("Could not start wsl.exe -d Ubuntu:", StartOutput("wsl.exe -d Ubuntu"));

        // LocalApplicationData points into the test's temp root. An empty file at this path is
        // enough to make the same "bash.exe" request use it.
        var gitBash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "bin", "bash.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(gitBash)!);
        File.WriteAllText(gitBash, "");
        Assert.StartsWith($"Could not start \"{gitBash}\":", StartOutput("bash.exe"));
    }
}

using System.Runtime.CompilerServices;

namespace CyvaNor.Tests;

/// <summary>
/// Points the app data folder (ApplicationData follows XDG_CONFIG_HOME on Linux) at a fresh temp
/// folder before any test touches AppPaths.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var root = Path.Combine(Path.GetTempPath(), "cyvanor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    /// <summary>A new empty folder for one test.</summary>
    internal static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "cyvanor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

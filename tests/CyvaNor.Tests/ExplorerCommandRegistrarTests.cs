/*
 * Register and RegisterCmdReplacement both report LauncherNotFound when no launcher sits beside
 * the running assembly.
 */
using CyvaNor.Settings;

namespace CyvaNor.Tests;

public class ExplorerCommandRegistrarTests
{
    /// <summary>The test folder holds no CyvaNorLauncher.exe, unlike CyvaNor.exe's folder.</summary>
    [Fact]
    public void RegisteringWithoutALauncherBesideTheAppReportsLauncherNotFound()
    {
        var registrar = new ExplorerCommandRegistrar();

        Assert.Equal(RegistrationResult.LauncherNotFound, registrar.Register(new CustomCommand { Name = "deploy" }));
        Assert.Equal(RegistrationResult.LauncherNotFound, registrar.RegisterCmdReplacement());
    }
}

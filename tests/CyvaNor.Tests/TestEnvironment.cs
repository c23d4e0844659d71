using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using VendorApi;

namespace CyvaNor.Tests;

/// <summary>
/// Points the app data folders (ApplicationData and LocalApplicationData follow XDG_CONFIG_HOME and
/// XDG_DATA_HOME on Linux) at a fresh temp folder, and CYVANOR_API_URL at the stand-in's port, before any test touches the app's classes.
/// </summary>
internal static class TestEnvironment
{
    internal static int VendorPort { get; private set; }

    [ModuleInitializer]
    internal static void Initialize()
    {
        var root = Path.Combine(Path.GetTempPath(), "cyvanor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        VendorPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("CYVANOR_API_URL", $"http://127.0.0.1:{VendorPort}/manager/api");
    }

    /// <summary>A new empty folder for one test.</summary>
    internal static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "cyvanor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// The vendor stand-in of stubs/VendorApi, on the port CYVANOR_API_URL names. Tests that use it
/// join the "VendorApi" collection, so one of them can stop it (nothing listens) without
/// disturbing another.
/// </summary>
internal static class VendorStandIn
{
    private static VendorServer? _server;

    internal static VendorServer Start() => _server ??= new VendorServer(TestEnvironment.VendorPort);

    internal static void Stop()
    {
        _server?.Dispose();
        _server = null;
    }
}

[CollectionDefinition("VendorApi", DisableParallelization = true)]
public class VendorApiCollection
{
}

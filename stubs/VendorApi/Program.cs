// Stand-in for the vendor's server (not the real service): serves the API on 127.0.0.1 for tests
// and local runs. Usage: dotnet run --project stubs/VendorApi -- <port> [app version]
using VendorApi;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: VendorApi <port> [version]");
    return 2;
}

using var server = new VendorServer(port, args.Length > 1 ? args[1] : "1.0.0");
Console.WriteLine($"Vendor API stand-in listening at {server.BaseUrl}; set CYVANOR_API_URL to it. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;

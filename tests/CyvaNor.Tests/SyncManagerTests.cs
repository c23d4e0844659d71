/*
 * Runs SyncManager while signed out and checks that starting it, removing a snippet and stopping
 * it leave the library and its pending deletes as they were. A push through SyncApiClient goes to
 * the local vendor server, and the client rejects that server's answer. The class joins the
 * "VendorApi" collection with the other tests that use that server.
 */
using CyvaNor.Snippets;
using CyvaNor.Sync;

namespace CyvaNor.Tests;

[Collection("VendorApi")]
public class SyncManagerTests
{
    [Fact]
    public async Task SignedOutSyncLeavesTheLibraryAndItsPendingDeletesAlone()
    {
        var library = new SnippetManager(Path.Combine(TestEnvironment.NewTempFolder(), "snippets.json"));
        var build = new Snippet { Name = "build", Command = "make" };
        library.Add(build);
        library.Add(new Snippet { Name = "test", Command = "make test" });
        // SyncManager is a single shared instance, so the test attaches its own library here and
        // detaches it at the end.
        SyncManager.Instance.SnippetManager = library;

        // Without a sign-in, the removal after initialising is not synced away and stays pending.
        await SyncManager.Instance.InitializeAsync();
        library.Remove(build);
        SyncManager.Instance.Shutdown();
        SyncManager.Instance.Shutdown(); // stopping twice is fine

        Assert.Equal("test", Assert.Single(library.Snippets).Name);
        Assert.True(library.HasPendingDeletes);
        SyncManager.Instance.SnippetManager = null;
    }

    [Fact]
    public async Task APushToTheStandInEndsInInvalidSignature()
    {
        VendorStandIn.Start();
        using var client = new SyncApiClient();
        var snippets = new List<PushSnippet> { PushSnippet.From(new Snippet { Name = "build", Command = "make" }) };

        // PushAsync returns either a response or an error message. Here it is the error, from the
        // signature check.
        var (response, error) = await client.PushAsync(0, snippets, new List<string> { "General" }, "token");

        Assert.Null(response);
        Assert.Equal("Invalid signature", error);
    }
}

/*
 * Checks TrustedLayoutManager, which stores a hash and an optional layout name for each project
 * folder. CheckTrust compares a given hash with the stored one and answers NotTrusted, Trusted or
 * HashChanged. UpdateHash and RevokeTrust change the stored record. Each change is written to a
 * JSON file that a new instance reads with Load, which falls back to the .backup copy when the
 * main file is damaged.
 */
using CyvaNor.Layouts;

namespace CyvaNor.Tests;

public class TrustedLayoutManagerTests
{
    private static string NewPath() => Path.Combine(TestEnvironment.NewTempFolder(), "trusted_layouts.json");

    [Fact]
    public void TrustFollowsTheFileHash()
    {
        var manager = new TrustedLayoutManager(NewPath());
        var project = TestEnvironment.NewTempFolder();

        Assert.Equal(TrustStatus.NotTrusted, manager.CheckTrust(project, "abc"));

        manager.AddTrust(project, "abc", "dev");
        // A trailing separator on the folder and an upper-case hash still match the stored entry.
        Assert.Equal(TrustStatus.Trusted, manager.CheckTrust(project + Path.DirectorySeparatorChar, "ABC"));
        Assert.Equal(TrustStatus.HashChanged, manager.CheckTrust(project, "def"));

        manager.UpdateHash(project, "def");
        Assert.Equal(TrustStatus.Trusted, manager.CheckTrust(project, "def"));

        // The first revoke removes the entry and returns true; the second finds nothing and
        // returns false.
        Assert.True(manager.RevokeTrust(project));
        Assert.False(manager.RevokeTrust(project));
        Assert.Equal(TrustStatus.NotTrusted, manager.CheckTrust(project, "def"));
    }

    [Fact]
    public void TrustPersistsRevokeAllClearsAndBackupRecovers()
    {
        var path = NewPath();
        var first = TestEnvironment.NewTempFolder();
        var second = TestEnvironment.NewTempFolder();
        var manager = new TrustedLayoutManager(path);
        manager.AddTrust(first, "h1", "one");
        manager.AddTrust(second, "h2"); // the save copies the one-entry file to .backup

        var reloaded = new TrustedLayoutManager(path);
        reloaded.Load();
        Assert.Equal("one", reloaded.GetByDirectory(first)!.LayoutName);
        Assert.Equal(TrustStatus.Trusted, reloaded.CheckTrust(second, "h2"));

        reloaded.RevokeAll(); // the save copies both entries to .backup
        var cleared = new TrustedLayoutManager(path);
        cleared.Load();
        Assert.Empty(cleared.GetAll());

        File.WriteAllText(path, "[ damaged");
        var recovered = new TrustedLayoutManager(path);
        recovered.Load();
        // The main file is damaged, so Load reads the backup written by RevokeAll, which holds
        // both folders in the order they were added.
        Assert.Equal(new[] { first, second }, recovered.GetAll().Select(t => t.DirectoryPath));
    }
}

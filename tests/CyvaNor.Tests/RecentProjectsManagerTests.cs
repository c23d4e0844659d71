/*
 * Drives RecentProjectsManager through its JSON file. RecordOpen puts a folder at the front,
 * TogglePin lifts an entry above unpinned ones, and ClearNonPinned drops the rest and saves. A
 * second manager on the same path sees saved entries only after Load. Importing from a
 * TrustedLayoutManager adds each trusted folder that still exists, and only once.
 */
using CyvaNor.Layouts;
using CyvaNor.Projects;

namespace CyvaNor.Tests;

public class RecentProjectsManagerTests
{
    private static string NewPath() => Path.Combine(TestEnvironment.NewTempFolder(), "recent_projects.json");

    [Fact]
    public void MostRecentFirstAndPinsSurviveClearNonPinned()
    {
        var path = NewPath();
        var manager = new RecentProjectsManager(path);
        var a = TestEnvironment.NewTempFolder();
        var b = TestEnvironment.NewTempFolder();
        var c = TestEnvironment.NewTempFolder();
        // Only b gets a .cyvanor file, so only b should be listed as having a layout.
        File.WriteAllText(Path.Combine(b, ".cyvanor"), "{}");

        manager.RecordOpen(a);
        manager.RecordOpen(b, "dev");
        manager.RecordOpen(c);
        // Opening a again moves it to the front instead of adding a second entry, so the order
        // becomes a, c, b.
        manager.RecordOpen(a);

        Assert.Equal(new[] { a, c, b }, manager.GetAll().Select(p => p.DirectoryPath));
        Assert.Equal(new[] { b }, manager.GetProjectsWithLayouts().Select(p => p.DirectoryPath));

        manager.TogglePin(manager.GetAll().Single(p => p.DirectoryPath == b));
        // Pinned b moves ahead of the more recently opened a and c.
        Assert.Equal(b, manager.GetAll()[0].DirectoryPath);

        manager.ClearNonPinned();
        var reloaded = new RecentProjectsManager(path);
        reloaded.Load();
        var kept = Assert.Single(reloaded.GetAll());
        Assert.Equal(b, kept.DirectoryPath);
        Assert.True(kept.IsPinned);
        Assert.True(kept.HasLayoutFile);

        reloaded.TogglePin(kept);
        reloaded.ClearNonPinned(); // the save copies the one-entry file to .backup
        var cleared = new RecentProjectsManager(path);
        cleared.Load();
        // The backup still holds the one earlier entry, but Load reads the main file and finds it
        // empty.
        Assert.Empty(cleared.GetAll());
    }

    [Fact]
    public void ImportFromTrustedLayoutsAddsExistingFoldersOnce()
    {
        var trusted = new TrustedLayoutManager(Path.Combine(TestEnvironment.NewTempFolder(), "trusted.json"));
        var project = TestEnvironment.NewTempFolder();
        trusted.AddTrust(project, "h", "web");
        // This path was never created, so the import skips it. Importing twice still leaves one
        // entry, named from its trust record.
        trusted.AddTrust(Path.Combine(project, "gone"), "h");
        var manager = new RecentProjectsManager(NewPath());

        manager.ImportFromTrustedLayouts(trusted);
        manager.ImportFromTrustedLayouts(trusted);

        var imported = Assert.Single(manager.GetAll());
        Assert.Equal("web", imported.Name);
        Assert.True(imported.HasLayoutFile);
    }
}

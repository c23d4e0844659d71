/*
 * Exercises SnippetManager on a JSON file in a temp folder. Snippets are added, renamed, removed
 * and re-added, and found by name regardless of case. Ordinary removals are kept as pending
 * deletes, but changes flagged fromSync are not. Categories follow an optional custom order, and
 * snippets move within and between them. Everything is saved for a new instance to load, and the
 * library can be exported to YAML and imported into another one.
 */
using CyvaNor.Snippets;

namespace CyvaNor.Tests;

public class SnippetManagerTests
{
    /// <summary>
    /// Each manager gets its own new file and is loaded before use, so it starts empty.
    /// </summary>
    private static SnippetManager NewManager(out string path)
    {
        path = Path.Combine(TestEnvironment.NewTempFolder(), "snippets.json");
        var manager = new SnippetManager(path);
        manager.Load();
        return manager;
    }

    /// <summary>
    /// Each snippet made here runs "echo " plus its name and falls in "General" unless a category
    /// is given.
    /// </summary>
    private static Snippet New(string name, string category = "General") => new() { Name = name, Command = "echo " + name, Category = category };

    private static string[] Names(ISnippetManager manager, string category) =>
        manager.GetByCategory(category).Select(s => s.Name).ToArray();

    [Fact]
    public void AddUpdateAndDeleteKeepPendingDeletesByName()
    {
        var manager = NewManager(out _);
        var changes = 0;
        manager.OnSnippetsChanged += () => changes++;

        var build = New("build");
        manager.Add(build);
        manager.Add(New("test"));
        // Lookup ignores case and returns the very instance that was added.
        Assert.Same(build, manager.GetByName("BUILD"));
        Assert.False(manager.HasPendingDeletes);

        var renamed = New("compile");
        // Updating under a new name removes the old name from lookup and puts the replacement
        // where the old snippet stood.
        manager.Update(build, renamed);
        Assert.Null(manager.GetByName("build"));
        Assert.Equal(new[] { "compile", "test" }, Names(manager, "General")); // keeps its place

        manager.Remove(manager.GetByName("test")!);
        // Two adds, one update and one remove raise four change events.
        Assert.Equal(4, changes);
        // GetAllSnippets also returns pending deletes, marked IsDeleted: the rename left "build"
        // as one and the removal left "test".
        Assert.Equal(new[] { ("compile", false), ("build", true), ("test", true) },
            manager.GetAllSnippets().Select(s => (s.Name, s.IsDeleted)));

        manager.Add(New("build")); // added again: no longer a pending delete
        Assert.Equal(new[] { "test" }, manager.GetAllSnippets().Where(s => s.IsDeleted).Select(s => s.Name));

        manager.ClearPendingDeletes();
        Assert.False(manager.HasPendingDeletes);
    }

    [Fact]
    public void ChangesFromSyncRecordNoPendingDelete()
    {
        var manager = NewManager(out _);
        var a = New("a");
        // The same add, rename and delete with fromSync set leave no snippet and no pending
        // delete.
        manager.AddSnippet(a, fromSync: true);
        manager.UpdateSnippet(a, New("b"), fromSync: true);
        manager.DeleteSnippet(manager.GetByName("b")!, fromSync: true);

        Assert.Empty(manager.Snippets);
        Assert.False(manager.HasPendingDeletes);
    }

    [Fact]
    public void CategoriesFollowTheCustomOrderAndMove()
    {
        var manager = NewManager(out _);
        manager.Add(New("g", "Git"));
        manager.Add(New("d", "Docker"));
        manager.Add(New("b", "Build"));
        Assert.Equal(new[] { "Build", "Docker", "Git" }, manager.Categories); // no custom order: by name

        // Categories in a partial custom order come first, and the rest follow by name: Git,
        // Build, Docker.
        manager.SetCategoryOrder(new List<string> { "Git" });
        Assert.Equal(new[] { "Git", "Build", "Docker" }, manager.GetCategoryOrder());

        // Docker goes to index 0 and the others shift down. Index 99 is past the end and puts it
        // last.
        manager.MoveCategory("Docker", 0);
        Assert.Equal(new[] { "Docker", "Git", "Build" }, manager.Categories);
        manager.MoveCategory("Docker", 99);
        Assert.Equal(new[] { "Git", "Build", "Docker" }, manager.CategoryOrder);
    }

    [Fact]
    public void SnippetsMoveBetweenAndWithinCategories()
    {
        var manager = NewManager(out _);
        foreach (var name in new[] { "a", "b", "c" }) manager.Add(New(name));
        manager.Add(New("x", "Other"));

        // Moving "c" to index 0 pushes "a" and "b" one place right.
        manager.ReorderSnippetWithinCategory(manager.GetByName("c")!, 0);
        Assert.Equal(new[] { "c", "a", "b" }, Names(manager, "General"));

        // The snippet is inserted at index 0 of "Other", and "General" closes the gap.
        manager.MoveSnippet(manager.GetByName("a")!, "Other", 0);
        Assert.Equal(new[] { "c", "b" }, Names(manager, "General"));
        Assert.Equal(new[] { "a", "x" }, Names(manager, "Other"));
        // Order values in "General" are renumbered from zero after the move.
        Assert.Equal(new[] { 0, 1 }, manager.GetByCategory("General").Select(s => s.Order));
    }

    [Fact]
    public void LibraryPersistsIntoANewInstance()
    {
        var manager = NewManager(out var path);
        manager.Add(new Snippet { Name = "deploy", Command = "make deploy", Category = "Ops", AutoSubmit = true, Tags = { "ci" } });
        manager.Add(New("old"));
        manager.Remove(manager.GetByName("old")!);
        // No explicit save is called, yet a new instance on the same path loads the snippet with
        // its tags, the category order and the pending delete for "old".
        manager.SetCategoryOrder(new List<string> { "Ops", "General" });

        var reloaded = new SnippetManager(path);
        reloaded.Load();

        var deploy = Assert.Single(reloaded.Snippets);
        Assert.Equal(("make deploy", "Ops", true, "ci"), (deploy.Command, deploy.Category, deploy.AutoSubmit, deploy.Tags.Single()));
        Assert.Equal(new[] { "Ops", "General" }, reloaded.CategoryOrder);
        Assert.True(reloaded.HasPendingDeletes);
    }

    [Fact]
    public void YamlExportImportedIntoAnotherLibraryAddsToIt()
    {
        var source = NewManager(out var sourcePath);
        // The command contains a line break, which checks that multi-line text and the typing
        // options survive the YAML round trip.
        source.Add(new Snippet { Name = "ls", Command = "ls -la\npwd", Description = "list", Category = "Files", SimulateTyping = true, TypingDelayMs = 5 });
        source.Add(New("shared"));
        var yaml = Path.ChangeExtension(sourcePath, ".yaml");
        source.Export(yaml);

        var target = NewManager(out _);
        var own = New("shared");
        own.Command = "mine";
        target.Add(own);
        target.Add(New("kept", "Files"));
        // Import adds only names the target does not already have, so the target ends with its own
        // two snippets plus "ls".
        target.Import(yaml);

        Assert.Equal(3, target.Snippets.Count);
        Assert.Equal("mine", target.GetByName("shared")!.Command); // a known name is not replaced
        var ls = target.GetByName("ls")!;
        Assert.Equal(("ls -la\npwd", "list", true, 5), (ls.Command, ls.Description, ls.SimulateTyping, ls.TypingDelayMs));
        // An imported snippet is placed after the snippets already in its category.
        Assert.Equal(new[] { "kept", "ls" }, Names(target, "Files"));
    }
}

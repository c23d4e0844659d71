/*
 * These tests check that CustomCommandManager writes each Add, Update and Remove to its JSON file,
 * which a second instance reads back with Load. They also cover how damaged files load, how names
 * are matched, and which steps count as effective.
 */
using CyvaNor.Settings;

namespace CyvaNor.Tests;

public class CustomCommandManagerTests
{
    /// <summary>
    /// Each test gets a new temporary folder, so files never carry over between tests.
    /// </summary>
    private static string NewPath() => Path.Combine(TestEnvironment.NewTempFolder(), "custom_commands.json");

    private static CustomCommand Command(string name, params string[] steps) => new()
    {
        Name = name,
        Steps = steps.Select(text => new CustomCommandStep { Text = text }).ToList()
    };

    [Fact]
    public void ChangesAreSavedAndAnUpdateKeepsThePlace()
    {
        var path = NewPath();
        var manager = new CustomCommandManager(path);
        var build = Command("build", "dotnet build");
        var test = Command("test", "dotnet test");
        manager.Add(build);
        manager.Add(test);
        manager.Add(Command("lint", "dotnet format"));

        var renamed = Command("compile", "cd src", "dotnet build");
        // The replacement keeps build's Id, and the reloaded order shows it took build's place
        // ahead of lint.
        renamed.Id = build.Id;
        manager.Update(build, renamed);
        manager.Remove(test);

        // No save call appears in this test, so the file must have been written by the changes
        // themselves.
        var reloaded = new CustomCommandManager(path);
        reloaded.Load();
        Assert.Equal(new[] { "compile", "lint" }, reloaded.Commands.Select(c => c.Name));
        Assert.Equal(build.Id, reloaded.Commands[0].Id);
        Assert.Equal(new[] { "cd src", "dotnet build" }, reloaded.Commands[0].Steps.Select(s => s.Text));
    }

    [Fact]
    public void DamagedFileLoadsNoCommands()
    {
        var path = NewPath();
        File.WriteAllText(path, "[ { not json");
        var manager = new CustomCommandManager(path);
        // The stale entry shows that Load replaces the list instead of appending, and that
        // unreadable JSON gives an empty list rather than an exception.
        manager.Commands.Add(Command("stale"));

        manager.Load();

        Assert.Empty(manager.Commands);
    }

    [Fact]
    public void NamesAreComparedWithoutCaseAndTheExcludedIdIsSkipped()
    {
        var manager = new CustomCommandManager(NewPath());
        var build = Command("Build");
        manager.Add(build);

        Assert.Same(build, manager.GetByName("BUILD"));
        // A prefix of the name does not match.
        Assert.Null(manager.GetByName("buil"));
        Assert.True(manager.NameExists("build"));
        // The second argument skips the command with that id, so only excluding build's own id
        // makes the name count as free.
        Assert.True(manager.NameExists("build", "another-id"));
        Assert.False(manager.NameExists("build", build.Id));
    }

    [Fact]
    public void BlankStepsAreNotRunNorSummarized()
    {
        // The whitespace-only step is dropped from the effective steps, the summary joins the rest
        // with a newline, and a command with no non-blank step is summarised as "(no steps)".
        var command = Command("deploy", "git pull", "  ", "make deploy");

        Assert.Equal(new[] { "git pull", "make deploy" }, command.GetEffectiveSteps().Select(s => s.Text));
        Assert.Equal("git pull\nmake deploy", command.GetStepsSummary());
        Assert.Equal("(no steps)", Command("empty", "").GetStepsSummary());
    }
}

/*
 * Writes a .cyvanor JSON file into a temp project folder and reads it back through
 * ProjectLayoutManager. LoadLayout parses the nested tree of splits and panes, and GetAllPanes
 * flattens it into its panes in order. ResolveWorkingDirectory turns each pane's directory into
 * the one a terminal would start in. A second test checks that a missing or unparseable file gives
 * null, and that ComputeFileHash changes when the file's bytes change.
 */
using CyvaNor.Layouts;

namespace CyvaNor.Tests;

public class ProjectLayoutManagerTests
{
    [Fact]
    public void LayoutFileWithNestedSplitsIsReadIntoPanesInOrder()
    {
        var project = TestEnvironment.NewTempFolder();
        // "type" is not always the first key in an object, yet the file still loads.
        File.WriteAllText(Path.Combine(project, ".cyvanor"), """
        {
          "name": "dev",
          "root": {
            "type": "split", "direction": "vertical", "ratios": [0.6, 0.4],
            "children": [
              { "type": "pane", "id": "editor", "label": "Editor", "workingDirectory": "src",
                "startup": [ { "command": "npm run dev" }, { "snippet": "lint", "sendEnter": false, "waitMs": 500 } ] },
              { "direction": "horizontal", "type": "split",
                "children": [
                  { "type": "pane", "id": "server", "shell": "pwsh.exe" },
                  { "id": "logs", "type": "pane", "workingDirectory": "/var/log" }
                ] }
            ]
          }
        }
        """);
        var manager = new ProjectLayoutManager();

        var layout = manager.LoadLayout(project);

        Assert.NotNull(layout);
        Assert.Equal("dev", layout!.Name);
        var panes = manager.GetAllPanes(layout);
        // The inner split's two panes come right after "editor", so a nested split is flattened in
        // place before the next sibling.
        Assert.Equal(new[] { "editor", "server", "logs" }, panes.Select(p => p.Id));
        Assert.Equal(new[] { 0.6, 0.4 }, ((SplitLayoutNode)layout.Root!).Ratios);
        var startup = panes[0].Startup!;
        // The first entry omits sendEnter and reads as true; the second sets it to false.
        Assert.True(startup[0].SendEnter);
        Assert.False(startup[1].SendEnter);
        Assert.Equal(500, startup[1].WaitMs);

        // A relative path joins the project folder, a missing directory gives the project folder
        // itself, and a rooted path comes back as given.
        Assert.Equal(Path.Combine(project, "src"), ProjectLayoutManager.ResolveWorkingDirectory(panes[0].WorkingDirectory, project));
        Assert.Equal(project, ProjectLayoutManager.ResolveWorkingDirectory(panes[1].WorkingDirectory, project));
        Assert.Equal("/var/log", ProjectLayoutManager.ResolveWorkingDirectory(panes[2].WorkingDirectory, project));
    }

    [Fact]
    public void MissingOrDamagedLayoutGivesNullAndHashFollowsTheBytes()
    {
        var project = TestEnvironment.NewTempFolder();
        var manager = new ProjectLayoutManager();
        // No .cyvanor file exists yet, and LoadLayout returns null rather than throwing.
        Assert.Null(manager.LoadLayout(project));

        var path = Path.Combine(project, ".cyvanor");
        // Truncated JSON also gives null.
        File.WriteAllText(path, "{ \"root\": ");
        Assert.Null(manager.LoadLayout(project));

        // The hash is taken from the raw bytes, so it works even on a file that LoadLayout
        // rejects.
        var before = ProjectLayoutManager.ComputeFileHash(path);
        File.AppendAllText(path, " ");
        Assert.NotEqual(before, ProjectLayoutManager.ComputeFileHash(path));
        Assert.Equal(64, before.Length);
    }
}

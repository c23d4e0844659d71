/*
 * Builds a two-pane layout whose startup entries name a plain command, a saved snippet, a custom
 * command or nothing. It then checks the execution plan that
 * ProjectLayoutApplier.BuildExecutionPlan makes from that layout, a project folder and the snippet
 * and custom-command libraries. The plan carries the layout name and, for each pane, its absolute
 * working directory, shell, label and resolved commands. Any name that cannot be found in a
 * library is kept as an unresolved command and also becomes an entry in the plan's warning list.
 */
using CyvaNor.Layouts;
using CyvaNor.Settings;
using CyvaNor.Snippets;

namespace CyvaNor.Tests;

public class ProjectLayoutApplierTests
{
    [Fact]
    public void ExecutionPlanResolvesCommandsSnippetsAndCustomCommandsAndWarnsOfMissingOnes()
    {
        // Both libraries are backed by files in a fresh temp folder, so they hold only what this
        // test adds.
        var folder = TestEnvironment.NewTempFolder();
        var snippets = new SnippetManager(Path.Combine(folder, "snippets.json"));
        snippets.Add(new Snippet { Name = "lint", Command = "npm run lint" });
        var commands = new CustomCommandManager(Path.Combine(folder, "custom_commands.json"));
        commands.Add(new CustomCommand
        {
            Name = "deploy",
            Steps = { new CustomCommandStep { Text = "git pull" }, new CustomCommandStep { Text = "make deploy" } }
        });
        var layout = new ProjectLayout
        {
            Name = "dev",
            Root = new SplitLayoutNode
            {
                Children =
                [
                    new PaneLayoutNode
                    {
                        // An entry with both Command and Snippet yields one command, its Command
                        // "code .". "LINT" still finds the snippet "lint", and "Deploy" finds the
                        // custom command "deploy".
                        Id = "editor", Label = "Editor", WorkingDirectory = "src",
                        Startup =
                        [
                            new LayoutStartupCommand { Command = "code .", Snippet = "lint" },
                            new LayoutStartupCommand { Snippet = "LINT" },
                            new LayoutStartupCommand { ExplorerCommand = "Deploy" },
                            new LayoutStartupCommand { WaitMs = 100 }
                        ]
                    },
                    new PaneLayoutNode
                    {
                        Id = "tools",
                        Startup =
                        [
                            new LayoutStartupCommand { Snippet = "missing" },
                            new LayoutStartupCommand { ExplorerCommand = "nowhere" }
                        ]
                    }
                ]
            }
        };

        var plan = new ProjectLayoutApplier().BuildExecutionPlan(layout, folder, snippets, commands);

        Assert.Equal("dev", plan.LayoutName);
        // Unresolved entries still count: three from the editor pane plus two from the tools pane.
        Assert.Equal(5, plan.TotalCommands); // the entry with no command field is left out
        var editor = plan.Panes[0];
        // "src" is relative, so it is joined to the folder passed to BuildExecutionPlan. With no
        // Shell set, the pane reports "default".
        Assert.Equal(Path.Combine(folder, "src"), editor.WorkingDirectory);
        Assert.Equal("default", editor.Shell);
        Assert.Equal(("command", "code ."), (editor.Commands[0].SourceType, editor.Commands[0].ActualCommand));
        Assert.Equal(("snippet", "npm run lint"), (editor.Commands[1].SourceType, editor.Commands[1].ActualCommand));
        // A custom command resolves to the texts of its steps, in order.
        Assert.Equal(new[] { "git pull", "make deploy" }, editor.Commands[2].ExplorerCommandSteps);

        var tools = plan.Panes[1];
        // The tools pane has no Label, so it falls back to "Terminal", and that label prefixes
        // each of its warnings.
        Assert.Equal("Terminal", tools.Label);
        Assert.All(tools.Commands, c => Assert.False(c.IsResolved));
        // One warning for each unresolved name, in the order the entries are listed.
        Assert.Equal(new[] { "[Terminal] Snippet 'missing' not found", "[Terminal] Explorer command 'nowhere' not found" }, plan.Warnings);
    }
}

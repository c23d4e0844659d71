/*
 * Records commands in the process-wide SharedHistoryManager and reads them back, either for one
 * tab id or for all tabs with a null id. Lists come oldest first and keep the newest entries up to
 * the limit. A repeated command is listed once, at its latest use, and whitespace-only input is
 * not recorded. Entries from other tests stay behind, so checks compare against counts taken
 * first, take only the last items, or prefix commands with a new id.
 */
using CyvaNor.History;

namespace CyvaNor.Tests;

/// <summary>
/// The manager is one per process, so each test uses its own tab ids and command texts.
/// </summary>
public class SharedHistoryManagerTests
{
    private static readonly SharedHistoryManager History = SharedHistoryManager.Instance;

    private static string NewId() => Guid.NewGuid().ToString();

    [Fact]
    public void CommandsFromSeveralTabsAreListedPerTabAndForAllTabsOldestFirst()
    {
        string a = NewId(), b = NewId(), p = NewId();
        // Earlier tests in this process may already have recorded entries.
        var before = History.Count;

        History.RecordCommand(a, "A", p + "cd src");
        History.RecordCommand(b, "B", p + "ls");
        History.RecordCommand(a, "A", p + "git status");

        Assert.Equal(before + 3, History.Count);
        Assert.Equal(new[] { p + "cd src", p + "git status" }, History.GetRecentCommands(a, 50).Select(e => e.Command));
        Assert.Equal(new[] { p + "cd src", p + "ls", p + "git status" },
            History.GetRecentCommands(null, 50).Select(e => e.Command).TakeLast(3));
        Assert.Equal("B", History.GetRecentCommands(b, 50).Single().TabTitle);
    }

    [Fact]
    public void ListsKeepTheNewestUpToTheLimit()
    {
        var tab = NewId();
        for (int i = 0; i < 60; i++)
            History.RecordCommand(tab, "T", $"{tab} {i}");

        var recent = History.GetRecentCommands(tab, 50);
        Assert.Equal(50, recent.Count);
        // Of the 60 commands numbered 0 to 59, the newest 50 are 10 through 59, still oldest
        // first.
        Assert.Equal($"{tab} 10", recent[0].Command);
        Assert.Equal($"{tab} 59", recent[^1].Command);
        // With a limit of 2 across all tabs, the last two recorded anywhere are this tab's 58 and
        // 59.
        Assert.Equal(new[] { $"{tab} 58", $"{tab} 59" }, History.GetRecentCommands(null, 2).Select(e => e.Command));
    }

    [Fact]
    public void RepeatsAreListedOnceAtTheirLatestUseAndBlanksAreNotRecorded()
    {
        var tab = NewId();
        History.RecordCommand(tab, "T", "dir");
        History.RecordCommand(tab, "T", "cls");
        History.RecordCommand(tab, "T", "dir");
        var count = History.Count;
        History.RecordCommand(tab, "T", "   ");

        // Whitespace-only input leaves the count unchanged.
        Assert.Equal(count, History.Count);
        // "dir" was recorded again after "cls", so it appears once, after "cls".
        Assert.Equal(new[] { "cls", "dir" }, History.GetRecentCommands(tab, 50).Select(e => e.Command));
    }
}

/*
 * These tests check how HistoryManager keeps pinned history items in pinned_history.json inside a
 * fresh temporary folder. Pins go to the top and appear only once, moves stop at the ends, and
 * labels and the pinned flag survive a reload. A damaged file is recovered from its .backup copy.
 */
using CyvaNor.History;

namespace CyvaNor.Tests;

public class HistoryManagerTests
{
    private static string NewPath() => Path.Combine(TestEnvironment.NewTempFolder(), "pinned_history.json");

    [Fact]
    public void NewPinGoesToTopAndUnpinRemovesIt()
    {
        var manager = new HistoryManager(NewPath());
        var first = new HistoryItem { Text = "first" };
        var second = new HistoryItem { Text = "second" };

        manager.Pin(first);
        manager.Pin(second);
        // Pinning an item that is already pinned neither adds a copy nor moves it.
        manager.Pin(second); // already pinned: no second copy

        Assert.Equal(new[] { "second", "first" }, manager.PinnedItems.Select(i => i.Text));

        manager.Unpin(second);
        // Unpin clears the flag on the item itself, not only in the list.
        Assert.False(second.IsPinned);
        Assert.Equal(new[] { "first" }, manager.PinnedItems.Select(i => i.Text));
    }

    [Fact]
    public void MovesStopAtTheEnds()
    {
        var manager = new HistoryManager(NewPath());
        var a = new HistoryItem { Text = "a" };
        var b = new HistoryItem { Text = "b" };
        manager.Pin(a);
        manager.Pin(b); // order: b, a

        // Moving the top item up or the bottom item down leaves the order unchanged.
        manager.MovePinnedUp(b);
        manager.MovePinnedDown(a);
        Assert.Equal(new[] { "b", "a" }, manager.PinnedItems.Select(i => i.Text));

        // Moving b down from the top swaps it with a.
        manager.MovePinnedDown(b);
        Assert.Equal(new[] { "a", "b" }, manager.PinnedItems.Select(i => i.Text));
        manager.MovePinnedUp(b);
        Assert.Equal(new[] { "b", "a" }, manager.PinnedItems.Select(i => i.Text));
    }

    [Fact]
    public void PinsAndLabelsPersistIntoANewInstance()
    {
        var path = NewPath();
        var manager = new HistoryManager(path);
        var item = new HistoryItem { Text = "git status" };
        manager.Pin(item);
        manager.UpdateLabel(item, "status");

        // A second instance on the same path sees the pin and the label, so both were saved
        // without an explicit save call.
        var reloaded = new HistoryManager(path);
        reloaded.Load();

        var loaded = Assert.Single(reloaded.PinnedItems);
        Assert.Equal("git status", loaded.Text);
        Assert.Equal("status", loaded.Label);
        Assert.True(loaded.IsPinned);
    }

    [Fact]
    public void UnpinnedToEmptyStaysEmptyAndDamagedFileIsRecoveredFromBackup()
    {
        var path = NewPath();
        var manager = new HistoryManager(path);
        var kept = new HistoryItem { Text = "kept" };
        var newer = new HistoryItem { Text = "newer" };
        manager.Pin(kept);
        manager.Pin(newer);
        manager.Unpin(newer);
        manager.Unpin(kept); // the save copies ["kept"] to .backup and writes []

        // A valid but empty file loads as an empty list and is not treated as damaged, so the
        // backup is not used here.
        var emptied = new HistoryManager(path);
        emptied.Load();
        Assert.Empty(emptied.PinnedItems);

        File.WriteAllText(path, "{ not json");

        // The backup still holds the state from before the last unpin, so recovery brings back
        // "kept" even though the last good file was empty.
        var reloaded = new HistoryManager(path);
        reloaded.Load();

        Assert.Equal(new[] { "kept" }, reloaded.PinnedItems.Select(i => i.Text));
    }
}

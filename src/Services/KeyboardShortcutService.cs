using System.Windows;
using System.Windows.Input;
using CyvaNor.Terminal;
using CyvaNor.Utilities;

namespace CyvaNor.Services;

/// <summary>
/// The window's shortcuts, which TerminalControl leaves to it: Ctrl+T new tab, Ctrl+W close tab,
/// Ctrl+Tab and Ctrl+Shift+Tab next and previous tab-bar item, Ctrl+Shift+N new window, and
/// Alt+arrow to move between the panes of the split shown.
/// </summary>
public class KeyboardShortcutService
{
    private readonly IKeyboardShortcutHost _host;
    private readonly TabManager _tabManager;

    public KeyboardShortcutService(IKeyboardShortcutHost host, TabManager tabManager)
    {
        _host = host;
        _tabManager = tabManager;
    }

    /// <summary>
    /// Returns true when the key was a shortcut and has been acted on. With Alt held, pass the
    /// SystemKey.
    /// </summary>
    public bool HandleKeyDown(Key key, ModifierKeys modifiers)
    {
        const ModifierKeys ctrlShift = ModifierKeys.Control | ModifierKeys.Shift;
        switch (key, modifiers)
        {
            case (Key.T, ModifierKeys.Control): _host.CreateNewTab(); break;
            case (Key.W, ModifierKeys.Control): _host.CloseActiveTab(); break;
            case (Key.Tab, ModifierKeys.Control): ActivateNeighbour(1); break;
            case (Key.Tab, ctrlShift): ActivateNeighbour(-1); break;
            case (Key.N, ctrlShift): _host.CreateNewWindow(); break;
            case (Key.Left, ModifierKeys.Alt): return MoveToPane(Direction.Left);
            case (Key.Right, ModifierKeys.Alt): return MoveToPane(Direction.Right);
            case (Key.Up, ModifierKeys.Alt): return MoveToPane(Direction.Up);
            case (Key.Down, ModifierKeys.Alt): return MoveToPane(Direction.Down);
            default: return false;
        }
        DebugLog.LogEvent(nameof(KeyboardShortcutService), "Shortcut", $"{modifiers}+{key}");
        return true;
    }

    /// <summary>
    /// Wraps around at both ends; with nothing active it goes to the first item.
    /// </summary>
    private void ActivateNeighbour(int step)
    {
        var items = _tabManager.GetTabBarItems();
        if (items.Count == 0) return;

        var current = (object?)_tabManager.ActiveTab ?? _tabManager.ActiveSplit;
        var index = current == null ? -1 : items.IndexOf(current);
        var next = index < 0 ? items[0] : items[(index + step + items.Count) % items.Count];
        if (next is TerminalTab tab) _host.ActivateTab(tab);
        else if (next is SplitContainer split) _host.ActivateSplit(split);
    }

    private bool MoveToPane(Direction direction)
    {
        var split = _host.SplitView.Container;
        if (_host.SplitView.Visibility != Visibility.Visible || split == null) return false;
        split.NavigatePane(direction);
        _host.SplitView.FocusActivePane();
        return true;
    }
}

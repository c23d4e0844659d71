using System.Windows;
using CyvaNor.Terminal;

namespace CyvaNor.Services;

/// <summary>
/// Host interface for keyboard shortcut service callbacks.
/// </summary>
public interface IKeyboardShortcutHost
{
    /// <summary>
    /// Shortcuts can act on both the split host and the single terminal view, so the host must
    /// expose both.
    /// </summary>
    SplitPaneHost SplitView { get; }
    TerminalControl TerminalView { get; }
    void CreateNewWindow();
    void CreateNewTab();
    void CloseActiveTab();
    void ActivateTab(TerminalTab tab);
    void ActivateSplit(SplitContainer split);
}

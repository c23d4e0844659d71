using System.Windows;
using CyvaNor.Community;
using CyvaNor.Snippets;
using CyvaNor.Terminal;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The sidebar's History, Snippets and Community tabs: what they insert goes to the terminal
/// shown, or in a split to its active pane.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The split whose active pane the History tab follows, while a split is shown.
    /// </summary>
    private SplitContainer? _historySplit;

    /// <summary>
    /// Hands the panels their managers and joins their requests; called once by the constructor.
    /// </summary>
    private void InitializeSidebar()
    {
        HistoryPanel.Initialize(_historyManager, Settings, App.SaveSettings);
        HistoryPanel.InsertRequested += text => InsertIntoActiveTerminal(text);
        SnippetsPanel.Initialize(App.SnippetManager, Settings, App.SaveSettings);
        SnippetsPanel.InsertRequested += snippet =>
            InsertIntoActiveTerminal(snippet.Command, snippet.AutoSubmit, snippet.SimulateTyping, snippet.TypingDelayMs);
        CommunityPanel.SnippetAddRequested += AddCommunitySnippet;
        // Closing the last tab shows the home screen without activating a tab.
        _tabManager.TabRemoved += _ => Later(RefreshHistoryPanel);
    }

    /// <summary>
    /// Shows the output history of the tab shown: in a split, that of its active pane, followed
    /// as the active pane changes.
    /// </summary>
    private void RefreshHistoryPanel()
    {
        var split = SplitView.Visibility == Visibility.Visible ? SplitView.Container : null;
        if (split != _historySplit)
        {
            if (_historySplit != null) _historySplit.ActivePaneChanged -= RefreshHistoryPanel;
            _historySplit = split;
            if (split != null) split.ActivePaneChanged += RefreshHistoryPanel;
        }
        HistoryPanel.ShowTab(split != null ? SplitView.ActivePane?.Pane?.Tab : TerminalView.Tab);
    }

    private void InsertIntoActiveTerminal(string text, bool autoSubmit = false, bool simulateTyping = false, int typingDelayMs = 2)
    {
        if (SplitView.Visibility == Visibility.Visible)
            SplitView.ActivePane?.InsertSnippet(text, autoSubmit, simulateTyping, typingDelayMs);
        else if (TerminalView.Visibility == Visibility.Visible)
            TerminalView.InsertSnippet(text, autoSubmit, simulateTyping, typingDelayMs);
    }

    /// <summary>
    /// Adds a community snippet to the library. A name already taken by another command gets a
    /// number, since the name is the library's key; the same name and command is already there.
    /// </summary>
    private void AddCommunitySnippet(CommunitySnippet community)
    {
        var library = App.SnippetManager;
        if (library.GetByName(community.Name) is { } same && same.Command == community.Command)
        {
            MessageBox.Show($"'{same.Name}' is already in your snippets.", "Add Snippet", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var name = community.Name;
        for (var i = 2; library.GetByName(name) != null; i++)
            name = $"{community.Name} ({i})";

        library.Add(new Snippet
        {
            Name = name,
            Command = community.Command,
            Description = community.Description,
            Category = string.IsNullOrWhiteSpace(community.Category) ? "General" : community.Category,
            Tags = community.Tags?.ToList() ?? new(),
            AllowPopupEditing = community.AllowPopupEditing,
            AutoSubmit = community.AutoSubmit,
            SimulateTyping = community.SimulateTyping,
            TypingDelayMs = community.TypingDelayMs
        });
        DebugLog.LogEvent("MainWindow", "CommunitySnippetAdded", $"id={community.Id}, name={name}");
        MessageBox.Show($"'{name}' was added to your snippets.", "Add Snippet", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

/*
 * Plain data holders for tab layout: the active tab and item ids, each tab's title, working
 * directory and shell, and a separate string list for the tab bar order.
 */
using System.Collections.Generic;

namespace CyvaNor.Terminal;

internal class TabManagerState
{
    public string ActiveTabId
    {
        get;
        set;
    }

    public string ActiveItemId
    {
        get;
        set;
    }

    public List<TabState> Tabs { get; set; } = new();
    public List<string> TabBarOrder { get; set; } = new();
}

internal class TabState
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public bool IsManuallyNamed { get; set; }
    /// <summary>
    /// Unlike the other strings here, Shell has no initializer, so it stays null until it is set.
    /// </summary>
    public string Shell { get; set; }
}

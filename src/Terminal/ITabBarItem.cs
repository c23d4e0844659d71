namespace CyvaNor.Terminal;

/// <summary>
/// Generic interface for tab bar items.
/// </summary>
public interface ITabBarItem
{
    /// <summary>
    /// Id identifies the item; Title is the text shown on the tab.
    /// </summary>
    string Id { get; }
    string Title { get; }
}

namespace CyvaNor.History;

/// <summary>
/// One command typed into a tab, as the history popup lists it.
/// </summary>
public class SharedHistoryEntry
{
    public string TabId { get; init; } = string.Empty;
    public string TabTitle { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;

    /// <summary>
    /// Local time the command was entered.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>
    /// The list text: commands longer than 60 characters show their first 57 plus "...".
    /// </summary>
    public string DisplayCommand => Command.Length <= 60 ? Command : Command[..57] + "...";
}

using CyvaNor.Snippets;

namespace CyvaNor.Sync;

/// <summary>
/// The wire form of a snippet in sync pushes and pulls: a Snippet with its own JSON names. A
/// snippet deleted on one side travels by name with IsDeleted ("deleted") set.
/// </summary>
public class PushSnippet : Snippet
{
    /// <summary>The wire form of a library snippet or of a pending delete (IsDeleted).</summary>
    public static PushSnippet From(Snippet snippet) => new()
    {
        Name = snippet.Name,
        Command = snippet.Command,
        Category = snippet.Category,
        Description = snippet.Description,
        Tags = snippet.Tags.ToList(),
        Order = snippet.Order,
        AutoSubmit = snippet.AutoSubmit,
        SimulateTyping = snippet.SimulateTyping,
        TypingDelayMs = snippet.TypingDelayMs,
        AllowPopupEditing = snippet.AllowPopupEditing,
        IsDeleted = snippet.IsDeleted
    };

    /// <summary>A library snippet with these fields.</summary>
    public Snippet ToSnippet() => new()
    {
        Name = Name,
        Command = Command,
        Category = Category,
        Description = Description,
        Tags = Tags.ToList(),
        Order = Order,
        AutoSubmit = AutoSubmit,
        SimulateTyping = SimulateTyping,
        TypingDelayMs = TypingDelayMs,
        AllowPopupEditing = AllowPopupEditing
    };

    /// <summary>Whether the library snippet already holds these fields.</summary>
    public bool Matches(Snippet snippet) =>
        Name == snippet.Name && Command == snippet.Command && Category == snippet.Category
        && Description == snippet.Description && Tags.SequenceEqual(snippet.Tags) && Order == snippet.Order
        && AutoSubmit == snippet.AutoSubmit && SimulateTyping == snippet.SimulateTyping
        && TypingDelayMs == snippet.TypingDelayMs && AllowPopupEditing == snippet.AllowPopupEditing;
}

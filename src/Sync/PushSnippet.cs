using System.Text.Json.Serialization;
using CyvaNor.Snippets;

namespace CyvaNor.Sync;

/// <summary>
/// The wire form of a snippet in sync pushes and pulls (camelCase). A snippet deleted on one side
/// travels by name with Deleted set.
/// </summary>
public class PushSnippet
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("autoSubmit")]
    public bool AutoSubmit { get; set; }

    [JsonPropertyName("simulateTyping")]
    public bool SimulateTyping { get; set; }

    [JsonPropertyName("typingDelayMs")]
    public int TypingDelayMs { get; set; } = 2;

    [JsonPropertyName("allowPopupEditing")]
    public bool AllowPopupEditing { get; set; }

    [JsonPropertyName("deleted")]
    public bool Deleted { get; set; }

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
        Deleted = snippet.IsDeleted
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

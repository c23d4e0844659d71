using System.Collections.Generic;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace CyvaNor.Snippets;

/// <summary>
/// A command saved in the snippet library. The name is the key: layouts, lookups and pending
/// deletes refer to a snippet by its name.
/// </summary>
public class Snippet
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; } = "General";

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Position inside its category, 0 first. Not exported: an import appends in file order.
    /// </summary>
    [JsonPropertyName("order")]
    [YamlIgnore]
    public int Order { get; set; }

    [JsonPropertyName("allowPopupEditing")]
    public bool AllowPopupEditing { get; set; }

    [JsonPropertyName("autoSubmit")]
    public bool AutoSubmit { get; set; }

    [JsonPropertyName("simulateTyping")]
    public bool SimulateTyping { get; set; }

    /// <summary>
    /// Delay between typed characters when SimulateTyping is on; 2 ms as in the terminal.
    /// </summary>
    [JsonPropertyName("typingDelayMs")]
    public int TypingDelayMs { get; set; } = 2;

    /// <summary>
    /// True only on the entries for pending deletes (name only) that GetAllSnippets hands to sync.
    /// </summary>
    [JsonPropertyName("deleted")]
    [YamlIgnore]
    public bool IsDeleted { get; set; }
}

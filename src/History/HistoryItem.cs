using System;
using System.Text.Json.Serialization;

namespace CyvaNor.History;

/// <summary>
/// Represents a history/clipboard item that can be pinned or saved.
/// </summary>
public class HistoryItem
{
    /// <summary>
    /// A new GUID is assigned on construction. Deserialization overwrites it when the JSON carries
    /// an id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Local time, which TimeAgo compares against DateTime.Now.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.Now;

    [JsonPropertyName("tabId")]
    public string? TabId { get; set; }

    [JsonPropertyName("tabTitle")]
    public string? TabTitle { get; set; }

    [JsonPropertyName("isPinned")]
    public bool IsPinned { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Gets either the label or a truncated version of the text for display.
    /// </summary>
    [JsonIgnore]
    public string DisplayText
    {
        get
        {
            if (!string.IsNullOrEmpty(Label))
                return Label;

            // Example: a 150-character text shows its first 100 characters plus "...", 103 in all.
            // A non-empty Label always wins over the text.
            const int maxLength = 100;
            if (Text.Length <= maxLength)
                return Text;

            return Text[..maxLength] + "...";
        }
    }

    /// <summary>
    /// Gets a human-readable timestamp.
    /// </summary>
    [JsonIgnore]
    public string TimeAgo
    {
        get
        {
            // Example: 90 minutes gives "1h ago" and 59.9 minutes gives "59m ago". A day or more
            // shows the date in the current culture.
            var diff = DateTime.Now - Timestamp;

            if (diff.TotalMinutes < 1) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            return Timestamp.ToString("MMM d");
        }
    }

    public HistoryItem()
    {
    }

    public HistoryItem(string text, string? tabId = null, string? tabTitle = null)
    {
        Text = text;
        TabId = tabId;
        TabTitle = tabTitle;
    }

    /// <summary>
    /// Creates an unpinned copy of this item with a new id and timestamp.
    /// </summary>
    public HistoryItem Clone()
    {
        // The copy is unpinned, so Pin accepts it even when the source item is pinned.
        return new HistoryItem
        {
            Id = Guid.NewGuid().ToString(),
            Text = Text,
            Timestamp = DateTime.Now,
            TabId = TabId,
            TabTitle = TabTitle,
            IsPinned = false,
            Label = Label
        };
    }
}

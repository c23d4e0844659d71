/*
 * Holds one shared snippet as read from JSON, where the JsonPropertyName attributes map the
 * snake_case keys onto these properties. Three JsonIgnore properties compute display forms of the
 * score, the tags and the command for the card.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyvaNor.Community
{
    /// <summary>
    /// Represents a community snippet shared by users.
    /// </summary>
    public class CommunitySnippet
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("command")]
        public string Command { get; set; } = "";

        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Defaults to "General" when the JSON omits the key.
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; set; } = "General";

        [JsonPropertyName("tags")]
        public List<string> Tags { get; set; }

        [JsonPropertyName("author_nickname")]
        public string AuthorNickname { get; set; } = "";

        [JsonPropertyName("upvotes")]
        public int Upvotes { get; set; }

        [JsonPropertyName("downvotes")]
        public int Downvotes { get; set; }

        [JsonPropertyName("download_count")]
        public int DownloadCount { get; set; }

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; }

        /// <summary>
        /// The panel and the card compare this with "upvote" and "downvote"; any other value,
        /// including null, counts as no vote.
        /// </summary>
        [JsonPropertyName("user_vote")]
        public string UserVote { get; set; }

        [JsonPropertyName("allow_popup_editing")]
        public bool AllowPopupEditing { get; set; }

        [JsonPropertyName("auto_submit")]
        public bool AutoSubmit { get; set; }

        [JsonPropertyName("simulate_typing")]
        public bool SimulateTyping { get; set; }

        [JsonPropertyName("typing_delay_ms")]
        public int TypingDelayMs { get; set; }

        /// <summary>
        /// Net score (upvotes - downvotes).
        /// </summary>
        [JsonIgnore]
        public int Score => Upvotes - Downvotes;

        /// <summary>
        /// Tags displayed as comma-separated string.
        /// </summary>
        [JsonIgnore]
        public string TagsDisplay => Tags != null && Tags.Count > 0 ? string.Join(", ", Tags) : "";

        /// <summary>
        /// Command preview (first line, truncated to 60 chars).
        /// </summary>
        [JsonIgnore]
        public string CommandPreview
        {
            get
            {
                if (string.IsNullOrEmpty(Command)) return "";
                // Only '\n' splits lines, so with CRLF text the first line keeps its trailing
                // '\r'.
                var firstLine = Command.Split('\n')[0];
                // Example: a 75-character first line becomes its first 57 characters plus "...",
                // 60 in all; a line of exactly 60 characters is kept whole.
                return firstLine.Length > 60 ? firstLine.Substring(0, 57) + "..." : firstLine;
            }
        }
    }
}

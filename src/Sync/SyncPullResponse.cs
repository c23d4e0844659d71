using System.Text.Json.Serialization;
using CyvaNor.Api;

namespace CyvaNor.Sync;

/// <summary>
/// One page of /sync/pull.php: the snippets changed since the version sent (deleted ones marked),
/// the account's category order and version.
/// </summary>
public class SyncPullResponse : INoncedResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("snippets")]
    public List<PushSnippet> Snippets { get; set; } = new();

    [JsonPropertyName("categoryOrder")]
    public List<string> CategoryOrder { get; set; } = new();

    /// <summary>All changed snippets, over every page.</summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>More pages follow this one.</summary>
    [JsonPropertyName("hasMore")]
    public bool HasMore { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

using System.Text.Json.Serialization;
using CyvaNor.Api;

namespace CyvaNor.Sync;

/// <summary>
/// Answer of /sync/check.php: the account's sync version (camelCase, like the request).
/// </summary>
public class SyncCheckResponse : INoncedResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>The account's current version on the server.</summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }

    /// <summary>Whether the server has changes beyond the version sent.</summary>
    [JsonPropertyName("hasChanges")]
    public bool HasChanges { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

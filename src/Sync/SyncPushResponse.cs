using System.Text.Json.Serialization;
using CyvaNor.Api;

namespace CyvaNor.Sync;

/// <summary>
/// Answer of /sync/push.php: the account's new version, or a conflict when the base version sent
/// is no longer the server's.
/// </summary>
public class SyncPushResponse : INoncedResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("conflict")]
    public bool Conflict { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

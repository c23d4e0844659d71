using System.Text.Json.Serialization;

namespace CyvaNor.Updates;

/// <summary>
/// Answer of the update-check endpoint (snake_case, like the request). UpdateManager checks its
/// nonce and signature itself.
/// </summary>
public class UpdateCheckResponse
{
    /// <summary>"up_to_date", "update_available" or "error"; anything else is reported as an error.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>Whether the licence or subscription covers the latest version.</summary>
    [JsonPropertyName("entitled")]
    public bool? Entitled { get; set; }

    [JsonPropertyName("current_version")]
    public string? CurrentVersion { get; set; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("file_size")]
    public long FileSize { get; set; }

    /// <summary>Lowercase hex SHA-256 of the installer.</summary>
    [JsonPropertyName("file_hash")]
    public string? FileHash { get; set; }

    /// <summary>Signature over the file_hash string.</summary>
    [JsonPropertyName("installer_signature")]
    public string? InstallerSignature { get; set; }

    /// <summary>When the update entitlement ended (ISO 8601).</summary>
    [JsonPropertyName("update_expires_at")]
    public string? UpdateExpiresAt { get; set; }

    [JsonPropertyName("renew_url")]
    public string? RenewUrl { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

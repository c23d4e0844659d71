// CyvaNor.Auth - Data Models for Authentication and Subscription

using System;
using System.Text.Json.Serialization;

namespace CyvaNor.Auth;

/// <summary>
/// User information returned from auth endpoints
/// </summary>
public class UserInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("email_verified")]
    public bool EmailVerified { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }
}

/// <summary>
/// Subscription information with feature flags
/// </summary>
public class SubscriptionInfo
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "none";

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("expires")]
    public string? Expires { get; set; }

    [JsonPropertyName("cancel_at_period_end")]
    public bool CancelAtPeriodEnd { get; set; }

    /// <summary>
    /// This defaults to 1 when the server omits the field.
    /// </summary>
    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; } = 1;

    [JsonPropertyName("cloud_sync")]
    public bool CloudSync { get; set; }

    /// <summary>
    /// The match is exact and case-sensitive. Any other status value is inactive.
    /// </summary>
    public bool IsActive => Status == "active" || Status == "trialing";
}

/// <summary>
/// Stored authentication state including refresh token
/// </summary>
public class AuthState
{
    /// <summary>
    /// These camelCase names define the saved file format. Renaming them makes existing files load
    /// with null fields, which reads as signed out.
    /// </summary>
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("userEmail")]
    public string? UserEmail { get; set; }

    [JsonPropertyName("userId")]
    public int UserId { get; set; }

    /// <summary>
    /// Set from DateTime.UtcNow, so the value is in UTC.
    /// </summary>
    [JsonPropertyName("lastLogin")]
    public DateTime? LastLogin { get; set; }
}

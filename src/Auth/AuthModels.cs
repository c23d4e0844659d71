// CyvaNor.Auth - Data Models for Authentication and Subscription

using System;
using System.Text.Json.Serialization;
using CyvaNor.Api;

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

/// <summary>
/// Generic reply of the auth and device endpoints (verify, reset, resend, logout)
/// </summary>
public class AuthResponse : INoncedResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

/// <summary>
/// Reply of register.php: tokens, user and subscription
/// </summary>
public class RegisterResponse : AuthResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Lifetime of the access token in seconds.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("user")]
    public UserInfo? User { get; set; }

    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; set; }
}

/// <summary>
/// Reply of login.php; Error "max_devices" means the device limit was reached
/// </summary>
public class LoginResponse : RegisterResponse
{
}

/// <summary>
/// Reply of refresh.php; the refresh token is rotated on every call
/// </summary>
public class RefreshResponse : RegisterResponse
{
}

/// <summary>
/// Reply of me.php: current user and subscription
/// </summary>
public class MeResponse : AuthResponse
{
    [JsonPropertyName("user")]
    public UserInfo? User { get; set; }

    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; set; }
}

/// <summary>
/// A device signed in to the account
/// </summary>
public class DeviceInfo
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("last_seen")]
    public string? LastSeen { get; set; }
}

/// <summary>
/// Reply of devices/list.php
/// </summary>
public class DeviceListResponse : AuthResponse
{
    [JsonPropertyName("device_count")]
    public int DeviceCount { get; set; }

    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    [JsonPropertyName("devices")]
    public List<DeviceInfo> Devices { get; set; } = new();
}

/// <summary>
/// The device list carried by a login refused for the device limit
/// </summary>
public class MaxDevicesResponse
{
    [JsonPropertyName("active_devices")]
    public List<DeviceInfo>? ActiveDevices { get; set; }
}

/// <summary>
/// Reply of payment/create-subscription.php (plain, unsigned)
/// </summary>
public class SubscriptionCheckoutResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("checkout_url")]
    public string? CheckoutUrl { get; set; }
}

/// <summary>
/// Reply of payment/create-portal.php (plain, unsigned)
/// </summary>
public class CustomerPortalResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("portal_url")]
    public string? PortalUrl { get; set; }
}

/// <summary>
/// Outcome of AuthManager.LoginAsync
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool MaxDevicesReached { get; set; }
    public List<DeviceInfo>? ActiveDevices { get; set; }
}

/// <summary>
/// Outcome of AuthManager.RegisterAsync
/// </summary>
public class RegisterResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool EmailSent { get; set; }
}

using System.Text.Json.Serialization;
using CyvaNor.Api;
using CyvaNor.Auth;

namespace CyvaNor.Licensing;

/// <summary>
/// The outcome of a licence or trial check, built only through its factories.
/// </summary>
public class LicenseStatus
{
    public LicenseStatusType Type { get; private init; }

    /// <summary>The text of an Error status.</summary>
    public string? Message { get; private init; }

    public string? LicenseKey { get; private init; }

    public int DaysRemaining { get; private init; }

    public DateTime? TrialExpires { get; private init; }

    public SubscriptionInfo? Subscription { get; private init; }

    /// <summary>
    /// True for a licence, an active subscription or a running trial; any other status sends the
    /// user to activation.
    /// </summary>
    public bool AllowsUse => Type is LicenseStatusType.Licensed or LicenseStatusType.SubscriptionActive or LicenseStatusType.Trial;

    public static LicenseStatus Licensed(string licenseKey) =>
        new() { Type = LicenseStatusType.Licensed, LicenseKey = licenseKey };

    public static LicenseStatus SubscriptionActive(SubscriptionInfo? subscription) =>
        new() { Type = LicenseStatusType.SubscriptionActive, Subscription = subscription };

    public static LicenseStatus Trial(int daysRemaining, DateTime trialExpires) =>
        new() { Type = LicenseStatusType.Trial, DaysRemaining = daysRemaining, TrialExpires = trialExpires };

    public static LicenseStatus TrialExpired() => new() { Type = LicenseStatusType.TrialExpired };

    public static LicenseStatus LicenseRequired() => new() { Type = LicenseStatusType.LicenseRequired };

    public static LicenseStatus NoInternet() => new() { Type = LicenseStatusType.NoInternet };

    public static LicenseStatus Error(string message) =>
        new() { Type = LicenseStatusType.Error, Message = message };
}

/// <summary>
/// The outcome of a licence key activation.
/// </summary>
public class ActivationResult
{
    public bool Success { get; private init; }

    public string? ErrorMessage { get; private init; }

    public static ActivationResult Failed(string errorMessage) => new() { ErrorMessage = errorMessage };

    public static ActivationResult Succeeded(ActivationResponse response) => new() { Success = true };
}

/// <summary>
/// The licence saved on this machine (license.dat, DPAPI-encrypted JSON). The signature is the
/// vendor's over "LicenseKey|MachineId|ActivatedAt".
/// </summary>
public class LocalLicense
{
    public string LicenseKey { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string ActivatedAt { get; set; } = "";
    public string? Signature { get; set; }
}

/// <summary>
/// Reply of license/check-trial.php: "licensed", "trial_active", "trial_expired" or
/// "license_required".
/// </summary>
public class TrialCheckResponse : INoncedResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("days_remaining")]
    public int DaysRemaining { get; set; }

    /// <summary>ISO 8601 date.</summary>
    [JsonPropertyName("trial_expires")]
    public string? TrialExpires { get; set; }

    [JsonPropertyName("license_key")]
    public string? LicenseKey { get; set; }

    [JsonPropertyName("activated_at")]
    public string? ActivatedAt { get; set; }

    [JsonPropertyName("local_signature")]
    public string? LocalSignature { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

/// <summary>
/// Reply of license/activate.php: "activated", "already_activated", "invalid_key", "revoked" or
/// "max_activations".
/// </summary>
public class ActivationResponse : INoncedResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    /// <summary>The machine id the server bound the licence to: the fingerprint sent.</summary>
    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = "";

    [JsonPropertyName("activated_at")]
    public string? ActivatedAt { get; set; }

    [JsonPropertyName("local_signature")]
    public string? LocalSignature { get; set; }

    /// <summary>The answer's own signature (the envelope field checked by SignatureVerifier).</summary>
    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    [JsonPropertyName("max_activations")]
    public int MaxActivations { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

/// <summary>
/// Reply of license/deactivate.php: "deactivated", "not_activated" or "invalid_key".
/// </summary>
public class DeactivationResponse : INoncedResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
}

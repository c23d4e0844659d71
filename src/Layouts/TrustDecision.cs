namespace CyvaNor.Layouts;

/// <summary>
/// Security trust decisions for popup actions
/// </summary>
public enum TrustDecision
{
    /// <summary>
    /// Deny has value 0, so an unset TrustDecision reads as Deny.
    /// </summary>
    Deny,
    AllowOnce,
    AlwaysAllow
}

/// <summary>
/// Result of trust evaluation
/// </summary>
public enum TrustStatus
{
    NotTrusted,     // No trust record exists
    Trusted,        // Trust record exists and hash matches
    HashChanged     // Trust record exists but hash doesn't match (tamper)
}

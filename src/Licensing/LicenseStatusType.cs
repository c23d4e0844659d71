namespace CyvaNor.Licensing
{
    /// <summary>
    /// Members are numbered by position, so reordering them changes their underlying integer values
    /// wherever those are stored or compared.
    /// </summary>
    public enum LicenseStatusType
    {
        Licensed,        // Verified perpetual license
        SubscriptionActive,  // Verified subscription
        Trial,           // Active trial
        TrialExpired,    // Trial has ended
        LicenseRequired, // No valid license
        NoInternet,      // Cannot verify online
        InvalidSignature, // License verification failed
        Error            // Unexpected error
    }

}

namespace CyvaNor.Community;

/// <summary>
/// Community sort options
/// </summary>
public enum CommunitySortOption
{
    /// <summary>
    /// Upvotes has value 0, so it is the default sort.
    /// </summary>
    Upvotes,
    Newest,
    Downloads
}

/// <summary>
/// Report reasons
/// </summary>
public enum ReportReason
{
    Spam,
    Malicious,
    Offensive,
    Copyright,
    Other
}

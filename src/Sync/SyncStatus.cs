namespace CyvaNor.Sync;

/// <summary>
/// Status of WebDAV sync operation.
/// </summary>
public enum SyncStatus
{
    /// <summary>
    /// Idle, no sync in progress.
    /// </summary>
    Idle,

    /// <summary>
    /// Checking for updates.
    /// </summary>
    Checking,

    /// <summary>
    /// Pulling and merging.
    /// </summary>
    Pulling,

    /// <summary>
    /// Pushing changes.
    /// </summary>
    Pushing,

    /// <summary>
    /// Merging with remote.
    /// </summary>
    Merging,

    /// <summary>
    /// Sync error occurred.
    /// </summary>
    Error
}

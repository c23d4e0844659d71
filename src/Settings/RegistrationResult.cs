namespace CyvaNor.Settings;

/// <summary>
/// Result of a custom command string registration attempt.
/// </summary>
public enum RegistrationResult
{
    /// <summary>
    /// The custom command string was successfully registered.
    /// </summary>
    Success,

    /// <summary>
    /// A custom command string already exists in the PATH.
    /// </summary>
    AlreadyExists,

    /// <summary>
    /// Access denied when trying to modify PATH.
    /// </summary>
    AccessDenied,

    /// <summary>
    /// The launcher executable was not found.
    /// </summary>
    LauncherNotFound,

    /// <summary>
    /// Failed to modify PATH due to an unexpected error.
    /// </summary>
    Failed
}

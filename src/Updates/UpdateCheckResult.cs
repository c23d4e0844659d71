namespace CyvaNor.Updates;

/// <summary>
/// Outcome of an update check, built only through the factories below.
/// </summary>
public class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; private init; }
    public string? CurrentVersion { get; private init; }
    public string? LatestVersion { get; private init; }
    public string? DownloadUrl { get; private init; }
    public string? ReleaseNotes { get; private init; }
    public long FileSize { get; private init; }
    public string? FileHash { get; private init; }
    public string? InstallerSignature { get; private init; }

    /// <summary>Where the user renews update access (UpdatesExpired).</summary>
    public string? RenewUrl { get; private init; }

    /// <summary>When update access ended (UpdatesExpired).</summary>
    public DateTime? ExpiredAt { get; private init; }

    /// <summary>The server's reason for UpdatesExpired.</summary>
    public string? Reason { get; private init; }

    /// <summary>Set for Error.</summary>
    public string? ErrorMessage { get; private init; }

    public static UpdateCheckResult UpToDate(string currentVersion) =>
        new() { Status = UpdateCheckStatus.UpToDate, CurrentVersion = currentVersion, LatestVersion = currentVersion };

    public static UpdateCheckResult UpdateAvailable(string currentVersion, string latestVersion, string downloadUrl,
        string? releaseNotes, long fileSize, string? fileHash, string? installerSignature) =>
        new()
        {
            Status = UpdateCheckStatus.UpdateAvailable,
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion,
            DownloadUrl = downloadUrl,
            ReleaseNotes = releaseNotes,
            FileSize = fileSize,
            FileHash = fileHash,
            InstallerSignature = installerSignature
        };

    public static UpdateCheckResult UpdatesExpired(string currentVersion, string latestVersion, string? releaseNotes,
        string? renewUrl, DateTime? expiredAt, string? reason) =>
        new()
        {
            Status = UpdateCheckStatus.UpdatesExpired,
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion,
            ReleaseNotes = releaseNotes,
            RenewUrl = renewUrl,
            ExpiredAt = expiredAt,
            Reason = reason
        };

    public static UpdateCheckResult Error(string message) =>
        new() { Status = UpdateCheckStatus.Error, ErrorMessage = message };

    public static UpdateCheckResult NoInternet() =>
        new() { Status = UpdateCheckStatus.NoInternet, ErrorMessage = "No internet connection" };
}

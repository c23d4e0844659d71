/*
 * Checks a remote JSON endpoint for a newer release, downloads and verifies the installer, and
 * starts it before shutting the application down, so callers normally go check, then download,
 * then launch. A check posts the local version and optional credentials with a fresh nonce,
 * rejects replies whose nonce or signature fails, records the check in a JSON settings file and
 * maps the reply's status string to an UpdateCheckResult, raising UpdateAvailable for available or
 * expired updates. A download streams into a temporary file, renames it, then compares its SHA-256
 * with the expected hash and, when given, checks the installer signature. Settings are reloaded
 * from disk before each write, and all instances share one static HttpClient whose time limits
 * come from cancellation tokens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor.Updates
{
    /// <summary>
    /// Manages checking for application updates.
    /// Uses JSON-based API and signature verification.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        private const string LOG_CLASS = "UpdateManager";
        // CYVANOR_API_URL, when set, replaces the "https://<host>/manager/api" base.
        private static readonly string UpdateCheckUrl =
            (Environment.GetEnvironmentVariable("CYVANOR_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://app-updates.example/manager/api")
            + "/update/check.php";

        // Shared HttpClient instance to prevent connection pool exhaustion
        // HttpClient is thread-safe and designed to be shared across requests
        private static readonly HttpClient SharedHttpClient = new()
        {
            Timeout = Timeout.InfiniteTimeSpan // Use CancellationToken for timeouts instead
        };

        /// <summary>
        /// Fired when an update is detected (available or expired).
        /// </summary>
        public event EventHandler<UpdateCheckResult>? UpdateAvailable;

        /// <summary>
        /// Fixed at construction from AppPaths; LoadSettings and SaveSettings both read and write
        /// this one file.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// In-memory copy of the settings file, replaced from disk by LoadSettings before each
        /// change; ShouldCheckForUpdates and IsUpdateDismissed read this copy without reloading, so
        /// it can lag behind the file.
        /// </summary>
        private UpdateSettings _settings;
        /// <summary>
        /// Only Dispose reads this flag; no other member checks it.
        /// </summary>
        private bool _disposed;

        // Timeouts
        private static readonly TimeSpan UpdateCheckTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Bounds the whole installer download, combined with the caller's token in
        /// DownloadInstallerAsync; the update check itself is bounded by the 10-second
        /// UpdateCheckTimeout.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

        public UpdateManager()
        {
            DebugLog.LogMethodEntry(LOG_CLASS, "Constructor", "");

            _settingsPath = AppPaths.UpdateSettingsPath;
            // Never null: LoadSettings falls back to a default UpdateSettings when the file is
            // missing, unreadable or deserializes to null.
            _settings = LoadSettings();
            DebugLog.LogMethodExit(LOG_CLASS, "Constructor", "");
        }

        /// <summary>
        /// Gets the current application version.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                var fullVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (fullVersion == null) return "0.0.0";
                // Return only Major.Minor.Build to match API format (0.6.26)
                // AssemblyVersion is 0.6.26.0 but API uses 0.6.26
                return $"{fullVersion.Major}.{fullVersion.Minor}.{fullVersion.Build}";
            }
        }

        /// <summary>
        /// Checks if enough time has passed since last check to warrant checking again.
        /// </summary>
        public bool ShouldCheckForUpdates()
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(ShouldCheckForUpdates), "");

            // A disabled auto-check wins over everything else, even when no check has ever been
            // recorded.
            if (!_settings.AutoCheckEnabled)
            {
                DebugLog.LogMethodExit(LOG_CLASS, nameof(ShouldCheckForUpdates), "false (auto-check disabled)");
                return false;
            }

            // LastCheckTime is only written after a reply passes the nonce and signature checks,
            // so null here means no accepted reply has been stored yet.
            if (_settings.LastCheckTime == null)
            {
                DebugLog.LogMethodExit(LOG_CLASS, nameof(ShouldCheckForUpdates), "true (never checked)");
                return true;
            }

            // Fractional days since the last UTC check: with CheckIntervalDays 7, a check 3.5 days
            // ago gives 3.5 >= 7, false, while 7.0 days gives true; a LastCheckTime in the future
            // gives negative days and false.
            var daysSinceLastCheck = (DateTime.UtcNow - _settings.LastCheckTime.Value).TotalDays;
            var shouldCheck = daysSinceLastCheck >= _settings.CheckIntervalDays;

            DebugLog.LogState(LOG_CLASS, $"Days since last check: {daysSinceLastCheck:F1}, interval: {_settings.CheckIntervalDays}");
            DebugLog.LogMethodExit(LOG_CLASS, nameof(ShouldCheckForUpdates), shouldCheck.ToString());
            return shouldCheck;
        }

        /// <summary>
        /// Checks for updates via the JSON API.
        /// </summary>
        /// <param name="licenseKey">License key for entitlement check</param>
        /// <param name="machineId">Machine ID for binding</param>
        /// <param name="accessToken">Access token for token-based update check</param>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(
            string? licenseKey = null,
            string? machineId = null,
            string? accessToken = null)
        {
            // Only the presence of the license and token is logged, never their values.
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(CheckForUpdatesAsync), $"hasLicense={licenseKey != null}, hasToken={accessToken != null}");

            try
            {
                // Generate a unique nonce for this request (replay protection)
                var nonce = Guid.NewGuid().ToString();

                // Build request
                var request = new
                {
                    license_key = licenseKey,
                    machine_id = machineId,
                    access_token = accessToken,
                    current_version = CurrentVersion,
                    nonce = nonce
                };

                DebugLog.LogState(LOG_CLASS, $"Current version: {CurrentVersion}");

                // Anonymous property names are serialized as written, so the server receives
                // snake_case keys such as license_key and current_version, with absent credentials
                // written as JSON null.
                var json = JsonSerializer.Serialize(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Use timeout for update check request (10 seconds)
                using var cts = new CancellationTokenSource(UpdateCheckTimeout);

                DebugLog.LogEvent(LOG_CLASS, "HttpRequest", "Sending update check request");

                // Use shared HttpClient to prevent connection pool exhaustion
                // CancellationToken handles request timeouts
                var response = await SharedHttpClient.PostAsync(UpdateCheckUrl, content, cts.Token);
                // The body is read with the same token, so the 10-second budget covers sending,
                // headers and the full body together.
                var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

                DebugLog.LogState(LOG_CLASS, $"Response status: {response.StatusCode}");

                // A non-2xx status returns Error without parsing the body, and the check time is
                // not recorded.
                if (!response.IsSuccessStatusCode)
                {
                    DebugLog.LogWarning(LOG_CLASS, $"HTTP error: {response.StatusCode}");
                    return UpdateCheckResult.Error($"Server returned {response.StatusCode}");
                }

                // Malformed JSON throws here and ends in the general catch below as an Error
                // carrying the exception message.
                var result = JsonSerializer.Deserialize<UpdateCheckResponse>(responseBody);

                if (result == null)
                {
                    DebugLog.LogWarning(LOG_CLASS, "Failed to deserialize response");
                    return UpdateCheckResult.Error("Invalid response from server");
                }

                // Verify nonce matches (replay protection)
                if (result.Nonce != nonce)
                {
                    // Reached when the reply's nonce differs from this request's GUID or is
                    // missing, so an earlier recorded reply cannot satisfy a new check.
                    DebugLog.LogWarning(LOG_CLASS, "Nonce mismatch");
                    return UpdateCheckResult.Error("Invalid response: nonce mismatch");
                }

                // Verify response signature
                if (!VerifyResponseSignature(responseBody))
                {
                    // The signature is checked over the raw body text, parsed again in
                    // VerifyResponseSignature, not over the deserialized object.
                    DebugLog.LogWarning(LOG_CLASS, "Signature verification failed");
                    return UpdateCheckResult.Error("Invalid response signature");
                }

                // Save last check time
                _settings = LoadSettings();
                // The LoadSettings just before this replaces _settings with the file's current
                // contents, so fields such as DismissedVersion written elsewhere survive this
                // save; only LastCheckTime and, when present, LastKnownVersion change.
                _settings.LastCheckTime = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(result.LatestVersion))
                {
                    _settings.LastKnownVersion = result.LatestVersion;
                }
                // Saving happens before ProcessResponse, so even a server "error" status counts as
                // a completed check for ShouldCheckForUpdates; SaveSettings swallows its own
                // failures, so the result is still returned.
                SaveSettings();

                // Process result
                var checkResult = ProcessResponse(result);

                DebugLog.LogEvent(LOG_CLASS, "UpdateCheckComplete", $"Status={checkResult.Status}");
                DebugLog.LogMethodExit(LOG_CLASS, nameof(CheckForUpdatesAsync), checkResult.Status.ToString());

                // Fire event if update is available (user entitled or expired)
                if (checkResult.Status == UpdateCheckStatus.UpdateAvailable ||
                    checkResult.Status == UpdateCheckStatus.UpdatesExpired)
                {
                    // Handlers run synchronously before the result is returned to the caller.
                    UpdateAvailable?.Invoke(this, checkResult);
                }

                return checkResult;
            }
            catch (HttpRequestException ex)
            {
                // Network failures such as an unreachable host are reported as NoInternet rather
                // than Error.
                DebugLog.LogException(ex, "CheckForUpdatesAsync - network error");
                return UpdateCheckResult.NoInternet();
            }
            catch (OperationCanceledException)
            {
                // The only token in play is the 10-second one, so cancellation here is reported as
                // lost connectivity.
                DebugLog.LogWarning(LOG_CLASS, "Update check timed out (10s limit)");
                return UpdateCheckResult.NoInternet();
            }
            catch (Exception ex)
            {
                // Any other failure, including malformed JSON or an expiry date that
                // ProcessResponse cannot parse, becomes Error with the exception message.
                DebugLog.LogException(ex, "CheckForUpdatesAsync");
                return UpdateCheckResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Processes an API response into an UpdateCheckResult.
        /// </summary>
        private UpdateCheckResult ProcessResponse(UpdateCheckResponse response)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(ProcessResponse), $"Status={response.Status}");

            // Status strings are matched exactly and case-sensitively, so "Up_To_Date" falls to
            // the default branch.
            switch (response.Status)
            {
                case "up_to_date":
                    // Reports the local CurrentVersion and ignores any version fields in the
                    // reply.
                    return UpdateCheckResult.UpToDate(CurrentVersion);

                case "update_available":
                    // Check entitlement
                    if (response.Entitled == true)
                    {
                        // Only Entitled == true reaches here; null or false goes to the expired
                        // branch. An empty DownloadUrl fallback makes DownloadInstallerAsync stop
                        // with "No download URL provided".
                        return UpdateCheckResult.UpdateAvailable(
                            currentVersion: response.CurrentVersion ?? CurrentVersion,
                            latestVersion: response.LatestVersion ?? "Unknown",
                            downloadUrl: response.DownloadUrl ?? "",
                            releaseNotes: response.ReleaseNotes,
                            fileSize: response.FileSize,
                            fileHash: response.FileHash,
                            installerSignature: response.InstallerSignature
                        );
                    }
                    else
                    {
                        // User not entitled - updates expired
                        DateTime? expiredAt = null;
                        if (!string.IsNullOrEmpty(response.UpdateExpiresAt))
                        {
                            // DateTime.Parse uses the current culture; a value it cannot read
                            // throws, and CheckForUpdatesAsync's general catch turns that into an
                            // Error result.
                            expiredAt = DateTime.Parse(response.UpdateExpiresAt);
                        }

                        return UpdateCheckResult.UpdatesExpired(
                            currentVersion: response.CurrentVersion ?? CurrentVersion,
                            latestVersion: response.LatestVersion ?? "Unknown",
                            releaseNotes: response.ReleaseNotes,
                            renewUrl: response.RenewUrl,
                            expiredAt: expiredAt,
                            reason: response.Reason
                        );
                    }

                case "error":
                    // At this point the check time has already been saved.
                    return UpdateCheckResult.Error(response.Message ?? "Unknown error");

                default:
                    return UpdateCheckResult.Error($"Unknown status: {response.Status}");
            }
        }

        /// <summary>
        /// Verifies the signature of the response.
        /// </summary>
        private bool VerifyResponseSignature(string responseBody)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(VerifyResponseSignature), "");

            try
            {
                // Parse and verify signature over JSON response
                using var doc = JsonDocument.Parse(responseBody);
                // Whatever SignatureVerifier.Verify returns for the whole root element is the
                // answer; a body that fails to parse lands in the catch below.
                var isValid = SignatureVerifier.Verify(doc.RootElement);

                DebugLog.LogMethodExit(LOG_CLASS, nameof(VerifyResponseSignature), isValid.ToString());
                return isValid;
            }
            catch (Exception ex)
            {
                // Fail closed: treat any unexpected error as signature verification failure
                // This prevents a failure in the verifier from bypassing integrity checks
                DebugLog.LogException(ex, nameof(VerifyResponseSignature));
                return false;
            }
        }

        /// <summary>
        /// Downloads the installer to a temp location.
        /// </summary>
        public async Task<(string? path, string? error)> DownloadInstallerAsync(
            UpdateCheckResult updateInfo,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(DownloadInstallerAsync), $"Version={updateInfo.LatestVersion}");

            // An empty or null URL returns before any disk or network work.
            if (string.IsNullOrEmpty(updateInfo.DownloadUrl))
            {
                DebugLog.LogWarning(LOG_CLASS, "No download URL provided");
                return (null, "No download URL provided");
            }

            try
            {
                // Create temp directory
                var tempDir = Path.Combine(AppPaths.AppDataPath, "Downloads");
                // CreateDirectory does nothing when the folder exists; the cleanup that follows
                // removes earlier installers and leftover .downloading files from it.
                Directory.CreateDirectory(tempDir);

                // Delete old installer files (retry on failure)
                await CleanupOldDownloadsAsync(tempDir);

                // The shared client has no timeout of its own, so DownloadTimeout bounds the download
                using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Cancels when the caller cancels or after 10 minutes, whichever comes first; both
                // end in the OperationCanceledException handler as "Download cancelled".
                downloadCts.CancelAfter(DownloadTimeout);
                // Reassigning the parameter makes every later await here (read, write, flush and
                // delays) honour the combined token.
                cancellationToken = downloadCts.Token;

                // Use shared HttpClient to prevent connection pool exhaustion
                using var response = await SharedHttpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Use .msi extension
                var extension = ".msi";
                DebugLog.LogState(LOG_CLASS, "Using .msi extension for installer");

                // The name joins the version with the first 8 hex digits of a GUID, so version
                // 0.6.27 yields a name ending "-0.6.27-" plus 8 hex digits and ".msi", and repeat
                // downloads of one version don't collide.
                var fileName = $"CyvaNor-{updateInfo.LatestVersion}-{Guid.NewGuid().ToString("N").Substring(0, 8)}{extension}";
                var installerPath = Path.Combine(tempDir, fileName);

                DebugLog.LogState(LOG_CLASS, $"Downloading to: {installerPath}");

                // Download to a temporary file first
                var tempFilePath = installerPath + ".downloading";
                // Content-Length is preferred, then the server's FileSize; when neither gives a
                // positive size no progress is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? updateInfo.FileSize;

                DebugLog.LogState(LOG_CLASS, $"Total size: {totalBytes} bytes");

                // FileShare.Read lets other readers open the partial file while it is written; the
                // 81920-byte buffer matches the read buffer below.
                using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var buffer = new byte[81920];
                    long downloadedBytes = 0;
                    int bytesRead;

                    // ReadAsync returns 0 only at end of stream, which ends the loop.
                    while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                        downloadedBytes += bytesRead;

                        if (totalBytes > 0)
                        {
                            // Progress is a fraction from 0 to 1: 40,960 of 163,840 bytes reports
                            // 0.25.
                            progress?.Report((double)downloadedBytes / totalBytes);
                        }
                    }

                    // Flushed before the streams close so all bytes are on disk before the rename.
                    await fileStream.FlushAsync(cancellationToken);
                }

                DebugLog.LogState(LOG_CLASS, "Download complete, renaming file");

                // Ensure file handles are fully released
                await Task.Delay(100, cancellationToken);

                // Rename to final path with retry logic
                var maxRetries = 5;
                // Up to five rename attempts; an IOException on the first four waits 500, 1000,
                // 1500 then 2000 ms, and on the fifth it is not filtered and reaches the general
                // catch as "Download failed".
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    try
                    {
                        // File.Move without overwrite throws when the target exists, so any file
                        // already there is removed first.
                        if (File.Exists(installerPath))
                        {
                            File.Delete(installerPath);
                        }

                        File.Move(tempFilePath, installerPath);
                        break;
                    }
                    catch (IOException) when (retry < maxRetries - 1)
                    {
                        DebugLog.LogState(LOG_CLASS, $"Rename attempt {retry + 1} failed, retrying...");
                        await Task.Delay(500 * (retry + 1), cancellationToken);
                    }
                }

                // Verify hash if provided
                if (!string.IsNullOrEmpty(updateInfo.FileHash))
                {
                    DebugLog.LogEvent(LOG_CLASS, "HashVerification", "Verifying file hash");
                    // The hash is computed from the renamed file and does not observe the
                    // cancellation token.
                    var computedHash = await ComputeFileHashAsync(installerPath);

                    // Case-insensitive, so an upper-case hex hash from the server matches the
                    // lower-case string ComputeFileHashAsync returns.
                    if (!string.Equals(computedHash, updateInfo.FileHash, StringComparison.OrdinalIgnoreCase))
                    {
                        DebugLog.LogWarning(LOG_CLASS, "Hash mismatch - file may be corrupted");

                        // Delete corrupted file
                        try { File.Delete(installerPath); } catch (Exception ex) { DebugLog.LogException(ex, "DownloadInstallerAsync - failed to delete corrupted installer"); }

                        return (null, "Downloaded file is corrupted (hash mismatch)");
                    }

                    DebugLog.LogState(LOG_CLASS, "Hash verified successfully");

                    // Verify installer signature if provided
                    if (!string.IsNullOrEmpty(updateInfo.InstallerSignature))
                    {
                        // Reached only when a FileHash was supplied and matched.
                        DebugLog.LogEvent(LOG_CLASS, "SignatureVerification", "Verifying installer signature");

                        // The signature is checked against the expected hash string rather than
                        // the file, which has already been shown to match that hash.
                        var signatureValid = SignatureVerifier.VerifyInstallerSignature(
                            updateInfo.FileHash,
                            updateInfo.InstallerSignature);

                        if (!signatureValid)
                        {
                            DebugLog.LogWarning(LOG_CLASS, "Installer signature verification failed");

                            // Delete potentially compromised installer
                            try { File.Delete(installerPath); } catch (Exception ex) { DebugLog.LogException(ex, "DownloadInstallerAsync - failed to delete installer with invalid signature"); }

                            return (null, "Installer signature verification failed. The update may be compromised.");
                        }

                        DebugLog.LogState(LOG_CLASS, "Installer signature verified successfully");
                    }
                    else
                    {
                        // Log warning if no signature provided (backward compat only)
                        DebugLog.LogWarning(LOG_CLASS, "No installer signature provided - skipping signature verification");
                    }
                }

                DebugLog.LogMethodExit(LOG_CLASS, nameof(DownloadInstallerAsync), "success");
                // Success is signalled by a path with a null error; every failure returns a null
                // path with a message.
                return (installerPath, null);
            }
            catch (OperationCanceledException)
            {
                DebugLog.LogWarning(LOG_CLASS, "Download cancelled");
                // Caller cancellation and the 10-minute limit both give this message; a leftover
                // .downloading file is removed by the next download's cleanup.
                return (null, "Download cancelled");
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "DownloadInstallerAsync");
                // Also covers a non-success status thrown by EnsureSuccessStatusCode.
                return (null, $"Download failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Cleans up old download files with retry logic.
        /// </summary>
        private static async Task CleanupOldDownloadsAsync(string tempDir)
        {
            try
            {
                // The pattern matches names beginning with the download prefix, finished
                // installers and .downloading leftovers alike.
                foreach (var file in Directory.GetFiles(tempDir, "CyvaNor-*.*"))
                {
                    var maxRetries = 3;
                    // Up to three tries per file with 200 ms after each IOException; after the
                    // third the file is left in place, and any other exception gives up on that
                    // file at once.
                    for (int i = 0; i < maxRetries; i++)
                    {
                        try
                        {
                            File.Delete(file);
                            break;
                        }
                        catch (IOException)
                        {
                            // This delay takes no token, so cleanup cannot be cancelled.
                            await Task.Delay(200);
                        }
                        catch (Exception ex)
                        {
                            DebugLog.LogException(ex, "CleanupOldDownloadsAsync - failed to delete old file");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { DebugLog.LogException(ex, "CleanupOldDownloadsAsync - failed to enumerate old downloads"); } // Ignore cleanup errors
        }

        /// <summary>
        /// Computes SHA256 hash of a file.
        /// </summary>
        private static async Task<string> ComputeFileHashAsync(string filePath)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = await sha256.ComputeHashAsync(stream);
            // BitConverter yields dash-separated upper-case pairs such as "AB-01"; removing dashes
            // and lowercasing gives "ab01", a 64-character string for SHA-256.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Launches the installer and exits the application.
        /// </summary>
        public void LaunchInstallerAndExit(string installerPath)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(LaunchInstallerAndExit), $"Path={installerPath}");

            try
            {
                // An .msi path runs through msiexec with /passive and /norestart; any other path
                // is run directly with /SILENT. Quoting the path keeps spaces intact.
                ProcessStartInfo psi;
                
                // Check if it's an MSI or EXE
                if (installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                {
                    // MSI installer
                    psi = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        Arguments = $"/i \"{installerPath}\" /passive /norestart",
                        UseShellExecute = true
                    };
                    DebugLog.LogEvent(LOG_CLASS, "LaunchInstaller", $"Starting: msiexec /i \"{installerPath}\" /passive /norestart");
                }
                else
                {
                    // EXE installer (legacy support)
                    psi = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = "/SILENT",
                        UseShellExecute = true
                    };
                    DebugLog.LogEvent(LOG_CLASS, "LaunchInstaller", $"Starting: {installerPath} /SILENT");
                }

                Process.Start(psi);

                DebugLog.LogEvent(LOG_CLASS, "ApplicationExit", "Shutting down for update");
                // Shutdown follows Process.Start immediately, without waiting for the installer.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "LaunchInstallerAndExit");
                // Unlike the other public methods, failures are rethrown after logging, and the
                // application keeps running.
                throw;
            }
        }

        /// <summary>
        /// Dismisses the update prompt for this version.
        /// </summary>
        public void DismissUpdate(string version)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(DismissUpdate), $"Version={version}");
            // Reloaded first so a LastCheckTime saved by a check is not overwritten with an older
            // copy.
            _settings = LoadSettings();
            _settings.DismissedVersion = version;
            SaveSettings();
            DebugLog.LogMethodExit(LOG_CLASS, nameof(DismissUpdate), "");
        }

        /// <summary>
        /// Checks if an update was dismissed for this version.
        /// </summary>
        public bool IsUpdateDismissed(string version)
        {
            // Compares with the in-memory copy using exact string equality, so "0.6.27" and
            // "v0.6.27" differ.
            return _settings.DismissedVersion == version;
        }

        /// <summary>
        /// Opens the browser to the renewal URL.
        /// </summary>
        public static void OpenRenewUrl(string url)
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(OpenRenewUrl), $"URL={url}");
            // The URL is logged before this check; an empty one returns silently.
            if (string.IsNullOrEmpty(url)) return;

            try
            {
                // UseShellExecute hands the string to the shell, which opens an http URL in the
                // default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex) { DebugLog.LogException(ex, "OpenRenewUrl"); }
        }

        private UpdateSettings LoadSettings()
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(LoadSettings), "");
            try
            {
                // A missing file, read error, invalid JSON or a literal null all end with default
                // settings.
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var settings = JsonSerializer.Deserialize<UpdateSettings>(json);
                    if (settings != null)
                    {
                        DebugLog.LogMethodExit(LOG_CLASS, nameof(LoadSettings), "loaded from file");
                        return settings;
                    }
                }
            }
            catch (Exception ex) { DebugLog.LogException(ex, "LoadSettings"); }
            DebugLog.LogMethodExit(LOG_CLASS, nameof(LoadSettings), "default settings");
            return new UpdateSettings();
        }

        private void SaveSettings()
        {
            DebugLog.LogMethodEntry(LOG_CLASS, nameof(SaveSettings), "");
            try
            {
                // The whole settings object is rewritten each time, indented.
                var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
                // Write errors are logged and swallowed, so callers never learn that a save
                // failed.
                File.WriteAllText(_settingsPath, json);
                DebugLog.LogMethodExit(LOG_CLASS, nameof(SaveSettings), "success");
            }
            catch (Exception ex) { DebugLog.LogException(ex, "SaveSettings"); }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Only the flag is set; the static HttpClient stays open for the process, and other
            // members keep working after Dispose.
            _disposed = true;

            // HttpClient is shared across all UpdateManager instances (static)
            // Do NOT dispose the shared instance
        }
    }
}

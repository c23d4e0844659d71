/*
 * Decides whether the program may run by combining a license file stored on this machine with
 * answers from a licensing server, and handles activating and deactivating a key. Each public
 * check loads the stored license through LoadLocalLicense and accepts it only if
 * ValidateLocalLicense finds that its machine id matches MachineFingerprint.Get() and its
 * signature verifies. If that fails, CheckLicenseAsync asks the server, and it maps each status
 * string onto a LicenseStatus. Server confirmation and successful activation write the license
 * back through SaveLocalLicense, which encrypts it with DPAPI for the current Windows user.
 * LoadLocalLicense, SaveLocalLicense and ClearLocalLicense share the _cachedLicense field, so once
 * a license is cached the file is not read again until ClearLocalLicense resets it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Licensing;

/// <summary>
/// Main orchestrator for license management: trial, activation, and verification.
/// </summary>
public class LicenseManager : IDisposable
{
    private const string LOG_CLASS = "LicenseManager";
    /// <summary>
    /// Set once in the constructor from AppPaths.LicensePath, so every load, save and delete on
    /// this instance uses the same file.
    /// </summary>
    private readonly string _licenseFilePath;
    private readonly LicenseApiClient _apiClient;
    /// <summary>
    /// Holds the last license that was loaded or saved. LoadLocalLicense returns it without
    /// touching the disk while it is non-null, and only ClearLocalLicense sets it back to null.
    /// </summary>
    private LocalLicense? _cachedLicense;
    /// <summary>
    /// Guards Dispose so that the API client is disposed once, even if Dispose is called more than
    /// once.
    /// </summary>
    private bool _disposed;

    public LicenseManager()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "Constructor", "");
        _licenseFilePath = AppPaths.LicensePath;
        // The API client is created here, and this class disposes of it in Dispose.
        _apiClient = new LicenseApiClient();
        DebugLog.LogState(LOG_CLASS, "License file path configured");
        DebugLog.LogMethodExit(LOG_CLASS, "Constructor", "");
    }

    /// <summary>
    /// Checks only the local license file without any network calls.
    /// Returns non-null Licensed status if valid local license exists, null otherwise.
    /// Used for fast startup to avoid network delays when user already has a valid license.
    /// </summary>
    public LicenseStatus? CheckLocalLicenseOnly()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "CheckLocalLicenseOnly", "");

        var machineId = MachineFingerprint.Get();
        DebugLog.LogState(LOG_CLASS, "Machine fingerprint retrieved");

        // This path makes no network call. It only reads the file, or returns the cached license
        // if there is one.
        var localLicense = LoadLocalLicense();
        if (localLicense != null && ValidateLocalLicense(localLicense, machineId))
        {
            DebugLog.LogMethodExit(LOG_CLASS, "CheckLocalLicenseOnly", "Licensed (local)");
            return LicenseStatus.Licensed(localLicense.LicenseKey);
        }

        DebugLog.LogMethodExit(LOG_CLASS, "CheckLocalLicenseOnly", "null (no valid local license)");
        // A null result means that no stored license passed validation. It does not mean the user
        // is unlicensed, so callers are expected to follow up with CheckLicenseAsync.
        return null;
    }

    /// <summary>
    /// Checks the current license status (trial, licensed, or expired).
    /// </summary>
    public Task<LicenseStatus> CheckLicenseAsync()
    {
        // This overload passes fastStartup as false to the server trial check.
        return CheckLicenseAsync(false);
    }

    /// <summary>
    /// Checks the current license status (trial, licensed, or expired).
    /// </summary>
    /// <param name="fastStartup">
    /// Forwarded to the server trial check.
    /// </param>
    public async Task<LicenseStatus> CheckLicenseAsync(bool fastStartup)
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "CheckLicenseAsync", $"fastStartup={fastStartup}");

        var machineId = MachineFingerprint.Get();
        DebugLog.LogState(LOG_CLASS, "Machine fingerprint retrieved for license check");

        // First, check local license
        DebugLog.LogEvent(LOG_CLASS, "LocalLicenseCheck", "Checking for valid local license");
        // localLicense is kept even when it fails validation, because the error branch below uses
        // whether it exists at all to choose between Error and NoInternet.
        var localLicense = LoadLocalLicense();
        if (localLicense != null && ValidateLocalLicense(localLicense, machineId))
        {
            DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Licensed (local validation passed)");
            return LicenseStatus.Licensed(localLicense.LicenseKey);
        }

        // Check with server
        DebugLog.LogEvent(LOG_CLASS, "ServerVerification", "Attempting server license check");
        try
        {
            // This point is reached only when the stored license is missing or invalid. Any
            // exception thrown here, or in ParseTrialStatus, goes to the catch block at the end.
            var (response, error) = await _apiClient.CheckTrialAsync(machineId, fastStartup);

            // If a license file exists but failed validation, the result is a generic Error. If no
            // file exists, the result is NoInternet.
            if (error != null)
            {
                DebugLog.LogWarning(LOG_CLASS, $"Server check returned error: {error}");
                // No network - check if we have a local license (even expired)
                if (localLicense != null)
                {
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Error (license file exists but validation failed)");
                    return LicenseStatus.Error("License verification failed. Please check your internet connection.");
                }
                DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "NoInternet");
                return LicenseStatus.NoInternet();
            }

            if (response == null)
            {
                DebugLog.LogWarning(LOG_CLASS, "Server returned null response");
                DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Error (invalid server response)");
                return LicenseStatus.Error("Invalid server response");
            }

            DebugLog.LogEvent(LOG_CLASS, "ServerResponse", $"Status={response.Status}");

            // The switch compares status strings exactly and is case-sensitive. Any value not
            // listed, including a differently cased one, ends up as an Error status.
            switch (response.Status)
            {
                case "licensed":
                    DebugLog.LogState(LOG_CLASS, "Server confirmed licensed status");
                    // Save local license for offline use
                    if (!string.IsNullOrEmpty(response.LocalSignature) &&
                        !string.IsNullOrEmpty(response.ActivatedAt) &&
                        !string.IsNullOrEmpty(response.LicenseKey))
                    {
                        DebugLog.LogEvent(LOG_CLASS, "LocalLicenseSave", "Saving local license for offline use");
                        // MachineId comes from the local fingerprint, not from the response. This
                        // lets the saved copy pass the machine-id check in ValidateLocalLicense on
                        // this computer.
                        var newLocalLicense = new LocalLicense
                        {
                            LicenseKey = response.LicenseKey,
                            MachineId = machineId,
                            ActivatedAt = response.ActivatedAt,
                            Signature = response.LocalSignature
                        };
                        // SaveLocalLicense logs and swallows its own failures, so the Licensed
                        // status is returned even if the file could not be written.
                        SaveLocalLicense(newLocalLicense);
                    }
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Licensed (server confirmed)");
                    // If the server omits the key, the Licensed status carries an empty string
                    // instead of null.
                    return LicenseStatus.Licensed(response.LicenseKey ?? "");

                case "trial_active":
                    DebugLog.LogState(LOG_CLASS, $"Trial active - days remaining: {response.DaysRemaining}");
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Trial");
                    // The expiry date is taken from TrialExpires when it is present. Otherwise it
                    // is computed from DaysRemaining.
                    return ParseTrialStatus(response);

                case "trial_expired":
                    DebugLog.LogState(LOG_CLASS, "Trial has expired");
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "TrialExpired");
                    return LicenseStatus.TrialExpired();

                case "license_required":
                    DebugLog.LogState(LOG_CLASS, "No trial or license found");
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "LicenseRequired");
                    return LicenseStatus.LicenseRequired();

                default:
                    DebugLog.LogWarning(LOG_CLASS, $"Unknown server status: {response.Status}");
                    DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", $"Error (unknown status: {response.Status})");
                    return LicenseStatus.Error($"Unknown status: {response.Status}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the server call, and parse failures from ParseTrialStatus, are
            // turned into a status here and do not propagate to the caller.
            DebugLog.LogException(ex, "CheckLicenseAsync");
            // If we have a local license and can't reach server, assume valid (offline)
            if (localLicense != null && ValidateLocalLicense(localLicense, machineId))
            {
                DebugLog.LogState(LOG_CLASS, "Falling back to offline license validation");
                DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "Licensed (offline fallback)");
                return LicenseStatus.Licensed(localLicense.LicenseKey);
            }
            DebugLog.LogMethodExit(LOG_CLASS, "CheckLicenseAsync", "NoInternet (exception caught)");
            return LicenseStatus.NoInternet();
        }
    }

    /// <summary>
    /// Attempts to activate a license key.
    /// </summary>
    public async Task<ActivationResult> ActivateLicenseAsync(string licenseKey)
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "ActivateLicenseAsync", "");

        // Validate format first
        DebugLog.LogEvent(LOG_CLASS, "FormatValidation", "Validating license key format");
        // Keys that fail the local format and checksum check are rejected without any server
        // request.
        if (!ValidateLicenseKeyFormat(licenseKey))
        {
            DebugLog.LogWarning(LOG_CLASS, "License key format validation failed (checksum mismatch or invalid chars)");
            DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (invalid format)");
            return ActivationResult.Failed("Invalid license key format. Please check for typos.");
        }
        DebugLog.LogState(LOG_CLASS, "License key format validation passed");

        var machineId = MachineFingerprint.Get();
        DebugLog.LogState(LOG_CLASS, "Machine fingerprint retrieved for activation");

        // Activate with server
        DebugLog.LogEvent(LOG_CLASS, "ServerActivation", "Sending activation request to server");
        // This call is not wrapped in a try block, so any exception thrown by ActivateAsync
        // reaches the caller instead of becoming a Failed result.
        var (response, error) = await _apiClient.ActivateAsync(licenseKey, machineId);

        if (error != null)
        {
            DebugLog.LogWarning(LOG_CLASS, $"Activation server returned error: {error}");
            DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (server error)");
            return ActivationResult.Failed(error);
        }

        if (response == null)
        {
            DebugLog.LogWarning(LOG_CLASS, "Activation server returned null response");
            DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (empty response)");
            return ActivationResult.Failed("Empty response from server");
        }

        DebugLog.LogEvent(LOG_CLASS, "ActivationResponse", $"Status={response.Status}");

        switch (response.Status)
        {
            case "activated":
            case "already_activated":
                // Both statuses are treated as success. The saved license takes MachineId from the
                // response. ActivatedAt falls back to the current UTC time in round-trip "o"
                // format, and the signature prefers LocalSignature over Signature.
                DebugLog.LogState(LOG_CLASS, $"Activation successful - status: {response.Status}");
                // Save local license
                var localLicense = new LocalLicense
                {
                    LicenseKey = response.LicenseKey,
                    MachineId = response.MachineId,
                    ActivatedAt = response.ActivatedAt ?? DateTime.UtcNow.ToString("o"),
                    Signature = response.LocalSignature ?? response.Signature
                };
                DebugLog.LogEvent(LOG_CLASS, "LocalLicenseSave", "Saving activated license locally");
                // A failed save is only logged, so activation still reports success. The next
                // local check will then find no file and go to the server.
                SaveLocalLicense(localLicense);
                DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Succeeded");
                // The full server response goes to the caller, so details such as the key are
                // available without reloading.
                return ActivationResult.Succeeded(response);

            case "invalid_key":
                DebugLog.LogWarning(LOG_CLASS, "Server reported invalid license key");
                DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (invalid_key)");
                return ActivationResult.Failed("Invalid license key. Please check and try again.");

            case "revoked":
                DebugLog.LogWarning(LOG_CLASS, "Server reported license has been revoked");
                DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (revoked)");
                return ActivationResult.Failed("This license has been revoked.");

            case "max_activations":
                DebugLog.LogWarning(LOG_CLASS, $"Maximum activations reached: {response.MaxActivations}");
                DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", "Failed (max_activations)");
                // The text includes the server's MaxActivations value. For example, if that value
                // is 3, the message reads "Maximum activations reached (3)."
                return ActivationResult.Failed(
                    $"Maximum activations reached ({response.MaxActivations}). " +
                    "Please deactivate another device or contact support.");

            default:
                DebugLog.LogWarning(LOG_CLASS, $"Unknown activation status: {response.Status}, message: {response.Message}");
                DebugLog.LogMethodExit(LOG_CLASS, "ActivateLicenseAsync", $"Failed (unknown status: {response.Status})");
                // For an unknown status, the server's own message is shown if it sent one.
                return ActivationResult.Failed(response.Message ?? "Unknown error");
        }
    }

    /// <summary>
    /// Deactivates the current machine from the license.
    /// </summary>
    /// <returns>Success status and optional error message</returns>
    public async Task<(bool Success, string? ErrorMessage)> DeactivateLicenseAsync()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "DeactivateLicenseAsync", "");

        // The stored license is used here even if it would fail validation. Only its key is needed
        // to identify which license to deactivate.
        var localLicense = LoadLocalLicense();
        if (localLicense == null)
        {
            DebugLog.LogWarning(LOG_CLASS, "No local license found to deactivate");
            DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Failed (no local license)");
            return (false, "No local license found");
        }
        DebugLog.LogState(LOG_CLASS, "Local license loaded for deactivation");

        var machineId = MachineFingerprint.Get();
        DebugLog.LogState(LOG_CLASS, "Machine fingerprint retrieved for deactivation");

        try
        {
            DebugLog.LogEvent(LOG_CLASS, "ServerDeactivation", "Sending deactivation request to server");
            // The machine id sent here is the current fingerprint, not the MachineId stored in the
            // file.
            var (response, error) = await _apiClient.DeactivateAsync(localLicense.LicenseKey, machineId);

            if (error != null)
            {
                DebugLog.LogWarning(LOG_CLASS, $"Deactivation server returned error: {error}");
                DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Failed (server error)");
                return (false, error);
            }

            if (response == null)
            {
                DebugLog.LogWarning(LOG_CLASS, "Deactivation server returned null response");
                DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Failed (empty response)");
                return (false, "Empty response from server");
            }

            DebugLog.LogEvent(LOG_CLASS, "DeactivationResponse", $"Status={response.Status}");

            switch (response.Status)
            {
                case "deactivated":
                    DebugLog.LogState(LOG_CLASS, "Server confirmed deactivation");
                    DebugLog.LogEvent(LOG_CLASS, "LocalLicenseClear", "Clearing local license file");
                    // After the server confirms, the stored file and the cache are both removed,
                    // so later checks fall through to the server.
                    ClearLocalLicense();
                    DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Success (deactivated)");
                    return (true, null);

                case "not_activated":
                    DebugLog.LogState(LOG_CLASS, "Server reports license was not activated on this machine");
                    DebugLog.LogEvent(LOG_CLASS, "LocalLicenseClear", "Clearing local license file (not_activated)");
                    // "not_activated" also counts as success and clears local data, because the
                    // server no longer holds an activation for this machine either way.
                    ClearLocalLicense();
                    DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Success (not_activated)");
                    return (true, null);

                case "invalid_key":
                    DebugLog.LogWarning(LOG_CLASS, "Server reported invalid license key");
                    DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Failed (invalid_key)");
                    return (false, "Invalid license key");

                default:
                    DebugLog.LogWarning(LOG_CLASS, $"Unknown deactivation status: {response.Status}, message: {response.Message}");
                    DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", $"Failed (unknown status: {response.Status})");
                    return (false, response.Message ?? "Unknown error");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "DeactivateLicenseAsync");
            DebugLog.LogMethodExit(LOG_CLASS, "DeactivateLicenseAsync", "Failed (exception)");
            // Every exception in this block is reported as a network error, with the exception
            // message included.
            return (false, $"Network error: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks if we have a valid local license file.
    /// </summary>
    public bool HasLocalLicense()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "HasLocalLicense", "");

        var license = LoadLocalLicense();
        if (license == null)
        {
            DebugLog.LogMethodExit(LOG_CLASS, "HasLocalLicense", "false (no local license file)");
            return false;
        }

        var machineId = MachineFingerprint.Get();
        // True only when the file loads and both the machine id and the signature check pass. A
        // file that exists but fails validation returns false.
        var isValid = ValidateLocalLicense(license, machineId);

        DebugLog.LogMethodExit(LOG_CLASS, "HasLocalLicense", isValid.ToString());
        return isValid;
    }

    /// <summary>
    /// Gets the license key from the local license file.
    /// </summary>
    public string? GetLocalLicenseKey()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "GetLocalLicenseKey", "");

        var license = LoadLocalLicense();
        // The key is returned without any validation. A file whose signature or machine id would
        // fail still yields its key here.
        var result = license?.LicenseKey;

        DebugLog.LogMethodExit(LOG_CLASS, "GetLocalLicenseKey", result != null ? "key found" : "null");
        return result;
    }

    /// <summary>
    /// Clears the local license file.
    /// </summary>
    public void ClearLocalLicense()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "ClearLocalLicense", "");
        // The cache is cleared before the file is touched. If the delete below fails, the next
        // LoadLocalLicense reads the file that is still on disk.
        _cachedLicense = null;
        DebugLog.LogState(LOG_CLASS, "Cached license cleared");

        if (File.Exists(_licenseFilePath))
        {
            try
            {
                File.Delete(_licenseFilePath);
                DebugLog.LogState(LOG_CLASS, "Local license file deleted");
            }
            catch (Exception ex)
            {
                // A failed delete is logged and swallowed, so the caller gets no sign that the
                // file remains.
                DebugLog.LogException(ex, "ClearLocalLicense - file deletion");
            }
        }
        else
        {
            DebugLog.LogState(LOG_CLASS, "No local license file to delete");
        }

        DebugLog.LogMethodExit(LOG_CLASS, "ClearLocalLicense", "");
    }

    /// <summary>
    /// Builds a Trial status from the server response. When TrialExpires is present, it is used as
    /// the expiry date.
    /// </summary>
    private LicenseStatus ParseTrialStatus(TrialCheckResponse response)
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "ParseTrialStatus", $"DaysRemaining={response.DaysRemaining}");

        DateTime trialExpires;
        if (!string.IsNullOrEmpty(response.TrialExpires))
        {
            // DateTime.Parse uses the current culture and throws on text it cannot read. That
            // exception ends up in the catch block of CheckLicenseAsync.
            trialExpires = DateTime.Parse(response.TrialExpires);
            DebugLog.LogState(LOG_CLASS, $"Trial expires at: {trialExpires:yyyy-MM-dd}");
        }
        else
        {
            // For example, with DaysRemaining set to 7 and no TrialExpires, the expiry is the
            // current UTC time plus 7 days.
            trialExpires = DateTime.UtcNow.AddDays(response.DaysRemaining);
            DebugLog.LogState(LOG_CLASS, $"Trial calculated expiry: {trialExpires:yyyy-MM-dd}");
        }

        DebugLog.LogMethodExit(LOG_CLASS, "ParseTrialStatus", $"Trial({response.DaysRemaining} days)");
        return LicenseStatus.Trial(response.DaysRemaining, trialExpires);
    }

    /// <summary>
    /// Returns the cached license, or else reads the file. It first tries DPAPI decryption and
    /// falls back to plaintext JSON, which it then rewrites in encrypted form.
    /// </summary>
    private LocalLicense? LoadLocalLicense()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "LoadLocalLicense", "");

        // While this cache is set, changes made to the file from outside this instance are not
        // seen.
        if (_cachedLicense != null)
        {
            DebugLog.LogMethodExit(LOG_CLASS, "LoadLocalLicense", "cached license returned");
            return _cachedLicense;
        }

        if (!File.Exists(_licenseFilePath))
        {
            DebugLog.LogState(LOG_CLASS, "License file does not exist");
            DebugLog.LogMethodExit(LOG_CLASS, "LoadLocalLicense", "null (file not found)");
            return null;
        }
        DebugLog.LogState(LOG_CLASS, "License file exists, attempting to load");

        try
        {
            var encryptedData = File.ReadAllBytes(_licenseFilePath);
            DebugLog.LogState(LOG_CLASS, $"Read {encryptedData.Length} bytes from license file");

            // Try to decrypt (new encrypted format)
            string json;
            try
            {
                DebugLog.LogEvent(LOG_CLASS, "Decryption", "Attempting DPAPI decryption");
                // DPAPI with CurrentUser scope can only decrypt data protected under the same
                // Windows user account. No extra entropy is used, which matches what
                // SaveLocalLicense writes.
                var decryptedData = ProtectedData.Unprotect(
                    encryptedData,
                    optionalEntropy: null,
                    DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(decryptedData);
                DebugLog.LogState(LOG_CLASS, "DPAPI decryption successful");
            }
            catch (CryptographicException)
            {
                // Only a CryptographicException leads to the plaintext path. For example, a file
                // written as plain JSON is not valid DPAPI data and arrives here.
                DebugLog.LogEvent(LOG_CLASS, "Migration", "DPAPI decryption failed, attempting legacy JSON migration");
                // If decryption fails, try legacy JSON format and migrate
                json = Encoding.UTF8.GetString(encryptedData);
                // If these bytes are not valid JSON, the exception escapes to the outer catch
                // block and the method returns null.
                var legacyLicense = JsonSerializer.Deserialize<LocalLicense>(json);
                if (legacyLicense != null)
                {
                    DebugLog.LogEvent(LOG_CLASS, "Migration", "Legacy license parsed, re-saving as encrypted");
                    // Re-save as encrypted for migration
                    SaveLocalLicense(legacyLicense);
                    _cachedLicense = legacyLicense;
                    DebugLog.LogMethodExit(LOG_CLASS, "LoadLocalLicense", "license (migrated)");
                    return _cachedLicense;
                }
            }

            // If the result is null, the cache stays empty, so the next call reads the file again.
            _cachedLicense = JsonSerializer.Deserialize<LocalLicense>(json);
            DebugLog.LogMethodExit(LOG_CLASS, "LoadLocalLicense", _cachedLicense != null ? "license loaded" : "null (deserialization failed)");
            return _cachedLicense;
        }
        catch (Exception ex)
        {
            // Read errors and parse errors both lead to null. Nothing is cached, so a later call
            // tries again.
            DebugLog.LogException(ex, "LoadLocalLicense");
            DebugLog.LogMethodExit(LOG_CLASS, "LoadLocalLicense", "null (exception)");
            return null;
        }
    }

    /// <summary>
    /// Serializes the license, encrypts it with DPAPI and overwrites the license file. The cache is
    /// updated only after the write succeeds.
    /// </summary>
    private void SaveLocalLicense(LocalLicense license)
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "SaveLocalLicense", "");
        try
        {
            var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });

            // Encrypt using DPAPI (tied to current Windows user account)
            DebugLog.LogEvent(LOG_CLASS, "Encryption", "Encrypting license with DPAPI");
            // This uses the same scope and null entropy that LoadLocalLicense expects, so the file
            // can only be read back under the same Windows user.
            var encryptedData = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);

            // WriteAllBytes replaces any existing file completely.
            File.WriteAllBytes(_licenseFilePath, encryptedData);
            _cachedLicense = license;
            DebugLog.LogState(LOG_CLASS, $"License saved successfully ({encryptedData.Length} bytes encrypted)");
            DebugLog.LogMethodExit(LOG_CLASS, "SaveLocalLicense", "success");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, and no callers are told the save failed. The
            // cache keeps its previous value.
            DebugLog.LogException(ex, "SaveLocalLicense");
            DebugLog.LogMethodExit(LOG_CLASS, "SaveLocalLicense", "failed");
        }
    }

    /// <summary>
    /// Validates the license key format and checksum locally.
    /// This catches typos before sending to the server.
    /// </summary>
    private static bool ValidateLicenseKeyFormat(string licenseKey)
    {
        // licenseKey must be non-null, because it is upper-cased before any check. After
        // upper-casing, dashes and spaces are removed, so "abcd-efgh jkmn-pqrs" is checked as
        // "ABCDEFGHJKMNPQRS".
        DebugLog.LogMethodEntry(LOG_CLASS, "ValidateLicenseKeyFormat", "");

        // Clean up the key (remove dashes and spaces)
        var cleanKey = licenseKey.ToUpperInvariant()
                                 .Replace("-", "")
                                 .Replace(" ", "");

        DebugLog.LogState(LOG_CLASS, $"Clean key length: {cleanKey.Length}");

        // Check length (should be 16 characters)
        if (cleanKey.Length != 16)
        {
            // For example, a key with a dash missing still passes, but a key with one character
            // dropped leaves 15 characters and fails here.
            DebugLog.LogWarning(LOG_CLASS, $"Invalid key length: {cleanKey.Length} (expected 16)");
            DebugLog.LogMethodExit(LOG_CLASS, "ValidateLicenseKeyFormat", "false (invalid length)");
            return false;
        }

        // Character set: excludes ambiguous characters (0, O, I, 1)
        const string validChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Each allowed character maps to its index from 0 to 31. For example, 'A' maps to 0, 'J'
        // to 8, '2' to 24 and '9' to 31.
        var charMap = new Dictionary<char, int>();
        for (int i = 0; i < validChars.Length; i++)
        {
            charMap[validChars[i]] = i;
        }

        // Check all characters are valid
        foreach (var c in cleanKey)
        {
            // Lowercase input has already been upper-cased, so only characters outside the
            // 32-character set, such as '0', 'O', 'I' or '1', fail this test.
            if (!charMap.ContainsKey(c))
            {
                DebugLog.LogWarning(LOG_CLASS, $"Invalid character in key: '{c}'");
                DebugLog.LogMethodExit(LOG_CLASS, "ValidateLicenseKeyFormat", "false (invalid character)");
                return false;
            }
        }

        // Verify check digit (position 15)
        var key14 = cleanKey.Substring(0, 15);
        // The first fifteen characters are the key body. The sixteenth must equal the check
        // character computed from them.
        var providedCheck = cleanKey[15];
        var calculatedCheck = CalculateCheckDigit(key14, validChars, charMap);

        var result = providedCheck == calculatedCheck;
        if (!result)
        {
            DebugLog.LogWarning(LOG_CLASS, "Checksum validation failed");
        }
        DebugLog.LogMethodExit(LOG_CLASS, "ValidateLicenseKeyFormat", result.ToString());
        return result;
    }

    /// <summary>
    /// Calculates the check digit for a license key.
    /// </summary>
    private static char CalculateCheckDigit(string key, string validChars, Dictionary<char, int> charMap)
    {
        // n is 32, the size of the character set. All arithmetic below is modulo 32 and yields an
        // index into validChars.
        int n = validChars.Length;
        int sum = 0;

        for (int i = 0; i < key.Length; i++)
        {
            int val = charMap[key[i]];
            // Values at odd positions are doubled. If a doubled value is 32 or more, it is folded
            // back into range, so a swapped pair of neighbouring characters usually changes the
            // sum.
            if (i % 2 == 1)
            {
                val *= 2;
                if (val >= n)
                {
                    // For example, a value of 20 doubles to 40, which becomes 40 % 32 + 1 = 9. The
                    // largest value, 31, doubles to 62 and becomes 31, so the result always stays
                    // between 0 and 31.
                    val = (val % n) + 1;
                }
            }
            sum += val;
        }

        // For example, a sum of 70 gives 70 % 32 = 6, and (32 - 6) % 32 = 26, which is '4'. A sum
        // that is a multiple of 32 gives (32 - 0) % 32 = 0, which is 'A'.
        int checkVal = (n - (sum % n)) % n;
        return validChars[checkVal];
    }

    /// <summary>
    /// Validates that the local license is for this machine.
    /// </summary>
    private bool ValidateLocalLicense(LocalLicense license, string currentMachineId)
    {
        // Checks that the machine id matches exactly, then that a signature is present, then that
        // the signature verifies over the key, machine id and activation time. The first check
        // that fails decides the result.
        DebugLog.LogMethodEntry(LOG_CLASS, "ValidateLocalLicense", "");

        // Check machine ID matches
        if (license.MachineId != currentMachineId)
        {
            DebugLog.LogWarning(LOG_CLASS, "Machine ID mismatch - license is for a different computer");
            DebugLog.LogMethodExit(LOG_CLASS, "ValidateLocalLicense", "false (machine mismatch)");
            return false;
        }
        DebugLog.LogState(LOG_CLASS, "Machine ID verified");

        // Validate signature
        try
        {
            // An empty or missing signature is rejected before the verifier is called.
            if (string.IsNullOrEmpty(license.Signature))
            {
                DebugLog.LogWarning(LOG_CLASS, "License signature is missing");
                DebugLog.LogMethodExit(LOG_CLASS, "ValidateLocalLicense", "false (no signature)");
                return false;
            }

            DebugLog.LogEvent(LOG_CLASS, "SignatureVerification", "Verifying cryptographic signature");
            // The verifier receives all three stored fields. Changing any of them in the file,
            // including ActivatedAt, makes this check fail.
            var isValid = SignatureVerifier.VerifyLocalLicense(
                license.LicenseKey,
                license.MachineId,
                license.ActivatedAt,
                license.Signature);

            if (!isValid)
            {
                DebugLog.LogWarning(LOG_CLASS, "Signature verification failed - license may be tampered");
                DebugLog.LogMethodExit(LOG_CLASS, "ValidateLocalLicense", "false (invalid signature)");
                return false;
            }

            DebugLog.LogState(LOG_CLASS, "Signature verification passed");
            DebugLog.LogMethodExit(LOG_CLASS, "ValidateLocalLicense", "true");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during verification counts as an invalid license, so a malformed
            // signature gives false instead of an error.
            DebugLog.LogException(ex, "ValidateLocalLicense");
            DebugLog.LogMethodExit(LOG_CLASS, "ValidateLocalLicense", "false (exception)");
            return false;
        }
    }

    /// <summary>
    /// Disposes of the API client the first time it is called and does nothing more on later calls.
    /// </summary>
    public void Dispose()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, "Dispose", "");
        if (!_disposed)
        {
            _apiClient.Dispose();
            _disposed = true;
            DebugLog.LogState(LOG_CLASS, "API client disposed");
        }
        else
        {
            DebugLog.LogState(LOG_CLASS, "Already disposed, skipping");
        }
        DebugLog.LogMethodExit(LOG_CLASS, "Dispose", "");
    }
}

/*
 * Checks for a newer version and acts on the result, either once at start when a check is due or
 * when the user clicks the toolbar button. Both paths call CheckForUpdatesAsync, which sends
 * UpdateManager the local license key, the machine fingerprint and, when logged in, an access
 * token. The result then goes to HandleUpdateResultAsync. The start path silently skips a version
 * the user dismissed, and it reports only available or expired updates. Installing shows download
 * progress on UpdatesButton, then launches the installer and exits.
 */
using System.Windows;
using CyvaNor.Auth;
using CyvaNor.Licensing;
using CyvaNor.Updates;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The update check: once at start when it is due, and from the toolbar's Check for Updates button.
/// </summary>
public partial class MainWindow
{
    /// <summary>The check at start, when UpdateManager says one is due.</summary>
    internal async Task CheckForUpdatesAtStartAsync()
    {
        // Returns before any network call when no check is due.
        if (!App.UpdateManager.ShouldCheckForUpdates()) return;
        var result = await CheckForUpdatesAsync();
        // A skipped version is not offered again at start; the button path has no such test, so a
        // manual check still offers it.
        if (result.Status == UpdateCheckStatus.UpdateAvailable && App.UpdateManager.IsUpdateDismissed(result.LatestVersion ?? ""))
            return;
        await HandleUpdateResultAsync(result, reportAll: false);
    }

    private async void UpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("MainWindow", nameof(UpdatesButton_Click));
        // Disabled so a second click cannot start an overlapping check; the finally block
        // re-enables it even if the check throws.
        UpdatesButton.IsEnabled = false;
        try
        {
            await HandleUpdateResultAsync(await CheckForUpdatesAsync(), reportAll: true);
        }
        finally
        {
            UpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The token is fetched only when logged in; otherwise null is sent.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckForUpdatesAsync() =>
        await App.UpdateManager.CheckForUpdatesAsync(
            licenseKey: App.LicenseManager?.GetLocalLicenseKey(),
            machineId: MachineFingerprint.Get(),
            accessToken: AuthManager.Instance.IsLoggedIn ? await AuthManager.Instance.GetAccessTokenAsync() : null);

    /// <summary>
    /// Offers an available update (install now, skip this version, or later), opens the renewal
    /// page for expired updates, and, when asked by the user, reports the other outcomes.
    /// </summary>
    private async Task HandleUpdateResultAsync(UpdateCheckResult result, bool reportAll)
    {
        switch (result.Status)
        {
            case UpdateCheckStatus.UpdateAvailable:
                var answer = MessageBox.Show(this,
                    $"CyvaNor {result.LatestVersion} is available (you have {result.CurrentVersion}).\n\n{result.ReleaseNotes}\n\n" +
                    "Yes: download and install now.  No: skip this version.  Cancel: later.",
                    "Update available", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                // No marks the version as dismissed so the start check skips it; Cancel does
                // nothing, so the update is offered at the next check.
                if (answer == MessageBoxResult.No)
                    App.UpdateManager.DismissUpdate(result.LatestVersion ?? "");
                else if (answer == MessageBoxResult.Yes)
                    await DownloadAndInstallAsync(result);
                break;
            case UpdateCheckStatus.UpdatesExpired:
                if (MessageBox.Show(this, $"CyvaNor {result.LatestVersion} is available, but your updates have expired. Renew now?",
                        "Updates expired", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    UpdateManager.OpenRenewUrl(result.RenewUrl ?? "");
                break;
            // With reportAll false these outcomes match no case and show nothing.
            case UpdateCheckStatus.UpToDate when reportAll:
                MessageBox.Show(this, $"CyvaNor {result.CurrentVersion} is up to date.", "Check for Updates");
                break;
            case UpdateCheckStatus.NoInternet when reportAll:
                MessageBox.Show(this, "Could not reach the update server. Check your internet connection.", "Check for Updates");
                break;
            case UpdateCheckStatus.Error when reportAll:
                MessageBox.Show(this, $"The update check failed: {result.ErrorMessage}", "Check for Updates");
                break;
        }
    }

    /// <summary>Downloads with progress on the button, then runs the installer and exits.</summary>
    private async Task DownloadAndInstallAsync(UpdateCheckResult result)
    {
        // Saved because the progress callback overwrites Content.
        var label = UpdatesButton.Content;
        // Progress posts back to the thread that created it, here the UI thread; P0 shows a whole
        // percent, so 0.42 appears as 42%.
        var progress = new Progress<double>(p => UpdatesButton.Content = $"Downloading {p:P0}");
        var (path, error) = await App.UpdateManager.DownloadInstallerAsync(result, progress);
        UpdatesButton.Content = label;
        // A null path means the download failed, and error holds the reason.
        if (path == null)
        {
            MessageBox.Show(this, $"The update could not be downloaded: {error}", "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        App.UpdateManager.LaunchInstallerAndExit(path);
    }
}

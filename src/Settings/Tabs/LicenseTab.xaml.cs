/*
 * Drives the license settings tab. It reads the shared App.LicenseStatus, shows a status line and
 * a details line, and sets the visibility of four sections (subscription promo, key entry,
 * deactivate, subscription management) so that only the actions that fit that state are visible.
 * Key activation, deactivation, sign-in and sign-out each change the status through
 * App.UpdateLicenseStatus, then update the tab and call the callback passed to Initialize so the
 * parent can update other tabs. Typed keys are reformatted into dash-separated groups of four.
 * Purchase, subscribe and billing links open in the default browser, and a message box names the
 * address if that fails.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Auth;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor.Settings.Tabs;

/// <summary>
/// License management tab for entering and managing license keys.
/// </summary>
public partial class LicenseTab : UserControl
{
    /// <summary>
    /// Set by Initialize and invoked with ?. everywhere, so an action completed before Initialize
    /// runs updates this tab but notifies no parent.
    /// </summary>
    private Action? _refreshLicenseCallback;
    /// <summary>
    /// Guards ActivateLicense_Click, which is async void and could otherwise be entered again by a
    /// second click while the first request is awaited; the TextChanged handler also reads it so
    /// typing cannot re-enable the button mid-request.
    /// </summary>
    private bool _isActivating;
    /// <summary>
    /// BuyLicense_Click opens this address, but its fallback message repeats the same address as a
    /// separate literal, so both must change together. PortalApiUrl below is built once when the
    /// type is first used, with trailing slashes trimmed from an override base so that a base
    /// ending in "/" does not produce a double slash before "/payment/create-portal.php".
    /// </summary>
    private const string PurchaseUrl = "https://shop.example/buy";
    /// <summary>
    /// The billing-portal API; the CYVANOR_API_URL environment variable replaces its base when set.
    /// </summary>
    private static readonly string PortalApiUrl =
        (Environment.GetEnvironmentVariable("CYVANOR_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://shop.example/manager/api")
        + "/payment/create-portal.php";

    public LicenseTab()
    {
        // Creates the named XAML elements; every other member writes to them, so nothing here may
        // run before this call.
        InitializeComponent();
    }

    /// <summary>
    /// Meant to be called once after construction: it stores the parent's callback and immediately
    /// draws the current status so the tab is never shown blank.
    /// </summary>
    public void Initialize(Action refreshLicenseCallback)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(Initialize));
        _refreshLicenseCallback = refreshLicenseCallback;
        RefreshLicenseStatus();
        DebugLog.LogMethodExit("LicenseTab", nameof(Initialize));
    }

    /// <summary>
    /// Refreshes the license status display.
    /// </summary>
    public void RefreshLicenseStatus()
    {
        // Each branch below sets all four section visibilities, so the result depends only on the
        // current status and not on what was shown before; the status text colour is the one
        // exception, since the null and default branches leave the previous foreground in place.
        DebugLog.LogMethodEntry("LicenseTab", nameof(RefreshLicenseStatus));

        // App.LicenseStatus is shared application state written through App.UpdateLicenseStatus;
        // callers must update it before calling this method, because this method only reads it.
        var status = App.LicenseStatus;
        // With no status yet known, the tab offers every way in (promo and key entry) and hides
        // the deactivate and subscription management sections, which only make sense for an
        // existing license or subscription.
        if (status == null)
        {
            LicenseStatusText.Text = "Unknown";
            LicenseDetailsText.Text = "";
            SubscriptionPromoSection.Visibility = Visibility.Visible;
            ActivateLicenseSection.Visibility = Visibility.Visible;
            DeactivateSection.Visibility = Visibility.Collapsed;
            SubscriptionManageSection.Visibility = Visibility.Collapsed;
            return;
        }

        DebugLog.LogState("LicenseTab", $"License status: {status.Type}");

        switch (status.Type)
        {
            // A perpetual key shows the masked key and only the deactivate section, which frees
            // the activation slot.
            case LicenseStatusType.Licensed:
                LicenseStatusText.Text = "Licensed";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(78, 201, 78));
                LicenseDetailsText.Text = $"License key: {MaskLicenseKey(status.LicenseKey)}";
                // Licensed users don't need subscription promo
                SubscriptionPromoSection.Visibility = Visibility.Collapsed;
                // Licensed users can't enter another key (already licensed)
                ActivateLicenseSection.Visibility = Visibility.Collapsed;
                DeactivateSection.Visibility = Visibility.Visible;
                SubscriptionManageSection.Visibility = Visibility.Collapsed;
                break;

            // A subscription is managed through the billing portal rather than by key, so only the
            // subscription management section is shown.
            case LicenseStatusType.SubscriptionActive:
                LicenseStatusText.Text = "Subscription Active";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(78, 201, 176));
                // The plan name comes from AuthManager, not from the status object. Known plan
                // codes map to readable labels, any other code is shown unchanged, and a missing
                // subscription or plan falls back to "Pro"; for example, "pro_yearly" is shown as
                // "Pro (Yearly)".
                var subInfo = AuthManager.Instance.Subscription;
                var planName = subInfo?.Plan switch
                {
                    "pro_monthly" => "Pro (Monthly)",
                    "pro_yearly" => "Pro (Yearly)",
                    _ => subInfo?.Plan ?? "Pro"
                };
                // Email is shown as AuthManager holds it; if it is null the interpolation leaves
                // an empty name after "Signed in as".
                LicenseDetailsText.Text = $"Plan: {planName} • Signed in as {AuthManager.Instance.UserEmail}";
                // Subscribed users don't need subscription promo or license entry
                SubscriptionPromoSection.Visibility = Visibility.Collapsed;
                ActivateLicenseSection.Visibility = Visibility.Collapsed;
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionManageSection.Visibility = Visibility.Visible;
                break;

            // Trial, TrialExpired and LicenseRequired all offer both subscribing and entering a
            // key; they differ only in text and colour. TrialExpired and LicenseRequired share one
            // colour, which deactivation below also uses.
            case LicenseStatusType.Trial:
                LicenseStatusText.Text = "Free Trial";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(220, 220, 170));
                // DaysRemaining is printed as is, so a trial on its last day reads "0 days
                // remaining" rather than special text.
                LicenseDetailsText.Text = $"{status.DaysRemaining} days remaining. Subscribe or purchase a license for unlimited use.";
                // Show subscription promo to encourage subscription
                SubscriptionPromoSection.Visibility = Visibility.Visible;
                ActivateLicenseSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionManageSection.Visibility = Visibility.Collapsed;
                break;

            case LicenseStatusType.TrialExpired:
                LicenseStatusText.Text = "Trial Expired";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 76, 76));
                LicenseDetailsText.Text = "Your free trial has expired. Subscribe or purchase a license to continue.";
                // Show subscription promo to encourage subscription
                SubscriptionPromoSection.Visibility = Visibility.Visible;
                ActivateLicenseSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionManageSection.Visibility = Visibility.Collapsed;
                break;

            case LicenseStatusType.LicenseRequired:
                LicenseStatusText.Text = "License Required";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 76, 76));
                LicenseDetailsText.Text = "A license was previously activated on this machine. Reactivate or subscribe to continue.";
                // Show subscription promo - encourage subscription like Trial/TrialExpired
                SubscriptionPromoSection.Visibility = Visibility.Visible;
                ActivateLicenseSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionManageSection.Visibility = Visibility.Collapsed;
                break;

            // Any other status type falls back to its enum name and the status message, with the
            // promo and key entry sections shown so the user still has a path to a license.
            default:
                LicenseStatusText.Text = status.Type.ToString();
                LicenseDetailsText.Text = status.Message ?? "";
                SubscriptionPromoSection.Visibility = Visibility.Visible;
                ActivateLicenseSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionManageSection.Visibility = Visibility.Collapsed;
                break;
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(RefreshLicenseStatus));
    }

    /// <summary>
    /// Masks a license key for display (shows first 4 and last 4 characters).
    /// </summary>
    private static string MaskLicenseKey(string? key)
    {
        // Keys shorter than 8 characters are returned unmasked, because the first four and last
        // four would overlap; null becomes an empty string.
        if (string.IsNullOrEmpty(key) || key.Length < 8)
            return key ?? "";

        // Only the first and last four characters survive; for example, "ABCD-EFGH-IJKL-MNOP"
        // becomes "ABCD-****-****-MNOP". Any key of 8 or more characters gets the same fixed
        // middle regardless of its real length.
        return $"{key[..4]}-****-****-{key[^4..]}";
    }

    /// <summary>
    /// Auto-formats the license key input with dashes.
    /// </summary>
    private void LicenseKeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Dashes are stripped and letters upper-cased before grouping, so text that is pasted,
        // typed or already formatted is all rebuilt the same way. Other characters are kept, and
        // IsValidKeyFormat then rejects them.
        var text = LicenseKeyInput.Text.Replace("-", "").ToUpper();

        // Limit to 16 characters
        if (text.Length > 16)
            text = text[..16];

        // Add dashes
        var formatted = "";
        // A dash goes before every fourth character after the first; for example, "ABCD1234X"
        // becomes "ABCD-1234-X". With the 16-character cap the longest result is 19 characters.
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
                formatted += "-";
            formatted += text[i];
        }

        // Only update if changed (avoid cursor jump)
        if (formatted != LicenseKeyInput.Text)
        {
            // Assigning Text raises this handler again; on that pass the text is already
            // formatted, so this branch is skipped and the recursion stops after one level.
            var caretIndex = LicenseKeyInput.CaretIndex;
            LicenseKeyInput.Text = formatted;
            // The caret moves one place right to step past a dash that may have been inserted,
            // capped at the new length. For example, typing "1" after "ABCD" puts the caret at 5
            // in "ABCD1", which becomes "ABCD-1", so the caret goes to min(6, 6) = 6.
            LicenseKeyInput.CaretIndex = Math.Min(formatted.Length, caretIndex + 1);
        }

        // Enable activate button when valid format
        ActivateLicenseButton.IsEnabled = IsValidKeyFormat(LicenseKeyInput.Text) && !_isActivating;

        // Clear error
        LicenseErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Validates the license key format.
    /// </summary>
    private static bool IsValidKeyFormat(string key)
    {
        // Only upper-case letters and digits are accepted, so the check relies on the input having
        // been upper-cased first; anything but four dash-separated groups of four, with nothing
        // before or after, fails.
        var pattern = @"^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$";
        return System.Text.RegularExpressions.Regex.IsMatch(key, pattern);
    }

    /// <summary>
    /// Activates the license key.
    /// </summary>
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(ActivateLicense_Click));

        // Re-entry guard. Format and manager checks follow before the flag is set, so an early
        // return leaves no state to undo.
        if (_isActivating)
            return;

        var licenseKey = LicenseKeyInput.Text.Trim();

        if (!IsValidKeyFormat(licenseKey))
        {
            ShowLicenseError("Please enter a valid license key in format: XXXX-XXXX-XXXX-XXXX");
            return;
        }

        var manager = App.LicenseManager;
        if (manager == null)
        {
            ShowLicenseError("License system not initialized.");
            return;
        }

        // The flag and the button state are set before the first await; the finally block restores
        // both on every path after this point.
        _isActivating = true;
        ActivateLicenseButton.IsEnabled = false;
        ActivateLicenseButton.Content = "Activating...";

        try
        {
            // The manager reports an ordinary failure through result.Success and ErrorMessage;
            // only unexpected errors reach the catch block, which shows the exception message in
            // the same error text.
            var result = await manager.ActivateLicenseAsync(licenseKey);

            if (result.Success)
            {
                DebugLog.LogEvent("LicenseTab", "LicenseActivated");

                // Update UI
                App.UpdateLicenseStatus(LicenseStatus.Licensed(licenseKey));
                // The shared status is updated first because RefreshLicenseStatus reads
                // App.LicenseStatus rather than the result.
                RefreshLicenseStatus();

                // Clear input
                LicenseKeyInput.Text = "";
                // Clearing the input above has already raised TextChanged, which hid this text;
                // this line keeps it hidden even if that handler did not run.
                LicenseErrorText.Visibility = Visibility.Collapsed;

                // Notify parent to update other tabs
                _refreshLicenseCallback?.Invoke();

                MessageBox.Show(
                    "License activated successfully!",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                ShowLicenseError(result.ErrorMessage ?? "Activation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ActivateLicense_Click");
            ShowLicenseError($"Error: {ex.Message}");
        }
        finally
        {
            // The button is re-enabled only if the remaining text is a valid key. After a success
            // the input is empty, so it stays disabled.
            _isActivating = false;
            ActivateLicenseButton.Content = "Activate";
            ActivateLicenseButton.IsEnabled = IsValidKeyFormat(LicenseKeyInput.Text);
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(ActivateLicense_Click));
    }

    /// <summary>
    /// Opens the purchase page in the browser.
    /// </summary>
    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(BuyLicense_Click));

        try
        {
            // UseShellExecute is required for a URL to open in the default browser instead of
            // being treated as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = PurchaseUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "BuyLicense_Click");
            MessageBox.Show(
                "Could not open browser. Please visit: https://shop.example/buy",
                "CyvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(BuyLicense_Click));
    }

    /// <summary>
    /// Deactivates the current license, freeing up the activation slot.
    /// </summary>
    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(DeactivateLicense_Click));

        // Deactivation gives up the activation slot, so it needs an explicit Yes; any other answer
        // returns before the manager is touched.
        var result = MessageBox.Show(
            "Are you sure you want to deactivate this license?\n\n" +
            "This will free up an activation slot and you will need to re-enter " +
            "the license key to use CyvaNor on this computer.",
            "Deactivate License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            DebugLog.LogMethodExit("LicenseTab", nameof(DeactivateLicense_Click));
            return;
        }

        var manager = App.LicenseManager;
        if (manager == null)
        {
            ShowLicenseError("License system not initialized.");
            return;
        }

        // This button is disabled during the request and re-enabled in finally on every outcome,
        // including failure, so the user can retry.
        DeactivateButton.IsEnabled = false;
        DeactivateButton.Content = "Deactivating...";

        try
        {
            // Failure comes back as a tuple with a message rather than an exception; a null
            // message falls back to generic text.
            var (success, message) = await manager.DeactivateLicenseAsync();

            if (success)
            {
                DebugLog.LogEvent("LicenseTab", "LicenseDeactivated");

                // Update license status to LicenseRequired
                App.UpdateLicenseStatus(LicenseStatus.LicenseRequired());

                // Update UI to reflect license removal
                LicenseStatusText.Text = "License Required";
                // The panels are updated directly here rather than through RefreshLicenseStatus.
                // Only the promo, key entry and deactivate sections are changed, and the colour
                // matches the LicenseRequired branch above.
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 76, 76));
                LicenseDetailsText.Text = "License has been deactivated. Reactivate your license key to continue using CyvaNor.";

                // Update UI panels - show license input since user needs to reactivate
                DeactivateSection.Visibility = Visibility.Collapsed;
                SubscriptionPromoSection.Visibility = Visibility.Visible;
                ActivateLicenseSection.Visibility = Visibility.Visible;

                // Notify parent to update other tabs
                _refreshLicenseCallback?.Invoke();

                MessageBox.Show(
                    "License deactivated successfully. The activation slot has been freed.\n\n" +
                    "You will need to reactivate your license to continue using CyvaNor.",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                ShowLicenseError(message ?? "Failed to deactivate license.");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "DeactivateLicense_Click");
            ShowLicenseError($"Error: {ex.Message}");
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
            DeactivateButton.Content = "Deactivate License";
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(DeactivateLicense_Click));
    }

    /// <summary>
    /// Shows a license error message.
    /// </summary>
    private void ShowLicenseError(string message)
    {
        // Writes to the shared error text below the key input, which the next TextChanged hides
        // again.
        LicenseErrorText.Text = message;
        LicenseErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the subscription page to view plans and pricing.
    /// </summary>
    private void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(Subscribe_Click));

        try
        {
            // Same pattern as BuyLicense_Click, but with its address written inline rather than
            // taken from a constant.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://shop.example/subscribe",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "Subscribe_Click");
            MessageBox.Show(
                "Could not open browser. Please visit: https://shop.example/subscribe",
                "CyvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(Subscribe_Click));
    }

    /// <summary>
    /// Opens the sign-in dialog.
    /// </summary>
    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(SignIn_Click));

        // Setting Owner makes the dialog modal to the window that contains this tab and keeps it
        // above that window.
        var loginDialog = new LoginDialog
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog returns a nullable bool and blocks until the dialog closes; both a true
        // result and LoginSuccessful are required before the subscription is checked.
        var result = loginDialog.ShowDialog();

        if (result == true && loginDialog.LoginSuccessful)
        {
            DebugLog.Log("LicenseTab", "Login successful, checking subscription status");

            // Check if user has active subscription
            if (AuthManager.Instance.HasActiveSubscription)
            {
                // The status changes only when the signed-in account has an active subscription; a
                // sign-in without one leaves the current license state as it was.
                App.UpdateLicenseStatus(LicenseStatus.SubscriptionActive(AuthManager.Instance.Subscription));
                RefreshLicenseStatus();
                _refreshLicenseCallback?.Invoke();

                MessageBox.Show(
                    "Signed in successfully! Your subscription is now active.",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                DebugLog.Log("LicenseTab", "User logged in but no active subscription");
                MessageBox.Show(
                    "Signed in successfully, but no active subscription found.\n\n" +
                    "Subscribe to unlock Pro features.",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(SignIn_Click));
    }

    /// <summary>
    /// Opens the billing portal for subscription management.
    /// </summary>
    private async void ManageSubscription_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(ManageSubscription_Click));

        try
        {
            // A null or empty token means no usable session, and the user is asked to sign in
            // again before any network call is made.
            var accessToken = await AuthManager.Instance.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                MessageBox.Show(
                    "Please sign in again to manage your subscription.",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Call API to create billing portal session
            using var httpClient = new HttpClient();
            // The portal endpoint receives the user's bearer token and a POST with no body, so the
            // server identifies the customer from the token alone.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var response = await httpClient.PostAsync(
                PortalApiUrl,
                null);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // The response must be a JSON object with a "portal_url" string; its value is
                // passed to the shell unchanged.
                var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("portal_url", out var portalUrl))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = portalUrl.GetString(),
                        UseShellExecute = true
                    });
                }
                else
                {
                    // Thrown on purpose so the catch block below handles a missing URL the same
                    // way as any other failure, by opening the account page.
                    throw new Exception("Portal URL not found in response");
                }
            }
            else
            {
                // A non-success status goes straight to the account page without an exception. If
                // opening that page throws, the catch block tries the same page again and then
                // shows the message box.
                DebugLog.LogWarning("LicenseTab", $"Portal API returned {response.StatusCode}");
                // Fallback to account page
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://shop.example/account",
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ManageSubscription_Click");
            // Fallback to account page
            try
            {
                // This nested try keeps a failure to start a browser from escaping an async void
                // handler; in that case the address is shown instead.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://shop.example/account",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show(
                    "Could not open browser. Please visit: https://shop.example/account",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(ManageSubscription_Click));
    }

    /// <summary>
    /// Signs out the user and clears authentication tokens.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LicenseTab", nameof(SignOut_Click));

        // Sign-out needs an explicit Yes because the subscription is lost until the next sign-in.
        var result = MessageBox.Show(
            "Are you sure you want to sign out?\n\nYou will need to sign in again to access your subscription.",
            "Sign Out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            DebugLog.LogMethodExit("LicenseTab", nameof(SignOut_Click));
            return;
        }

        try
        {
            // The status is replaced only after LogoutAsync completes; if it throws, the tab keeps
            // its previous state and only an error box is shown.
            await AuthManager.Instance.LogoutAsync();
            DebugLog.LogEvent("LicenseTab", "UserSignedOut");

            // Update license status to show license required
            App.UpdateLicenseStatus(LicenseStatus.LicenseRequired());
            // After sign-out the tab shows LicenseRequired, with key entry and promo visible.
            RefreshLicenseStatus();
            _refreshLicenseCallback?.Invoke();

            MessageBox.Show(
                "Signed out successfully.",
                "CyvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SignOut_Click");
            MessageBox.Show(
                $"Error signing out: {ex.Message}",
                "CyvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        DebugLog.LogMethodExit("LicenseTab", nameof(SignOut_Click));
    }
}

/*
 * Shows the signed-in user's email, verification state, subscription plan and device usage, and
 * lets the user resend verification mail, open the billing portal or checkout in a browser, manage
 * devices or sign out. Everything it displays is read from AuthManager.Instance after a refresh,
 * and RefreshAccountInfoAsync is the one place that turns that state into UI values. The button
 * handlers share the _isLoading flag and the overlay from SetLoading, so a second click is ignored
 * while a request runs. After the browser opens, a background loop re-fetches user info every
 * three seconds for up to five minutes and pushes updates back through the Dispatcher. Both loops
 * use the one _subscriptionPollCts, so starting either cancels the other, and closing the window
 * cancels whichever is running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CyvaNor.Utilities;

namespace CyvaNor.Auth;

/// <summary>
/// Dialog for viewing and managing user account information.
/// </summary>
public partial class AccountDialog : Window
{
    /// <summary>
    /// Set and cleared only by SetLoading. The resend, portal and upgrade handlers return at once
    /// while it is true, which stops a second request starting behind the overlay.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Null when no loop has started or after StopSubscriptionPolling. Replaced each time a loop
    /// starts, after the old source is cancelled.
    /// </summary>
    private CancellationTokenSource? _subscriptionPollCts;

    /// <summary>
    /// Whether the user signed out during this dialog session.
    /// </summary>
    public bool SignedOut { get; private set; }

    /// <summary>
    /// Rendering waits for Loaded because the named elements filled by RefreshAccountInfoAsync must
    /// exist first. Closed is hooked so a running poll loop does not outlive the window.
    /// </summary>
    public AccountDialog()
    {
        InitializeComponent();
        DebugLog.LogMethodEntry("AccountDialog", "Constructor", "");

        Loaded += AccountDialog_Loaded;
        Closed += AccountDialog_Closed;
    }

    /// <summary>
    /// Cancelling here makes the next Task.Delay in a running poll loop throw
    /// OperationCanceledException, which ends that loop.
    /// </summary>
    private void AccountDialog_Closed(object? sender, EventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "AccountDialog_Closed", "");
        StopSubscriptionPolling();
    }

    /// <summary>
    /// A failed refresh is only logged. The dialog still renders from whatever AuthManager already
    /// holds. The overlay is cleared before RefreshAccountInfoAsync, so the device-count request
    /// runs without it.
    /// </summary>
    private async void AccountDialog_Loaded(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "AccountDialog_Loaded", "");

        SetLoading(true, "Loading account info...");
        try
        {
            // Refresh user info
            await AuthManager.Instance.RefreshUserInfoAsync();
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "AccountDialog_Loaded - RefreshUserInfoAsync");
        }
        finally
        {
            SetLoading(false);
        }

        await RefreshAccountInfoAsync();
    }

    /// <summary>
    /// Every branch sets its own visibilities and texts, so the method can be called again after
    /// polling without clearing first. The try around it keeps one failing element or request from
    /// escaping the UI-thread callers.
    /// </summary>
    private async Task RefreshAccountInfoAsync()
    {
        DebugLog.LogMethodEntry("AccountDialog", "RefreshAccountInfoAsync", "");

        try
        {
            // Email
            UserEmailText.Text = AuthManager.Instance.UserEmail ?? "Unknown";

            // Email verification status
            if (!AuthManager.Instance.IsEmailVerified)
            {
                EmailWarningBorder.Visibility = Visibility.Visible;
            }
            else
            {
                EmailWarningBorder.Visibility = Visibility.Collapsed;
            }

            // Subscription info
            var subscription = AuthManager.Instance.Subscription;
            // A null subscription or one with IsActive false takes the Free branch below.
            if (subscription is { IsActive: true })
            {
                UpgradePanel.Visibility = Visibility.Collapsed;
                ManageSubscriptionButton.Visibility = Visibility.Visible;

                // Plan name
                SubscriptionPlanText.Text = FormatPlanName(subscription.Plan);

                // Status badge
                if (subscription.CancelAtPeriodEnd)
                {
                    // CancelAtPeriodEnd is checked before Status, so a cancelling subscription
                    // shows "Cancelling" even while its status is still active. A status other
                    // than "active" or "trialing" leaves the badge as it was last set.
                    SubscriptionBadge.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#3D2D2D"));
                    SubscriptionBadgeText.Text = "Cancelling";
                    SubscriptionBadgeText.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#E57373"));
                }
                else if (subscription.Status == "active")
                {
                    SubscriptionBadge.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#1A3D32"));
                    SubscriptionBadgeText.Text = "Active";
                    SubscriptionBadgeText.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#4EC9B0"));
                }
                else if (subscription.Status == "trialing")
                {
                    SubscriptionBadge.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#2D3748"));
                    SubscriptionBadgeText.Text = "Trial";
                    SubscriptionBadgeText.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#A0AEC0"));
                }

                // Renewal/expiry date
                if (!string.IsNullOrEmpty(subscription.Expires) &&
                    DateTime.TryParse(subscription.Expires, out var expiresDate))
                {
                    // The date prints as an abbreviated month, a day without a leading zero and a
                    // four-digit year. When Expires is empty or does not parse,
                    // SubscriptionDetailsText keeps its previous text.
                    if (subscription.CancelAtPeriodEnd)
                    {
                        SubscriptionDetailsText.Text = $"Cancels on {expiresDate:MMM d, yyyy}";
                    }
                    else
                    {
                        SubscriptionDetailsText.Text = $"Renews on {expiresDate:MMM d, yyyy}";
                    }
                }

                // Features
                CloudSyncFeature.Visibility = subscription.CloudSync ? Visibility.Visible : Visibility.Collapsed;
                // For example, MaxDevices 3 gives "Up to 3 devices".
                DeviceLimitText.Text = $"Up to {subscription.MaxDevices} devices";
            }
            else
            {
                // No subscription or inactive
                UpgradePanel.Visibility = Visibility.Visible;
                ManageSubscriptionButton.Visibility = Visibility.Collapsed;

                SubscriptionPlanText.Text = "Free";
                SubscriptionBadge.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#3D3D3D"));
                SubscriptionBadgeText.Text = "No Plan";
                SubscriptionBadgeText.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#808080"));
                SubscriptionDetailsText.Text = "Upgrade to unlock cloud sync";

                CloudSyncFeature.Visibility = Visibility.Collapsed;
                DeviceLimitText.Text = "1 device";
            }

            // Load device count
            await RefreshDeviceCountAsync();

            DebugLog.LogMethodExit("AccountDialog", "RefreshAccountInfoAsync", "success");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "RefreshAccountInfoAsync");
        }
    }

    /// <summary>
    /// A fresh client is built per call and given the current token. The text changes only when a
    /// result comes back with no error. For example, DeviceCount 2 and MaxDevices 3 give "2 of 3".
    /// On any failure the old count stays and the exception is only logged.
    /// </summary>
    private async Task RefreshDeviceCountAsync()
    {
        try
        {
            var apiClient = new AuthApiClient();
            apiClient.SetAccessToken(await AuthManager.Instance.GetAccessTokenAsync());

            var (result, error) = await apiClient.GetDevicesAsync();
            if (result != null && error == null)
            {
                DeviceCountText.Text = $"{result.DeviceCount} of {result.MaxDevices}";
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "RefreshDeviceCountAsync");
        }
    }

    /// <summary>
    /// Known plan codes map to display names, for example "pro_yearly" becomes "Pro Yearly". Any
    /// other non-empty code is shown unchanged, and null or empty gives "Unknown".
    /// </summary>
    private string FormatPlanName(string plan)
    {
        if (string.IsNullOrEmpty(plan))
            return "Unknown";

        return plan switch
        {
            "pro_monthly" => "Pro Monthly",
            "pro_yearly" => "Pro Yearly",
            "team_monthly" => "Team Monthly",
            "team_yearly" => "Team Yearly",
            "starter_lifetime" => "Starter (Lifetime)",
            _ => plan
        };
    }

    private async void ResendVerification_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "ResendVerification_Click", "");

        if (_isLoading) return;

        try
        {
            SetLoading(true, "Sending verification email...");

            var apiClient = new AuthApiClient();
            apiClient.SetAccessToken(await AuthManager.Instance.GetAccessTokenAsync());

            var (response, error) = await apiClient.ResendVerificationAsync();
            // The API's error text, or a refusal's own, is shown as-is. The early return still runs
            // finally, which clears the overlay.
            if (error != null || response?.Success != true)
            {
                MessageBox.Show(error ?? response?.Error ?? "Failed to send verification email.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show("Verification email sent! Please check your inbox.",
                "Email Sent", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ResendVerification_Click");
            MessageBox.Show("Failed to send verification email.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// The portal URL is opened with UseShellExecute so the operating system hands it to the
    /// default browser. Change polling starts only when a URL came back. An error string is shown
    /// as is, and a missing URL without an error does nothing visible.
    /// </summary>
    private async void ManageSubscription_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "ManageSubscription_Click", "");

        if (_isLoading) return;

        try
        {
            SetLoading(true, "Opening billing portal...");

            var apiClient = new AuthApiClient();
            apiClient.SetAccessToken(await AuthManager.Instance.GetAccessTokenAsync());

            var (result, error) = await apiClient.CreateCustomerPortalAsync();
            if (error != null)
            {
                MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The early return above still runs finally, so the overlay is cleared on every path.
            if (result?.PortalUrl != null)
            {
                // Open in browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = result.PortalUrl,
                    UseShellExecute = true
                });

                // Start polling for subscription changes (cancel, upgrade, etc.)
                StartSubscriptionChangePolling();
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ManageSubscription_Click");
            MessageBox.Show("Could not open billing portal. Please try again.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// Works the same way as ManageSubscription_Click, but asks for a checkout session for the
    /// fixed plan code and starts activation polling instead of change polling.
    /// </summary>
    private async void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "Upgrade_Click", "");

        if (_isLoading) return;

        try
        {
            SetLoading(true, "Creating checkout session...");

            var apiClient = new AuthApiClient();
            apiClient.SetAccessToken(await AuthManager.Instance.GetAccessTokenAsync());

            // Default to Pro monthly for initial upgrade
            var (result, error) = await apiClient.CreateSubscriptionCheckoutAsync("pro_monthly");

            if (error != null)
            {
                MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // With no error and no CheckoutUrl, the dialog just drops the overlay without a
            // message.
            if (result?.CheckoutUrl != null)
            {
                // Open in browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = result.CheckoutUrl,
                    UseShellExecute = true
                });

                // Start polling for subscription activation
                StartSubscriptionPolling();
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "Upgrade_Click");
            MessageBox.Show("Could not open checkout. Please try again.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so the UI is only touched through Dispatcher.InvokeAsync. The
    /// loop ends at the first poll that sees an active subscription, when the timeout passes, or
    /// when it is cancelled.
    /// </summary>
    private void StartSubscriptionPolling()
    {
        DebugLog.LogMethodEntry("AccountDialog", "StartSubscriptionPolling", "");

        // Stop any existing polling
        _subscriptionPollCts?.Cancel();
        _subscriptionPollCts = new CancellationTokenSource();
        var token = _subscriptionPollCts.Token;

        // Poll every 3 seconds for up to 5 minutes
        _ = Task.Run(async () =>
        {
            // Elapsed time is checked before each wait. With a 3-second delay, about 100 polls fit
            // before the check exceeds 5 minutes.
            var startTime = DateTime.UtcNow;
            var maxDuration = TimeSpan.FromMinutes(5);

            DebugLog.Log("AccountDialog", "Starting subscription polling loop");

            while (!token.IsCancellationRequested)
            {
                if (DateTime.UtcNow - startTime > maxDuration)
                {
                    DebugLog.Log("AccountDialog", "Subscription polling timeout reached");
                    break;
                }

                try
                {
                    // Waiting first means the first refresh happens 3 seconds after the browser
                    // opens. Cancellation during the wait throws OperationCanceledException,
                    // caught below to leave the loop.
                    await Task.Delay(3000, token);

                    var success = await AuthManager.Instance.RefreshUserInfoAsync();
                    DebugLog.Log("AccountDialog", $"Subscription poll result: success={success}");

                    // A false result or a still-inactive subscription just leads to the next wait.
                    // Other exceptions are logged and do not stop the loop.
                    if (success)
                    {
                        var subscription = AuthManager.Instance.Subscription;
                        if (subscription is { IsActive: true })
                        {
                            DebugLog.Log("AccountDialog", "Subscription now active: " + subscription.Plan);

                            // The refresh and the sync start run on the UI thread, because
                            // RefreshAccountInfoAsync writes to window elements.
                            await Dispatcher.InvokeAsync(async () =>
                            {
                                await RefreshAccountInfoAsync();

                                // Initialize cloud sync if now enabled
                                if (subscription.CloudSync)
                                {
                                    DebugLog.Log("AccountDialog", "Initializing cloud sync after subscription activation");
                                    await Sync.SyncManager.Instance.InitializeAsync();
                                }
                            });

                            // Stop polling
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    DebugLog.Log("AccountDialog", "Subscription polling cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    DebugLog.LogException(ex, "SubscriptionPolling");
                }
            }

            DebugLog.LogMethodExit("AccountDialog", "StartSubscriptionPolling", "polling ended");
        }, token);
    }

    /// <summary>
    /// Called from Closed. Afterwards the field is null, so a later Start call's Cancel on it is
    /// skipped.
    /// </summary>
    private void StopSubscriptionPolling()
    {
        DebugLog.LogMethodEntry("AccountDialog", "StopSubscriptionPolling", "");

        _subscriptionPollCts?.Cancel();
        _subscriptionPollCts?.Dispose();
        _subscriptionPollCts = null;
    }

    /// <summary>
    /// Start polling to detect subscription changes (cancel, upgrade, downgrade).
    /// Polls every 3 seconds for up to 5 minutes.
    /// </summary>
    private void StartSubscriptionChangePolling()
    {
        DebugLog.LogMethodEntry("AccountDialog", "StartSubscriptionChangePolling", "");

        // Stop any existing polling
        _subscriptionPollCts?.Cancel();
        _subscriptionPollCts = new CancellationTokenSource();
        var token = _subscriptionPollCts.Token;

        // Record current subscription state to detect changes
        var initialSub = AuthManager.Instance.Subscription;
        // A missing subscription is recorded as false and empty strings. If a subscription appears
        // later with any status or plan, that counts as a change.
        var initialCancelAtPeriodEnd = initialSub?.CancelAtPeriodEnd ?? false;
        var initialStatus = initialSub?.Status ?? "";
        var initialPlan = initialSub?.Plan ?? "";

        _ = Task.Run(async () =>
        {
            var startTime = DateTime.UtcNow;
            var maxDuration = TimeSpan.FromMinutes(5);

            DebugLog.Log("AccountDialog", $"Starting subscription change polling (initial: cancel={initialCancelAtPeriodEnd}, status={initialStatus})");

            while (!token.IsCancellationRequested)
            {
                if (DateTime.UtcNow - startTime > maxDuration)
                {
                    DebugLog.Log("AccountDialog", "Subscription change polling timeout reached");
                    break;
                }

                try
                {
                    await Task.Delay(3000, token);

                    var success = await AuthManager.Instance.RefreshUserInfoAsync();
                    if (success)
                    {
                        var subscription = AuthManager.Instance.Subscription;
                        var newCancelAtPeriodEnd = subscription?.CancelAtPeriodEnd ?? false;
                        var newStatus = subscription?.Status ?? "";
                        var newPlan = subscription?.Plan ?? "";

                        // Check if subscription changed (cancellation, status change, plan upgrade)
                        if (newCancelAtPeriodEnd != initialCancelAtPeriodEnd ||
                            newStatus != initialStatus ||
                            newPlan != initialPlan)
                        {
                            DebugLog.Log("AccountDialog", $"Subscription changed: cancel={newCancelAtPeriodEnd}, status={newStatus}, plan={newPlan}");

                            await Dispatcher.InvokeAsync(async () =>
                            {
                                await RefreshAccountInfoAsync();
                            });

                            // Update initial state to prevent repeated updates
                            initialCancelAtPeriodEnd = newCancelAtPeriodEnd;
                            initialStatus = newStatus;
                            initialPlan = newPlan;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    DebugLog.Log("AccountDialog", "Subscription change polling cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    DebugLog.LogException(ex, "SubscriptionChangePolling");
                }
            }

            DebugLog.LogMethodExit("AccountDialog", "StartSubscriptionChangePolling", "polling ended");
        }, token);
    }

    /// <summary>
    /// ShowDialog blocks until DevicesDialog closes, so the count is fetched only afterwards. The
    /// refresh is not awaited, and its own catch logs any failure.
    /// </summary>
    private void ManageDevices_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "ManageDevices_Click", "");

        var dialog = new DevicesDialog
        {
            Owner = this
        };
        dialog.ShowDialog();

        // Refresh device count after closing
        _ = RefreshDeviceCountAsync();
    }

    /// <summary>
    /// No is the safe default: anything but Yes returns before any state changes.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("AccountDialog", "SignOut_Click", "");

        var result = MessageBox.Show(
            "Are you sure you want to sign out?",
            "Sign Out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            SetLoading(true, "Signing out...");

            // Shutdown sync before logging out
            Sync.SyncManager.Instance.Shutdown();

            await AuthManager.Instance.LogoutAsync();
            // Callers read SignedOut, together with DialogResult, to learn that the session ended
            // inside this dialog.
            SignedOut = true;

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SignOut_Click");
            MessageBox.Show("Failed to sign out.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// A null message keeps the previous overlay text, so callers that only hide the overlay pass
    /// nothing.
    /// </summary>
    private void SetLoading(bool loading, string? message = null)
    {
        _isLoading = loading;
        LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;

        if (message != null)
        {
            LoadingText.Text = message;
        }
    }
}

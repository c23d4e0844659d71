/*
 * Code-behind for a WPF activation window that offers two ways in: a license key checked through
 * the supplied LicenseManager, or an account sign-in through the AuthManager singleton, where only
 * an active subscription counts as activation. The same window also handles account registration
 * and password-reset requests. Radio-button handlers switch which panel and form is visible, and
 * Enter in an input runs the action of whichever form is showing. Every network action follows one
 * sequence: return if busy, validate and show inline errors, SetLoading(true), await the call,
 * report the result, then SetLoading(false) in a finally block. On success the window sets
 * ActivationSuccessful and ActivatedViaSubscription, sets DialogResult to true and closes, so the
 * caller reads both flags once it returns.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.Auth;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor
{
    /// <summary>
    /// Dialog shown when user needs to activate CyvaNor
    /// </summary>
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// Supplied by the caller and used only for license-key activation; account actions go
        /// through AuthManager.Instance instead.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// True while an awaited request is in flight. Each async handler returns at once while it
        /// is set, so repeated clicks or Enter presses cannot start a second request. SetLoading is
        /// the only method that writes it.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Whether activation was successful
        /// </summary>
        public bool ActivationSuccessful { get; private set; }

        /// <summary>
        /// Whether the activation was through subscription (via login)
        /// </summary>
        public bool ActivatedViaSubscription { get; private set; }

        // Store URL
        private const string PurchaseUrl = "https://store.example/buy";
        /// <summary>
        /// The fallback message boxes in the two browser handlers spell out these addresses in
        /// their own text, so changing a constant also means changing that text.
        /// </summary>
        private const string SubscribeUrl = "https://store.example/subscribe";

        /// <summary>
        /// When status is null, the status message is left as the window's markup defines it.
        /// </summary>
        public ActivationDialog(LicenseManager licenseManager, LicenseStatus? status = null)
        {
            InitializeComponent();
            DebugLog.LogMethodEntry(nameof(ActivationDialog), "Constructor", $"status={status?.Type}");
            _licenseManager = licenseManager;

            // Update status message based on the reason for activation
            if (status != null)
            {
                UpdateStatusMessage(status);
            }

            // Focus the email input when showing account tab
            LoginEmailInput.Focus();
        }

        private void UpdateStatusMessage(LicenseStatus status)
        {
            // Only the Error case uses the status's own Message, and it falls back to generic text
            // when that is null. Any type not listed gets the same text as LicenseRequired.
            StatusText.Text = status.Type switch
            {
                LicenseStatusType.TrialExpired =>
                    "Your 14-day trial has expired. Subscribe or sign in to continue.",
                LicenseStatusType.LicenseRequired =>
                    "Sign in to access your subscription, or enter a license key.",
                LicenseStatusType.NoInternet =>
                    "Internet connection required. Enter a license key for offline use.",
                LicenseStatusType.InvalidSignature =>
                    "License verification failed. Sign in or enter your license key.",
                LicenseStatusType.Error =>
                    status.Message ?? "An error occurred. Please activate to continue.",
                _ => "Sign in to access your subscription, or enter a license key."
            };
        }

        #region Tab Handling

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the window's markup is still being built. Returning
            // until the window has loaded stops the handler from touching controls before the
            // window is ready.
            if (!IsLoaded) return;

            // Clear errors when switching tabs
            ClearAllErrors();

            // IsChecked is a bool?, so it is compared with true. If neither tab is checked, the
            // only effect is the cleared errors.
            if (LicenseKeyTab.IsChecked == true)
            {
                DebugLog.Log(nameof(ActivationDialog), "Switched to License Key tab");
                LicenseKeyPanel.Visibility = Visibility.Visible;
                AccountPanel.Visibility = Visibility.Collapsed;
                LicenseKeyInput.Focus();
            }
            else if (AccountTab.IsChecked == true)
            {
                DebugLog.Log(nameof(ActivationDialog), "Switched to Account tab");
                LicenseKeyPanel.Visibility = Visibility.Collapsed;
                AccountPanel.Visibility = Visibility.Visible;
                // Entering the account tab always resets it to the login view. It also restores
                // AccountSubTabs, which ForgotPassword_Click hides, and checks LoginSubTab.
                AccountSubTabs.Visibility = Visibility.Visible;
                LoginForm.Visibility = Visibility.Visible;
                RegisterForm.Visibility = Visibility.Collapsed;
                ForgotPasswordForm.Visibility = Visibility.Collapsed;
                LoginSubTab.IsChecked = true;
                LoginEmailInput.Focus();
            }
        }

        private void AccountSubTab_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;

            // Clear errors when switching tabs
            ClearAllErrors();

            if (LoginSubTab.IsChecked == true)
            {
                DebugLog.Log(nameof(ActivationDialog), "Switched to Login sub-tab");
                LoginForm.Visibility = Visibility.Visible;
                RegisterForm.Visibility = Visibility.Collapsed;
                ForgotPasswordForm.Visibility = Visibility.Collapsed;
                LoginEmailInput.Focus();
            }
            else if (RegisterSubTab.IsChecked == true)
            {
                DebugLog.Log(nameof(ActivationDialog), "Switched to Register sub-tab");
                LoginForm.Visibility = Visibility.Collapsed;
                RegisterForm.Visibility = Visibility.Visible;
                ForgotPasswordForm.Visibility = Visibility.Collapsed;
                RegisterEmailInput.Focus();
            }
        }

        #endregion

        #region License Key Activation

        private void LicenseKeyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Auto-format with dashes
            var text = LicenseKeyInput.Text.Replace("-", "").ToUpper();
            // The key is normalised by removing dashes, upper-casing and cutting it to 16
            // characters. The loop below then inserts a dash before every fourth character. For
            // example, "abcd1234e" becomes "ABCD1234E" and then "ABCD-1234-E".
            if (text.Length > 16) text = text.Substring(0, 16);

            var formatted = "";
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && i % 4 == 0) formatted += "-";
                formatted += text[i];
            }

            // Assigning Text raises TextChanged again. On that second pass the text is already
            // formatted, so this comparison fails and the recursion stops.
            if (formatted != LicenseKeyInput.Text)
            {
                var caretIndex = LicenseKeyInput.CaretIndex;
                var previousLength = LicenseKeyInput.Text.Length;
                LicenseKeyInput.Text = formatted;
                // When a dash was added, the caret moves one extra place so it stays after the
                // typed character. For example, typing "e" at caret 10 in "ABCD-1234" gives
                // "ABCD-1234e" (length 10), which reformats to "ABCD-1234-E" (length 11), so the
                // caret becomes min(11, 10 + 1) = 11.
                LicenseKeyInput.CaretIndex = Math.Min(formatted.Length, caretIndex + (formatted.Length > previousLength ? 1 : 0));
            }

            // The button tracks the key format on every edit, and any earlier license error is
            // hidden as soon as the user types.
            ActivateLicenseButton.IsEnabled = IsValidKeyFormat(LicenseKeyInput.Text);
            LicenseErrorText.Visibility = Visibility.Collapsed;
        }

        private static bool IsValidKeyFormat(string key)
        {
            return ValidationHelpers.IsValidLicenseKeyFormat(key);
        }

        private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogMethodEntry(nameof(ActivationDialog), nameof(ActivateLicenseButton_Click));
            // The key is checked again here because Enter handling or a stale enabled state could
            // reach this handler without going through the TextChanged check.
            if (_isLoading) return;

            var key = LicenseKeyInput.Text.Trim();
            if (!IsValidKeyFormat(key))
            {
                ShowLicenseError("Please enter a valid license key in format: XXXX-XXXX-XXXX-XXXX");
                return;
            }

            SetLoading(true, "Activating license...");

            try
            {
                var result = await _licenseManager.ActivateLicenseAsync(key);

                if (result.Success)
                {
                    DebugLog.Log(nameof(ActivationDialog), "License activation successful");
                    ActivationSuccessful = true;
                    ActivatedViaSubscription = false;
                    // Both flags are set before DialogResult, so they are already correct when the
                    // caller regains control.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    DebugLog.LogWarning(nameof(ActivationDialog), $"License activation failed: {result.ErrorMessage}");
                    // A failed result with no ErrorMessage falls back to a generic prompt.
                    ShowLicenseError(result.ErrorMessage ?? "Activation failed. Please try again.");
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ActivateLicenseButton_Click");
                // Unlike the account handlers, which show generic text, this shows the exception's
                // own message to the user.
                ShowLicenseError($"Error: {ex.Message}");
            }
            finally
            {
                // Runs on success, failure and exception alike, so the overlay always goes away
                // and the buttons come back. On success this happens after Close has been called.
                SetLoading(false);
            }
        }

        private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; on .NET
                // Core and later it defaults to false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = PurchaseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "BuyLicenseButton_Click");
                MessageBox.Show(
                    "Could not open browser. Please visit: https://store.example/buy",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        #endregion

        #region Account Login/Register

        /// <summary>
        /// Same pattern as BuyLicenseButton_Click. SetLoading does not disable the button wired to
        /// this handler, and this handler does not check _isLoading.
        /// </summary>
        private void SubscribeButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogMethodEntry(nameof(ActivationDialog), nameof(SubscribeButton_Click));
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = SubscribeUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "SubscribeButton_Click");
                MessageBox.Show(
                    "Could not open browser. Please visit: https://store.example/subscribe",
                    "CyvaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogMethodEntry(nameof(ActivationDialog), nameof(LoginButton_Click));
            if (_isLoading) return;

            // Clearing first means an error left over from a previous attempt disappears even if
            // validation passes.
            ClearLoginErrors();

            var email = LoginEmailInput.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces are part of it.
            var password = LoginPasswordInput.Password;

            // Validate inputs
            if (string.IsNullOrEmpty(email))
            {
                // The checks run in this order: empty email, malformed email, empty password. The
                // first failure shows its message, focuses that field and stops.
                ShowLoginError("Please enter your email address.");
                LoginEmailInput.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                ShowLoginError("Please enter a valid email address.");
                LoginEmailInput.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowLoginError("Please enter your password.");
                LoginPasswordInput.Focus();
                return;
            }

            SetLoading(true, "Signing in...");

            try
            {
                var result = await AuthManager.Instance.LoginAsync(email, password);

                if (result.Success)
                {
                    // A successful login alone does not activate the window. It must also report
                    // an active subscription; otherwise the window stays open with an error and
                    // both flags stay false.
                    DebugLog.Log(nameof(ActivationDialog), "Login successful, checking subscription");

                    // Check if user has an active subscription
                    if (AuthManager.Instance.HasActiveSubscription)
                    {
                        DebugLog.Log(nameof(ActivationDialog), "User has active subscription, activation successful");
                        ActivationSuccessful = true;
                        ActivatedViaSubscription = true;
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        // User logged in but no active subscription
                        DebugLog.LogWarning(nameof(ActivationDialog), "User logged in but no active subscription");
                        ShowLoginError("Your account does not have an active subscription. Please purchase a subscription or use a license key.");
                    }
                }
                else if (result.MaxDevicesReached)
                {
                    // MaxDevicesReached is only looked at when Success is false, and it takes
                    // priority over the generic error path.
                    DebugLog.Log(nameof(ActivationDialog), "Max devices reached");
                    ShowLoginError("Maximum device limit reached. Please log out from another device first, or manage your devices at store.example/account");
                }
                else
                {
                    DebugLog.LogWarning(nameof(ActivationDialog), $"Login failed: {result.Error}");
                    // Server error text is passed through ErrorMessageMapper before it is shown; a
                    // null error becomes "Login failed" before mapping.
                    ShowLoginError(GetUserFriendlyError(result.Error ?? "Login failed"));
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "LoginButton_Click");
                ShowLoginError("An error occurred. Please try again.");
            }
            finally
            {
                SetLoading(false);
            }
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogMethodEntry(nameof(ActivationDialog), nameof(RegisterButton_Click));
            if (_isLoading) return;

            ClearRegisterErrors();

            var email = RegisterEmailInput.Text.Trim();
            var password = RegisterPasswordInput.Password;
            var confirmPassword = RegisterConfirmPasswordInput.Password;

            // Validate inputs
            if (string.IsNullOrEmpty(email))
            {
                ShowRegisterError("Please enter your email address.");
                RegisterEmailInput.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                ShowRegisterError("Please enter a valid email address.");
                RegisterEmailInput.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowRegisterError("Please enter a password.");
                RegisterPasswordInput.Focus();
                return;
            }

            // The eight-character minimum is enforced only here; login accepts any non-empty
            // password.
            if (password.Length < 8)
            {
                ShowRegisterError("Password must be at least 8 characters long.");
                RegisterPasswordInput.Focus();
                return;
            }

            // An ordinal string comparison, so the two passwords must match exactly, including
            // case and whitespace.
            if (password != confirmPassword)
            {
                ShowRegisterError("Passwords do not match.");
                RegisterConfirmPasswordInput.Focus();
                return;
            }

            SetLoading(true, "Creating account...");

            try
            {
                var result = await AuthManager.Instance.RegisterAsync(email, password);

                if (result.Success)
                {
                    DebugLog.Log(nameof(ActivationDialog), "Registration successful");
                    // Registration never activates the window. The user still has to sign in with
                    // an account that has a subscription.
                    ShowRegisterSuccess("Account created! Please check your email to verify, then purchase a subscription to activate CyvaNor.");

                    // Switch to login tab after a delay
                    await Task.Delay(3000);
                    // The pause above runs inside the try block, before finally calls
                    // SetLoading(false). So for these three seconds the overlay stays up,
                    // _isLoading stays true and the buttons stay disabled.
                    LoginSubTab.IsChecked = true;
                    // Called directly so the login form is shown and the register form hidden
                    // whether or not setting IsChecked raised the handler. The null arguments are
                    // fine because the handler reads neither one.
                    AccountSubTab_Changed(null, null);

                    // Pre-fill email
                    LoginEmailInput.Text = email;
                    // The email is pre-filled, so focus goes straight to the password.
                    LoginPasswordInput.Focus();
                }
                else
                {
                    DebugLog.LogWarning(nameof(ActivationDialog), $"Registration failed: {result.Error}");
                    ShowRegisterError(GetUserFriendlyError(result.Error ?? "Registration failed"));
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "RegisterButton_Click");
                ShowRegisterError("An error occurred. Please try again.");
            }
            finally
            {
                SetLoading(false);
            }
        }

        #endregion

        #region Forgot Password

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // This view hides the sub-tabs, so BackToLogin_Click or switching main tabs is the
            // only way back.
            DebugLog.Log(nameof(ActivationDialog), "Showing forgot password form");
            ClearAllErrors();

            // Hide sub-tabs and other forms
            AccountSubTabs.Visibility = Visibility.Collapsed;
            LoginForm.Visibility = Visibility.Collapsed;
            RegisterForm.Visibility = Visibility.Collapsed;
            ForgotPasswordForm.Visibility = Visibility.Visible;

            // Pre-fill email if entered in login form
            if (!string.IsNullOrEmpty(LoginEmailInput.Text))
            {
                // The login email is copied only when it is non-empty; otherwise whatever is
                // already in the reset field is kept.
                ForgotEmailInput.Text = LoginEmailInput.Text;
            }
            ForgotEmailInput.Focus();
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // RegisterForm is not touched here because ForgotPassword_Click already collapsed it.
            DebugLog.Log(nameof(ActivationDialog), "Back to login form");
            ClearAllErrors();

            // Show sub-tabs and login form
            AccountSubTabs.Visibility = Visibility.Visible;
            LoginSubTab.IsChecked = true;
            LoginForm.Visibility = Visibility.Visible;
            ForgotPasswordForm.Visibility = Visibility.Collapsed;
            LoginEmailInput.Focus();
        }

        private async void SendResetButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogMethodEntry(nameof(ActivationDialog), nameof(SendResetButton_Click));
            if (_isLoading) return;

            ClearForgotErrors();

            var email = ForgotEmailInput.Text.Trim();

            // Validate input
            if (string.IsNullOrEmpty(email))
            {
                ShowForgotError("Please enter your email address.");
                ForgotEmailInput.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                ShowForgotError("Please enter a valid email address.");
                ForgotEmailInput.Focus();
                return;
            }

            SetLoading(true, "Sending reset link...");

            try
            {
                // Call API directly for forgot password (doesn't need authentication)
                var client = new CyvaNor.Auth.AuthApiClient();
                // A new client is created for each request and its return value is ignored. Any
                // call that completes without throwing is reported as success.
                await client.ForgotPasswordAsync(email);

                // Always show success message (to not reveal if email exists)
                DebugLog.Log(nameof(ActivationDialog), "Password reset request sent");
                // The same message is shown whether or not the address is known, so the response
                // does not reveal which emails have accounts.
                ShowForgotSuccess("If an account exists with that email, we've sent a password reset link.");
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "SendResetButton_Click");
                ShowForgotError("An error occurred. Please try again.");
            }
            finally
            {
                SetLoading(false);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Enter runs the action of the first form, in login, register, forgot order, whose own
        /// Visibility is Visible. The handlers are called directly, so their _isLoading guards and
        /// validation still apply.
        /// </summary>
        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Determine which form is visible and trigger its action
                if (LoginForm.Visibility == Visibility.Visible)
                {
                    LoginButton_Click(sender, e);
                }
                else if (RegisterForm.Visibility == Visibility.Visible)
                {
                    RegisterButton_Click(sender, e);
                }
                else if (ForgotPasswordForm.Visibility == Visibility.Visible)
                {
                    SendResetButton_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// This is the single switch for busy state. Every async handler calls it with true before
        /// awaiting and with false in finally.
        /// </summary>
        private void SetLoading(bool loading, string? message = null)
        {
            _isLoading = loading;
            if (loading)
            {
                LoadingText.Text = message ?? "Loading...";
                LoadingOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }

            // Disable buttons while loading
            ActivateLicenseButton.IsEnabled = !loading && IsValidKeyFormat(LicenseKeyInput.Text);
            // The Activate button above also needs a well-formed key, matching
            // LicenseKeyInput_TextChanged, so ending the busy state does not enable it for a
            // malformed key.
            BuyLicenseButton.IsEnabled = !loading;
            LoginButton.IsEnabled = !loading;
            RegisterButton.IsEnabled = !loading;
            SendResetButton.IsEnabled = !loading;
        }

        /// <summary>
        /// The Clear methods below hide the success text as well as the error text, so this resets
        /// every message area in the window.
        /// </summary>
        private void ClearAllErrors()
        {
            LicenseErrorText.Visibility = Visibility.Collapsed;
            ClearLoginErrors();
            ClearRegisterErrors();
            ClearForgotErrors();
        }

        /// <summary>
        /// Each Clear method hides both the error and the success text of one form.
        /// </summary>
        private void ClearLoginErrors()
        {
            LoginErrorText.Visibility = Visibility.Collapsed;
            LoginSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ClearRegisterErrors()
        {
            RegisterErrorText.Visibility = Visibility.Collapsed;
            RegisterSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ClearForgotErrors()
        {
            ForgotErrorText.Visibility = Visibility.Collapsed;
            ForgotSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ShowLicenseError(string message)
        {
            LicenseErrorText.Text = message;
            LicenseErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each Show method sets the text, shows that element and hides its counterpart, so at most
        /// one of a form's two messages is visible.
        /// </summary>
        private void ShowLoginError(string message)
        {
            LoginErrorText.Text = message;
            LoginErrorText.Visibility = Visibility.Visible;
            LoginSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ShowLoginSuccess(string message)
        {
            LoginSuccessText.Text = message;
            LoginSuccessText.Visibility = Visibility.Visible;
            LoginErrorText.Visibility = Visibility.Collapsed;
        }

        private void ShowRegisterError(string message)
        {
            RegisterErrorText.Text = message;
            RegisterErrorText.Visibility = Visibility.Visible;
            RegisterSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ShowRegisterSuccess(string message)
        {
            RegisterSuccessText.Text = message;
            RegisterSuccessText.Visibility = Visibility.Visible;
            RegisterErrorText.Visibility = Visibility.Collapsed;
        }

        private void ShowForgotError(string message)
        {
            ForgotErrorText.Text = message;
            ForgotErrorText.Visibility = Visibility.Visible;
            ForgotSuccessText.Visibility = Visibility.Collapsed;
        }

        private void ShowForgotSuccess(string message)
        {
            ForgotSuccessText.Text = message;
            ForgotSuccessText.Visibility = Visibility.Visible;
            ForgotErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Delegates to ValidationHelpers, so login, register and reset all share one email rule.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            return ValidationHelpers.IsValidEmail(email);
        }

        /// <summary>
        /// Maps raw server error strings to display text through ErrorMessageMapper. Used for login
        /// and registration failures.
        /// </summary>
        private static string GetUserFriendlyError(string error)
        {
            return ErrorMessageMapper.GetUserFriendlyError(error);
        }

        #endregion
    }
}

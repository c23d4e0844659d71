/*
 * WPF sign-in window with three panels: login, registration and password reset. The tab radio
 * buttons and the forgot/back links switch which panel is visible. Each action follows the same
 * path: validate the trimmed email and the password fields, call SetLoading(true), await
 * AuthManager.Instance or an AuthApiClient, then show an error or success text on that panel. A
 * successful login or registration sets LoginSuccessful and DialogResult to true and closes the
 * window. The _isLoading flag, set only through SetLoading, is the state that keeps a second
 * request from starting while one is in flight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.Utilities;

namespace CyvaNor.Auth;

/// <summary>
/// Login dialog for CyvaNor authentication
/// </summary>
public partial class LoginDialog : Window
{
    /// <summary>
    /// True from SetLoading(true) until the finally block of the running handler. Pressing Enter
    /// calls the handlers directly and ignores disabled buttons, so this flag, not IsEnabled, is
    /// what stops a duplicate request.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Indicates if login was successful
    /// </summary>
    public bool LoginSuccessful { get; private set; }

    public LoginDialog()
    {
        // Must come first: the named XAML elements used below, such as LoginEmailInput, are only
        // assigned inside InitializeComponent.
        InitializeComponent();
        DebugLog.LogMethodEntry("LoginDialog", "Constructor");

        // Focus email input
        LoginEmailInput.Focus();
    }

    #region Tab and Panel Switching

    /// <summary>
    /// The IsLoaded guard skips any Checked event raised while the window is still being built,
    /// before the panels are ready. If neither tab is checked, only the error texts are cleared and
    /// the visible panel stays as it was.
    /// </summary>
    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        ClearAllErrors();

        if (LoginTab.IsChecked == true)
        {
            DebugLog.Log("LoginDialog", "Switched to Login tab");
            LoginPanel.Visibility = Visibility.Visible;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            Title = "Sign In to CyvaNor";
            LoginEmailInput.Focus();
        }
        else if (RegisterTab.IsChecked == true)
        {
            DebugLog.Log("LoginDialog", "Switched to Register tab");
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Visible;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            Title = "Create Account - CyvaNor";
            RegisterEmailInput.Focus();
        }
    }

    /// <summary>
    /// Hides both tab panels but leaves the tab check states alone. The email is copied only when
    /// the login box is non-empty, so an empty login field does not erase what the user typed here
    /// earlier.
    /// </summary>
    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.Log("LoginDialog", "Showing forgot password panel");
        ClearAllErrors();
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ForgotPasswordPanel.Visibility = Visibility.Visible;

        // Pre-fill email if available
        if (!string.IsNullOrEmpty(LoginEmailInput.Text))
        {
            ForgotEmailInput.Text = LoginEmailInput.Text;
        }

        ForgotEmailInput.Focus();
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.Log("LoginDialog", "Back to login panel");
        ClearAllErrors();
        // Checking LoginTab raises Tab_Changed only if it was not already checked. The visibility
        // lines below still show the login panel when the tab was already checked, as after
        // opening Forgot Password from the login tab.
        LoginTab.IsChecked = true;
        LoginPanel.Visibility = Visibility.Visible;
        ForgotPasswordPanel.Visibility = Visibility.Collapsed;
        LoginEmailInput.Focus();
    }

    #endregion

    #region Login

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LoginDialog", "LoginButton_Click");

        if (_isLoading) return;

        ClearLoginErrors();

        var email = LoginEmailInput.Text.Trim();
        var password = LoginPasswordInput.Password;

        // Validate inputs
        if (string.IsNullOrEmpty(email))
        {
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

        // Attempt login
        SetLoading(true, "Signing in...");

        try
        {
            var result = await AuthManager.Instance.LoginAsync(email, password);

            if (result.Success)
            {
                DebugLog.Log("LoginDialog", "Login successful");
                LoginSuccessful = true;
                DialogResult = true;
                Close();
                return;
            }

            // The device-limit case is tested before the generic failure path, so its fixed
            // message is shown instead of the mapped server error.
            if (result.MaxDevicesReached)
            {
                // Show device limit message
                DebugLog.Log("LoginDialog", "Max devices reached");
                ShowLoginError("Maximum device limit reached. Please log out from another device first.");
                return;
            }

            DebugLog.LogWarning("LoginDialog", $"Login failed: {result.Error}");
            // A null Error becomes "Login failed" before it goes to the mapper, so the mapper
            // always receives a string.
            ShowLoginError(GetUserFriendlyError(result.Error ?? "Login failed"));
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "LoginButton_Click");
            ShowLoginError("An error occurred. Please try again.");
        }
        finally
        {
            // This also runs after the success branch returns, so SetLoading(false) runs on a
            // window that has already closed.
            SetLoading(false);
        }
    }

    #endregion

    #region Register

    /// <summary>
    /// Registration checks run in this order: empty email, email format, empty password, minimum
    /// length, then confirmation match. For example, "abc1234" (7 characters) fails the length
    /// check, while "abc12345" (8 characters) passes it.
    /// </summary>
    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LoginDialog", "RegisterButton_Click");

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

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (password.Length < 8)
        {
            ShowRegisterError("Password must be at least 8 characters long.");
            RegisterPasswordInput.Focus();
            return;
        }

        if (password != confirmPassword)
        {
            ShowRegisterError("Passwords do not match.");
            RegisterConfirmPasswordInput.Focus();
            return;
        }

        // Attempt registration
        SetLoading(true, "Creating account...");

        try
        {
            var result = await AuthManager.Instance.RegisterAsync(email, password);

            if (result.Success)
            {
                DebugLog.Log("LoginDialog", "Registration successful");
                ShowRegisterSuccess("Account created! Please check your email to verify your account.");

                // Auto-login after registration
                await Task.Delay(2000);
                // During the two-second delay above, _isLoading is still true, so Enter presses
                // and clicks are ignored while the success message is shown. After that the window
                // closes as a successful login.
                LoginSuccessful = true;
                DialogResult = true;
                Close();
                return;
            }

            DebugLog.LogWarning("LoginDialog", $"Registration failed: {result.Error}");
            ShowRegisterError(GetUserFriendlyError(result.Error ?? "Registration failed"));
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

    /// <summary>
    /// The same email checks as login are applied, and there is no password field.
    /// </summary>
    private async void SendResetButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("LoginDialog", "SendResetButton_Click");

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

        // Send reset email
        SetLoading(true, "Sending reset link...");

        try
        {
            var client = new AuthApiClient();
            // The call's result is not inspected. The success text appears whenever the call
            // returns without throwing, and only an exception leads to the error text.
            await client.ForgotPasswordAsync(email);

            // Always show success even if email doesn't exist (to prevent enumeration)
            DebugLog.Log("LoginDialog", "Password reset email sent (or user not found)");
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

    #region Input Events

    /// <summary>
    /// Only Enter does anything here. The panels are checked in the order login, register, forgot,
    /// and the handler for the first visible one runs. Its own _isLoading check decides whether a
    /// request actually starts.
    /// </summary>
    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Determine which panel is visible and trigger appropriate action
            if (LoginPanel.Visibility == Visibility.Visible)
            {
                LoginButton_Click(sender, e);
            }
            else if (RegisterPanel.Visibility == Visibility.Visible)
            {
                RegisterButton_Click(sender, e);
            }
            else if (ForgotPasswordPanel.Visibility == Visibility.Visible)
            {
                SendResetButton_Click(sender, e);
            }
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// A null message falls back to "Loading...". Clearing the loading state re-enables all three
    /// action buttons together, whichever panel started the request.
    /// </summary>
    private void SetLoading(bool loading, string? message = null)
    {
        _isLoading = loading;

        if (loading)
        {
            LoadingText.Text = message ?? "Loading...";
            LoadingOverlay.Visibility = Visibility.Visible;
            LoginButton.IsEnabled = false;
            RegisterButton.IsEnabled = false;
            SendResetButton.IsEnabled = false;
        }
        else
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            LoginButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
            SendResetButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Called on every panel switch, so a message from one panel does not remain when the user
    /// comes back to it.
    /// </summary>
    private void ClearAllErrors()
    {
        ClearLoginErrors();
        ClearRegisterErrors();
        ClearForgotErrors();
    }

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

    /// <summary>
    /// Each Show method hides its panel's opposite text, so at most one of the error and success
    /// texts is visible per panel.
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
    /// Validates email format using shared helper.
    /// </summary>
    private static bool IsValidEmail(string email) =>
        ValidationHelpers.IsValidEmail(email);

    /// <summary>
    /// Maps API errors to user-friendly messages using shared helper.
    /// </summary>
    private static string GetUserFriendlyError(string error) =>
        ErrorMessageMapper.GetUserFriendlyError(error);

    #endregion

    #region Link Events

    private void Terms_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute set to true lets the operating system open the address in the
            // default browser, because Process.Start cannot run a URL as an executable. A failure
            // is only logged, and no message is shown to the user.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://app-vendor.example/terms",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "Terms_Click");
        }
    }

    #endregion
}

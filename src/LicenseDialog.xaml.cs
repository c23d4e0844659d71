/*
 * Collects a license key and activates it through LicenseManager. As the user types, the input is
 * reformatted into dash-separated groups of four, and Activate is enabled only when
 * ValidationHelpers accepts the format. Activation runs asynchronously: success closes the dialog
 * with DialogResult true, and failure or an exception shows an inline error. _isProcessing and
 * SetLoading together block re-entry and disable input while the call is pending. An optional
 * LicenseStatus selects the opening message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// Dialog for activating a license key.
/// </summary>
public partial class LicenseDialog : Window
{
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Guards against a second activation, because the async void handler returns control to the UI
    /// loop at its await.
    /// </summary>
    private bool _isProcessing;

    private const string PurchaseUrl = "https://store-portal.example/buy";

    public LicenseDialog(LicenseManager licenseManager, LicenseStatus? status = null)
    {
        InitializeComponent();
        _licenseManager = licenseManager;

        if (status != null)
        {
            UpdateStatusMessage(status);
        }
    }

    private void UpdateStatusMessage(LicenseStatus status)
    {
        // Error uses the status's own message when it has one, and any type not listed falls back
        // to a generic prompt.
        StatusText.Text = status.Type switch
        {
            LicenseStatusType.TrialExpired => "Your 14-day trial has expired. Enter a license key to continue using CyvaNor.",
            LicenseStatusType.LicenseRequired => "A license was previously activated on this machine. Enter your license key to continue.",
            LicenseStatusType.NoInternet => "Internet connection required for the free trial. Enter a license key for offline use.",
            LicenseStatusType.InvalidSignature => "License verification failed. Please check your internet connection or enter a valid license key.",
            LicenseStatusType.Error => status.Message ?? "An error occurred. Please enter your license key to continue.",
            _ => "Enter your license key to activate CyvaNor."
        };
    }

    private void LicenseKeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Auto-format as XXXX-XXXX-XXXX-XXXX
        string text = LicenseKeyInput.Text.Replace("-", "").ToUpper();

        // Limit to 16 characters
        if (text.Length > 16)
        {
            text = text[..16];
        }

        // Insert dashes
        var formatted = "";
        // A dash goes before indices 4, 8 and 12, so at most three are added; for example,
        // "abcd12345" becomes "ABCD-1234-5".
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                formatted += "-";
            }
            formatted += text[i];
        }

        // Text is reassigned only when it changed, because assigning it raises TextChanged again;
        // that second pass finds the text already formatted and stops.
        if (formatted != LicenseKeyInput.Text)
        {
            int caret = LicenseKeyInput.CaretIndex;
            int previousLength = LicenseKeyInput.Text.Length;
            LicenseKeyInput.Text = formatted;
            // If formatting lengthened the text with a new dash, the caret moves one further to
            // stay after the typed character: typing E into "ABCD" gives "ABCDE" with the caret at
            // 5, which becomes "ABCD-E" with the caret at 6.
            LicenseKeyInput.CaretIndex = Math.Min(formatted.Length, caret + (formatted.Length > previousLength ? 1 : 0));
        }

        ActivateButton.IsEnabled = IsValidKeyFormat(LicenseKeyInput.Text);
        // Any edit hides a stale error from the previous attempt.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private static bool IsValidKeyFormat(string key)
    {
        return ValidationHelpers.IsValidLicenseKeyFormat(key);
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing) return;

        string key = LicenseKeyInput.Text.Trim();
        if (!IsValidKeyFormat(key))
        {
            ShowError("Please enter a valid license key in format: XXXX-XXXX-XXXX-XXXX");
            return;
        }

        _isProcessing = true;
        SetLoading(true);

        try
        {
            var result = await _licenseManager.ActivateLicenseAsync(key);

            if (result.Success)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Activation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because an exception escaping an async void handler would
            // reach the dispatcher unhandled.
            DebugLog.LogException(ex, "License activation");
            ShowError($"Error: {ex.Message}");
        }
        finally
        {
            // Runs on every path, and SetLoading re-checks Activate against whatever text is now
            // present.
            _isProcessing = false;
            SetLoading(false);
        }
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser instead of
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = PurchaseUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "Opening purchase URL");
            MessageBox.Show(
                "Could not open browser. Please visit: https://store-portal.example/buy",
                "CyvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        // Activate comes back only if the current text still passes the same format check used
        // while typing.
        ActivateButton.IsEnabled = !isLoading && IsValidKeyFormat(LicenseKeyInput.Text);
        BuyButton.IsEnabled = !isLoading;
        LicenseKeyInput.IsEnabled = !isLoading;
    }
}

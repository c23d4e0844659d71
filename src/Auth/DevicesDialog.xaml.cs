/*
 * Lists the account's signed-in devices and signs other devices out. On load it sets the access
 * token from AuthManager, fetches the devices and fills the list with items tagged with their
 * DeviceInfo, marking the current device. Selecting a device other than the current one enables
 * sign-out. Sign-out calls LogoutDeviceAsync and then reloads the list. The API client is disposed
 * when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Utilities;

namespace CyvaNor.Auth;

/// <summary>
/// Lists the devices signed in to the account and signs a chosen one out remotely.
/// </summary>
public partial class DevicesDialog : Window
{
    private readonly AuthApiClient _apiClient = new();

    public DevicesDialog()
    {
        InitializeComponent();
        DebugLog.LogMethodEntry("DevicesDialog", "Constructor");
        // The client is kept for the window's lifetime, so it is disposed on Closed and not after
        // each call.
        Closed += (_, _) => _apiClient.Dispose();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        // Clears any earlier error before each load, including the reload after a sign-out.
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // A sign-out sets no token of its own and uses the one set here by the last load.
            _apiClient.SetAccessToken(await AuthManager.Instance.GetAccessTokenAsync());
            var (response, error) = await _apiClient.GetDevicesAsync();
            if (error != null || response == null || !response.Success)
            {
                // Uses the transport error first, then the server's error, then fixed text, and
                // maps that to user-facing text.
                ShowError(ErrorMessageMapper.GetUserFriendlyError(error ?? response?.Error ?? "Could not load devices."));
                return;
            }

            // The current device is the one this app signed in as.
            var currentId = AuthManager.Instance.DeviceId;
            // For example, a device named Laptop that matches currentId shows "Laptop (this
            // device) - last seen …". The Tag keeps the DeviceInfo for the selection and click
            // handlers.
            DeviceList.ItemsSource = response.Devices.Select(d => new ListBoxItem
            {
                Tag = d,
                Content = $"{d.DeviceName ?? d.DeviceId}{(d.DeviceId == currentId ? " (this device)" : "")}" +
                          (string.IsNullOrEmpty(d.LastSeen) ? "" : $" - last seen {d.LastSeen}")
            }).ToList();
            CountText.Text = $"{response.DeviceCount} of {response.MaxDevices} devices";
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "DevicesDialog.LoadDevicesAsync");
            ShowError("An error occurred. Please try again.");
        }
    }

    private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The button stays off with no selection or on the current device.
        SignOutDeviceButton.IsEnabled = (DeviceList.SelectedItem as ListBoxItem)?.Tag is DeviceInfo device && device.DeviceId != AuthManager.Instance.DeviceId;
    }

    private async void SignOutDevice_Click(object sender, RoutedEventArgs e)
    {
        if ((DeviceList.SelectedItem as ListBoxItem)?.Tag is not DeviceInfo device) return;
        DebugLog.LogMethodEntry("DevicesDialog", nameof(SignOutDevice_Click));

        // Blocks repeat clicks during the request. Only a later selection change turns it on
        // again.
        SignOutDeviceButton.IsEnabled = false;
        try
        {
            var (response, error) = await _apiClient.LogoutDeviceAsync(device.DeviceId);
            if (error != null || response == null || !response.Success)
            {
                ShowError(ErrorMessageMapper.GetUserFriendlyError(error ?? response?.Message ?? response?.Error ?? "Could not sign out the device."));
                return;
            }
            await LoadDevicesAsync();
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "DevicesDialog.SignOutDevice_Click");
            ShowError("An error occurred. Please try again.");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}

using System.Windows;
using CyvaNor.Auth;
using CyvaNor.Licensing;
using CyvaNor.Sync;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The toolbar's Account button.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Opens the account when signed in, the sign-in dialog otherwise. A sign-in starts cloud
    /// sync; a sign-out rechecks the licence. An active subscription after either dialog sets the
    /// licence status, as the Licence tab's sign-in does.
    /// </summary>
    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("MainWindow", nameof(AccountButton_Click));
        if (AuthManager.Instance.IsLoggedIn)
        {
            var account = new AccountDialog { Owner = this };
            account.ShowDialog();
            if (account.SignedOut && App.LicenseManager != null)
                App.UpdateLicenseStatus(await App.LicenseManager.CheckLicenseAsync());
        }
        else if (new LoginDialog { Owner = this }.ShowDialog() == true)
            await SyncManager.Instance.InitializeAsync();

        if (AuthManager.Instance.IsLoggedIn && AuthManager.Instance.HasActiveSubscription)
            App.UpdateLicenseStatus(LicenseStatus.SubscriptionActive(AuthManager.Instance.Subscription));
    }
}

using System.Windows;
using CyvaNor.Auth;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// The toolbar's Account button.
/// </summary>
public partial class MainWindow
{
    /// <summary>Opens the sign-in dialog.</summary>
    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("MainWindow", nameof(AccountButton_Click));
        var dialog = new LoginDialog { Owner = this };
        dialog.ShowDialog();
    }
}

/*
 * Lists the directories a TrustedLayoutManager records as trusted and lets the user revoke one or
 * all of them after a confirmation prompt. Initialize stores the manager and builds the list, and
 * each successful revoke calls RefreshList, which rebuilds ItemsSource from GetAll and wraps each
 * layout in a TrustedLayoutViewModel that supplies the display strings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Layouts;
using CyvaNor.Utilities;

namespace CyvaNor.Settings.Tabs;

/// <summary>
/// Settings tab for managing trusted layouts.
/// </summary>
public partial class TrustedLayoutsTab : UserControl
{
    /// <summary>
    /// Null until Initialize. While null, RefreshList shows an empty, disabled list and both revoke
    /// handlers return at once.
    /// </summary>
    private TrustedLayoutManager? _trustedLayoutManager;
    
    public TrustedLayoutsTab()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Initializes the tab with trusted layout manager.
    /// </summary>
    public void Initialize(TrustedLayoutManager trustedLayoutManager)
    {
        DebugLog.LogMethodEntry("TrustedLayoutsTab", "Initialize", "");
        
        _trustedLayoutManager = trustedLayoutManager;
        RefreshList();
        
        DebugLog.LogMethodExit("TrustedLayoutsTab", "Initialize", "");
    }
    
    /// <summary>
    /// Refreshes the trusted layouts list.
    /// </summary>
    public void RefreshList()
    {
        DebugLog.LogMethodEntry("TrustedLayoutsTab", "RefreshList", "");
        
        if (_trustedLayoutManager == null)
        {
            TrustedLayoutsList.ItemsSource = null;
            RevokeAllLayoutsButton.IsEnabled = false;
            DebugLog.LogWarning("TrustedLayoutsTab", "TrustedLayoutManager is null");
            return;
        }
        
        // ToList takes a fixed snapshot, so the enabled state and the logged count match exactly
        // what is bound.
        var trustedLayouts = _trustedLayoutManager.GetAll()
            .Select(layout => new TrustedLayoutViewModel(layout))
            .ToList();
        
        TrustedLayoutsList.ItemsSource = trustedLayouts;
        
        // Enable/disable revoke all button based on whether there are any layouts
        RevokeAllLayoutsButton.IsEnabled = trustedLayouts.Count > 0;
        
        DebugLog.LogState("TrustedLayoutsTab", $"Loaded {trustedLayouts.Count} trusted layouts");
        DebugLog.LogMethodExit("TrustedLayoutsTab", "RefreshList", "");
    }
    
    private void RevokeLayout_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("TrustedLayoutsTab", "RevokeLayout_Click", "");
        
        if (_trustedLayoutManager == null) return;
        
        // Only a Button whose Tag is a TrustedLayoutViewModel is acted on. Any other sender skips
        // straight to the exit log.
        if (sender is Button button && button.Tag is TrustedLayoutViewModel layout)
        {
            var result = MessageBox.Show(
                $"Revoke trust for:\n{layout.DirectoryPath}\n\nYou will be prompted to trust this layout again next time you open this directory.",
                "Revoke Trust",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                DebugLog.LogEvent("TrustedLayoutsTab", "LayoutRevoked", layout.DirectoryPath);
                // Trust is revoked by directory path, the same value shown in the prompt.
                _trustedLayoutManager.RevokeTrust(layout.DirectoryPath);
                RefreshList();
            }
        }
        
        DebugLog.LogMethodExit("TrustedLayoutsTab", "RevokeLayout_Click", "");
    }
    
    private void RevokeAllLayouts_Click(object sender, RoutedEventArgs e)
    {
        DebugLog.LogMethodEntry("TrustedLayoutsTab", "RevokeAllLayouts_Click", "");
        
        if (_trustedLayoutManager == null) return;
        
        var layouts = _trustedLayoutManager.GetAll();
        // With nothing trusted there is no prompt, and the exit log is skipped as well.
        if (layouts.Count == 0)
        {
            return;
        }
        
        // The count in the message is taken from the list read before anything is revoked.
        var result = MessageBox.Show(
            $"Revoke trust for all {layouts.Count} layout(s)?\n\nYou will be prompted to trust each layout again when you open their directories.",
            "Revoke All Trust",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        
        if (result == MessageBoxResult.Yes)
        {
            DebugLog.LogEvent("TrustedLayoutsTab", "AllLayoutsRevoked", $"count={layouts.Count}");
            _trustedLayoutManager.RevokeAll();
            RefreshList();
        }
        
        DebugLog.LogMethodExit("TrustedLayoutsTab", "RevokeAllLayouts_Click", "");
    }
}

/// <summary>
/// View model for displaying trusted layouts in the list.
/// </summary>
public class TrustedLayoutViewModel
{
    /// <summary>
    /// Properties read through to the wrapped layout each time they are bound rather than copying
    /// its values.
    /// </summary>
    private readonly TrustedLayout _layout;
    
    public TrustedLayoutViewModel(TrustedLayout layout)
    {
        _layout = layout;
    }
    
    public string DirectoryPath => _layout.DirectoryPath;
    
    public string DisplayName
    {
        get
        {
            // Show layout name if available, otherwise folder name
            if (!string.IsNullOrEmpty(_layout.LayoutName))
            {
                return _layout.LayoutName;
            }
            // GetFileName returns the last path segment, e.g. "C:\src\app" gives "app". A path
            // ending in a separator gives an empty name.
            return System.IO.Path.GetFileName(_layout.DirectoryPath);
        }
    }
    
    /// <summary>
    /// "g" formats the time as a short date and short time in the current culture.
    /// </summary>
    public string TrustedAtDisplay => $"Trusted: {_layout.TrustedAt:g}";
}

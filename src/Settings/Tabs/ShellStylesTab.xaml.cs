/*
 * Shows the shell styles held by a ShellStyleManager as a clickable list, beside an editor whose
 * font, size and color controls write each change straight back to the selected style through
 * UpdateStyle and redraw a four-line preview. Initialize must run first: it stores the manager,
 * fills the font combo and builds the list. Until then, or with a null manager, every change
 * handler returns early. Clicking a row records that style in _selectedShellStyle, highlights the
 * row and loads the style's values into the controls while _isUpdatingStyleControls is set, so
 * loading is not mistaken for an edit.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyvaNor.Controls;
using CyvaNor.Utilities;

namespace CyvaNor.Settings.Tabs;

/// <summary>
/// Settings tab for configuring per-shell styles.
/// </summary>
public partial class ShellStylesTab : UserControl
{
    /// <summary>
    /// Stays null until Initialize gets a manager; every handler checks it before touching styles.
    /// </summary>
    private ShellStyleManager? _shellStyleManager;
    /// <summary>
    /// Compared by reference with each row's Tag to decide highlighting, so it must be the same
    /// instance the list rows hold. It is null until a row is clicked, and edits are ignored until
    /// then.
    /// </summary>
    private ShellStyle? _selectedShellStyle;
    /// <summary>
    /// True only while UpdateStyleControls pushes a style's values into the controls, so the change
    /// handlers return instead of writing those values back.
    /// </summary>
    private bool _isUpdatingStyleControls;
    
    // Common monospace fonts
    private static readonly string[] CommonMonospaceFonts = new[]
    {
        "Cascadia Mono, Consolas, Courier New",
        "Cascadia Code, Cascadia Mono, Consolas",
        "Consolas, Courier New",
        "JetBrains Mono, Cascadia Mono, Consolas",
        "Fira Code, Cascadia Mono, Consolas",
        "Ubuntu Mono, Cascadia Mono, Consolas",
        "Source Code Pro, Cascadia Mono, Consolas",
        "Courier New"
    };
    
    public ShellStylesTab()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Initializes the tab with manager.
    /// </summary>
    public void Initialize(ShellStyleManager shellStyleManager)
    {
        DebugLog.LogMethodEntry("ShellStylesTab", "Initialize", "");
        
        _shellStyleManager = shellStyleManager;
        
        // Returning here leaves the font combo and the list empty, so the tab shows nothing to
        // edit.
        if (_shellStyleManager == null)
        {
            DebugLog.LogWarning("ShellStylesTab", "ShellStyleManager not provided, tab disabled");
            return;
        }
        
        // Populate font dropdown
        FontFamilyCombo.Items.Clear();
        // Each entry is a whole comma-separated fallback list, later passed unchanged to
        // FontFamily, which tries the names from left to right.
        foreach (var font in CommonMonospaceFonts)
        {
            FontFamilyCombo.Items.Add(new ComboBoxItem { Content = font });
        }
        
        // Load shell styles
        RefreshShellStylesList();
        
        DebugLog.LogMethodExit("ShellStylesTab", "Initialize", "");
    }
    
    /// <summary>
    /// Refreshes the list of shell styles.
    /// </summary>
    public void RefreshShellStylesList()
    {
        DebugLog.LogMethodEntry("ShellStylesTab", "RefreshShellStylesList", "");
        
        if (_shellStyleManager == null)
        {
            return;
        }
        
        // Rows are rebuilt from scratch, so the old Border rows, their handlers and their color
        // swatches are dropped on every refresh.
        ShellStylesList.Children.Clear();
        
        var allStyles = _shellStyleManager.GetAllStyles();
        
        // Sort with Default first, then alphabetically by name
        var sortedStyles = allStyles.OrderBy(s => s.ShellId == "default" ? "0" : s.DisplayName);
        
        // The sort key maps the "default" ShellId to "0", which puts it ahead of names that start
        // with a letter. For example, default, "PowerShell" and "Bash" come out as default, Bash,
        // PowerShell.
        foreach (var style in sortedStyles)
        {
            ShellStylesList.Children.Add(CreateShellStyleListItem(style));
        }
        
        DebugLog.LogState("ShellStylesTab", $"Loaded {allStyles.Count} shell styles");
        DebugLog.LogMethodExit("ShellStylesTab", "RefreshShellStylesList", "");
    }
    
    /// <summary>
    /// Builds one row: a Border whose Tag holds the style instance, with a 16px swatch of the
    /// style's background color (Gray is passed as the fallback to ParseColor) and the display
    /// name.
    /// </summary>
    private Border CreateShellStyleListItem(ShellStyle style)
    {
        var border = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = style
        };
        
        // Hover colors apply only to unselected rows, so entering or leaving the selected row
        // keeps its blue highlight.
        border.MouseEnter += (s, e) =>
        {
            if (border.Tag != _selectedShellStyle)
            {
                border.Background = new SolidColorBrush(Color.FromRgb(45, 45, 48));
            }
        };
        
        border.MouseLeave += (s, e) =>
        {
            if (border.Tag != _selectedShellStyle)
            {
                border.Background = System.Windows.Media.Brushes.Transparent;
            }
        };
        
        border.MouseLeftButtonDown += (s, e) =>
        {
            SelectShellStyle(style);
        };
        
        var grid = new Grid();
        // A fixed 24px column holds the 16px swatch; the star column gives the name the remaining
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        
        var colorPreview = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0x4F, 0x56)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(ShellStyle.ParseColor(style.BackgroundColor, Colors.Gray))
        };
        Grid.SetColumn(colorPreview, 0);
        grid.Children.Add(colorPreview);
        
        var nameText = new TextBlock
        {
            Text = style.DisplayName,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);
        
        border.Child = grid;
        return border;
    }
    
    /// <summary>
    /// Makes a style current: repaints every row (blue for the match, transparent for the rest),
    /// shows the editor panel and loads the style's values.
    /// </summary>
    private void SelectShellStyle(ShellStyle style)
    {
        DebugLog.LogMethodEntry("ShellStylesTab", "SelectShellStyle", $"shellId={style.ShellId}");
        
        _selectedShellStyle = style;
        
        // Update list selection visual
        foreach (var child in ShellStylesList.Children)
        {
            // Children that are not Borders are skipped and keep their background.
            if (child is Border border)
            {
                bool isSelected = border.Tag == style;
                border.Background = isSelected 
                    ? new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC)) 
                    : System.Windows.Media.Brushes.Transparent;
            }
        }
        
        ShellStyleEditorTitle.Text = $"{style.DisplayName} Settings";
        StyleEditorContent.Visibility = Visibility.Visible;
        
        UpdateStyleControls(style);
        
        DebugLog.LogMethodExit("ShellStylesTab", "SelectShellStyle", "");
    }
    
    private void UpdateStyleControls(ShellStyle style)
    {
        // The flag is raised before any control is written and cleared in finally, so a throwing
        // setter cannot leave the handlers muted.
        _isUpdatingStyleControls = true;
        
        try
        {
            FontFamilyCombo.Text = style.FontFamily;
            FontSizeSlider.Value = style.FontSize;
            FontSizeValue.Text = style.FontSize.ToString("F0");
            
            BackgroundColorButton.ColorHex = style.BackgroundColor;
            ForegroundColorButton.ColorHex = style.ForegroundColor;
            // A style with no CursorColor shows its foreground color on the cursor button.
            CursorColorButton.ColorHex = style.CursorColor ?? style.ForegroundColor;
            
            // Update preview
            UpdateStylePreview(style);
        }
        finally
        {
            _isUpdatingStyleControls = false;
        }
    }
    
    /// <summary>
    /// Redraws the preview from the style. Background and foreground that ParseColor cannot read
    /// fall back to dark gray (30,30,30) and light gray (204,204,204).
    /// </summary>
    private void UpdateStylePreview(ShellStyle style)
    {
        var bgColor = ShellStyle.ParseColor(style.BackgroundColor, Color.FromRgb(30, 30, 30));
        var fgColor = ShellStyle.ParseColor(style.ForegroundColor, Color.FromRgb(204, 204, 204));
        
        StylePreviewBorder.Background = new SolidColorBrush(bgColor);
        
        // One FontFamily and one brush are built and shared by all four preview lines.
        var fontFamily = new FontFamily(style.FontFamily);
        var fontSize = style.FontSize;
        var fgBrush = new SolidColorBrush(fgColor);
        
        PreviewLine1.FontFamily = fontFamily;
        PreviewLine1.FontSize = fontSize;
        PreviewLine1.Foreground = fgBrush;
        
        PreviewLine2.FontFamily = fontFamily;
        PreviewLine2.FontSize = fontSize;
        PreviewLine2.Foreground = fgBrush;
        
        PreviewLine3.FontFamily = fontFamily;
        PreviewLine3.FontSize = fontSize;
        PreviewLine3.Foreground = fgBrush;
        
        PreviewLine4.FontFamily = fontFamily;
        PreviewLine4.FontSize = fontSize;
        PreviewLine4.Foreground = fgBrush;
    }
    
    private void FontFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingStyleControls || _selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        // Text is updated only after SelectionChanged is raised, so the picked item is read.
        string fontFamily = (FontFamilyCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        // An empty selection, or an item whose content is not a string, is ignored.
        if (string.IsNullOrEmpty(fontFamily))
        {
            return;
        }
        
        DebugLog.LogEvent("ShellStylesTab", "FontFamilyCombo_SelectionChanged", $"fontFamily={fontFamily}");
        
        _selectedShellStyle.FontFamily = fontFamily;
        _shellStyleManager.UpdateStyle(_selectedShellStyle);
        UpdateStylePreview(_selectedShellStyle);
    }
    
    private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingStyleControls || _selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        double fontSize = FontSizeSlider.Value;
        // F0 rounds the label to whole points, e.g. 13.6 shows as "14", while the style keeps the
        // unrounded value.
        FontSizeValue.Text = fontSize.ToString("F0");
        
        DebugLog.LogEvent("ShellStylesTab", "FontSizeSlider_ValueChanged", $"fontSize={fontSize}");
        
        _selectedShellStyle.FontSize = fontSize;
        // LineHeight is derived as 1.3 times the font size, e.g. 14 gives 18.2.
        _selectedShellStyle.LineHeight = fontSize * 1.3;
        _shellStyleManager.UpdateStyle(_selectedShellStyle);
        UpdateStylePreview(_selectedShellStyle);
    }
    
    private void BackgroundColorButton_ColorChanged(object sender, string newColor)
    {
        if (_isUpdatingStyleControls || _selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        DebugLog.LogEvent("ShellStylesTab", "BackgroundColorButton_ColorChanged", $"color={newColor}");
        
        _selectedShellStyle.BackgroundColor = newColor;
        _shellStyleManager.UpdateStyle(_selectedShellStyle);
        UpdateStylePreview(_selectedShellStyle);
        
        // Refresh the list to update color preview
        RefreshShellStylesList();
        // The refresh drops all rows, including the one showing the old swatch color. Reselecting
        // restores the highlight on the new row and reloads the controls under the guard flag.
        SelectShellStyle(_selectedShellStyle);
    }
    
    private void ForegroundColorButton_ColorChanged(object sender, string newColor)
    {
        if (_isUpdatingStyleControls || _selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        DebugLog.LogEvent("ShellStylesTab", "ForegroundColorButton_ColorChanged", $"color={newColor}");
        
        _selectedShellStyle.ForegroundColor = newColor;
        _shellStyleManager.UpdateStyle(_selectedShellStyle);
        UpdateStylePreview(_selectedShellStyle);
    }
    
    private void CursorColorButton_ColorChanged(object sender, string newColor)
    {
        if (_isUpdatingStyleControls || _selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        DebugLog.LogEvent("ShellStylesTab", "CursorColorButton_ColorChanged", $"color={newColor}");
        
        // The preview has no cursor, so it is not redrawn here.
        _selectedShellStyle.CursorColor = newColor;
        _shellStyleManager.UpdateStyle(_selectedShellStyle);
    }
    
    private void ResetStyleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedShellStyle == null || _shellStyleManager == null)
        {
            return;
        }
        
        var result = MessageBox.Show(
            $"Reset {_selectedShellStyle.DisplayName} style to defaults?",
            "Reset Style",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        
        if (result == MessageBoxResult.Yes)
        {
            DebugLog.LogEvent("ShellStylesTab", "ResetStyleButton_Click", $"shellId={_selectedShellStyle.ShellId}");
            
            _shellStyleManager.ResetToDefault(_selectedShellStyle.ShellId);
            // The id is saved because SelectShellStyle below replaces _selectedShellStyle.
            var shellId = _selectedShellStyle.ShellId;
            RefreshShellStylesList();
            
            // Re-select the style
            var newStyle = _shellStyleManager.GetStyleForShell(shellId);
            // The style is fetched again by id rather than reusing the old reference, because
            // highlighting matches rows by reference to whatever the manager now returns.
            SelectShellStyle(newStyle);
        }
    }
}

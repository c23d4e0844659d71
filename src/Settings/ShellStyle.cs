using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CyvaNor.Settings;

/// <summary>
/// Font and colours of the terminal for one shell. ShellStyleManager keeps one per shell file
/// name; "default" is the fallback style. A new instance holds the renderer's defaults.
/// </summary>
public class ShellStyle
{
    public string ShellId { get; set; } = "default";
    public string DisplayName { get; set; } = "Default";

    /// <summary>
    /// A WPF fallback list, e.g. "Cascadia Mono, Consolas".
    /// </summary>
    public string FontFamily { get; set; } = "Cascadia Mono, Consolas, Courier New";
    public double FontSize { get; set; } = 14;

    /// <summary>
    /// Row height in pixels; 0 or less means FontSize × 1.3.
    /// </summary>
    public double LineHeight { get; set; } = 18;

    /// <summary>
    /// Colours are "#RRGGBB" or "#AARRGGBB".
    /// </summary>
    public string BackgroundColor { get; set; } = "#1E1E1E";
    public string ForegroundColor { get; set; } = "#CCCCCC";

    /// <summary>
    /// Null means the foreground colour.
    /// </summary>
    public string? CursorColor { get; set; }
    public string SelectionColor { get; set; } = "#B4007ACC";

    [JsonIgnore]
    public double EffectiveLineHeight => LineHeight > 0 ? LineHeight : FontSize * 1.3;

    [JsonIgnore]
    public Color ForegroundColorValue => ParseColor(ForegroundColor, Color.FromRgb(0xCC, 0xCC, 0xCC));

    [JsonIgnore]
    public Color BackgroundColorValue => ParseColor(BackgroundColor, Color.FromRgb(0x1E, 0x1E, 0x1E));

    [JsonIgnore]
    public Color CursorColorValue => ParseColor(CursorColor, ForegroundColorValue);

    [JsonIgnore]
    public Color SelectionColorValue => ParseColor(SelectionColor, Color.FromArgb(0xB4, 0x00, 0x7A, 0xCC));

    /// <summary>
    /// Returns the fallback for a null, empty or unreadable colour string.
    /// </summary>
    public static Color ParseColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;

        try
        {
            return ColorConverter.ConvertFromString(hex) is Color color ? color : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }
}

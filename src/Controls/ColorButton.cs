using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyvaNor.Controls;

/// <summary>
/// A button that shows a colour and its "#RRGGBB" text; a click opens the colour dialog.
/// </summary>
public class ColorButton : Button
{
    public static readonly DependencyProperty ColorHexProperty = DependencyProperty.Register(
        nameof(ColorHex), typeof(string), typeof(ColorButton),
        new PropertyMetadata("#000000", (d, e) => ((ColorButton)d).OnColorHexChanged((string)e.NewValue)));

    /// <summary>
    /// Raised with the new "#RRGGBB" value whenever ColorHex changes, also when it is set from code.
    /// </summary>
    public event EventHandler<string>? ColorChanged;

    public string ColorHex
    {
        get => (string)GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    public ColorButton()
    {
        Width = 100;
        Height = 24;
        OnColorHexChanged(ColorHex);
    }

    private void OnColorHexChanged(string hex)
    {
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (Exception)
        {
            color = Colors.Black;
        }
        Background = new SolidColorBrush(color);
        // Light text on dark colours, dark text on light ones.
        Foreground = color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 128 ? Brushes.Black : Brushes.White;
        Content = hex;
        ColorChanged?.Invoke(this, hex);
    }

    protected override void OnClick()
    {
        base.OnClick();
        var current = (Background as SolidColorBrush)?.Color ?? Colors.Black;
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            FullOpen = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            ColorHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
    }
}

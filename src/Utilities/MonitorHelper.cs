using System.Windows;

namespace CyvaNor.Utilities;

/// <summary>
/// A monitor as the settings list it: its bounds in pixels and whether it is the primary one.
/// </summary>
public record MonitorInfo(Rect Bounds, bool IsPrimary);

/// <summary>
/// The monitors in the system's order; AppSettings.PreferredMonitor is an index into this list.
/// </summary>
public static class MonitorHelper
{
    public static IEnumerable<MonitorInfo> GetAllMonitors() =>
        System.Windows.Forms.Screen.AllScreens.Select(s =>
            new MonitorInfo(new Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height), s.Primary));

    /// <summary>
    /// The working area of the monitor at the index in device-independent units (what a window's
    /// Left and Top take), or null when there is no such monitor.
    /// </summary>
    public static Rect? GetWorkArea(int index)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (index < 0 || index >= screens.Length)
            return null;

        // WPF units follow the system DPI: the primary screen's pixels over its WPF width.
        var scale = System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width / SystemParameters.PrimaryScreenWidth;
        var area = screens[index].WorkingArea;
        return new Rect(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale);
    }
}

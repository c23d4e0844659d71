using System.Text.Json.Serialization;

namespace CyvaNor.Models;

/// <summary>
/// Window display modes.
/// </summary>
public enum WindowMode
{
    /// <summary>
    /// As the first member, RememberLast is the default value of any unset WindowMode.
    /// </summary>
    RememberLast, // Use saved window state
    AlwaysMaximized,
    AlwaysWindowed // Always restore / fixed size window
}

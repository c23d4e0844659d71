using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfButton = System.Windows.Controls.Button;
using WpfPoint = System.Windows.Point;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using CyvaNor.Models;
using SystemIO = System.IO;

namespace CyvaNor.Services;

/// <summary>
/// The main window implements this so startup code can pass a command name, a direct exec string or
/// a shell. Any of the three may be null.
/// </summary>
public interface IStartupCommandHost
{
    string? InitialCommandName { get; set; }
    string? InitialDirectExec { get; set; }
    string? InitialShell { get; set; }
}

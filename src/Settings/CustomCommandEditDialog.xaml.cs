using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CyvaNor.Settings;

/// <summary>
/// Adds (command null) or edits a custom command. Result is a new object; in edit mode it keeps
/// the original Id and IsRegistered. The original is never changed.
/// </summary>
public partial class CustomCommandEditDialog : Window
{
    private readonly CustomCommand? _original;
    private readonly Func<string, string?, bool> _nameExists;
    private readonly ObservableCollection<CustomCommandStep> _steps = new();

    public CustomCommand? Result { get; private set; }

    public CustomCommandEditDialog(CustomCommand? command, Func<string, string?, bool> nameExists)
    {
        InitializeComponent();
        _original = command;
        _nameExists = nameExists;

        Title = command == null ? "Add Custom Command" : "Edit Custom Command";
        NameBox.Text = command?.Name ?? string.Empty;
        DisplayNameBox.Text = command?.DisplayName ?? string.Empty;
        EnabledBox.IsChecked = command?.IsEnabled ?? true;
        // Copies, so edits made before Cancel leave the original steps as they were.
        foreach (var step in command?.Steps ?? new List<CustomCommandStep>())
            _steps.Add(new CustomCommandStep { Text = step.Text, DelayAfterMs = step.DelayAfterMs, SendEnter = step.SendEnter });
        StepsGrid.ItemsSource = _steps;

        Loaded += (_, _) => NameBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // A cell still being edited is committed first, so its value is not lost.
        StepsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = "Enter a name.";
            return;
        }
        // The name becomes a file name and a word typed in the address bar.
        if (name.Contains(' ') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ErrorText.Text = "The name may not contain spaces or any of \\ / : * ? \" < > |.";
            return;
        }
        if (_nameExists(name, _original?.Id))
        {
            ErrorText.Text = $"A command named '{name}' already exists.";
            return;
        }

        Result = new CustomCommand
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString(),
            Name = name,
            DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? null : DisplayNameBox.Text.Trim(),
            IsEnabled = EnabledBox.IsChecked == true,
            IsRegistered = _original?.IsRegistered ?? false,
            Steps = _steps.ToList()
        };
        DialogResult = true;
    }
}

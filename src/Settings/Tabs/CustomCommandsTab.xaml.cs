/*
 * Builds a settings panel that lists custom commands as cards. Each card shows the command's name,
 * its optional display name, its registration status and a summary of its steps, with
 * Register/Unregister, Edit and Delete buttons. Initialize must run first, because every action
 * returns early while the command manager or registrar is null. Actions go through the registrar
 * to change Explorer registration and record the outcome on the command's IsRegistered flag. They
 * save or update through the manager, rebuild the whole list and report the result in a status
 * line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyvaNor.Utilities;

namespace CyvaNor.Settings.Tabs;

/// <summary>
/// Settings tab for managing custom registered commands.
/// </summary>
public partial class CustomCommandsTab : UserControl
{
	/// <summary>
	/// Both stay null until Initialize supplies them; handlers and RefreshCommandsList check them
	/// before use.
	/// </summary>
	private ICustomCommandManager? _commandManager;
	private ExplorerCommandRegistrar? _registrar;

	public CustomCommandsTab()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Initializes the tab with the command manager and registrar.
	/// </summary>
	public void Initialize(ICustomCommandManager commandManager, ExplorerCommandRegistrar registrar)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "Initialize");

		// The fields are assigned before the refresh because RefreshCommandsList shows nothing
		// while either is still null.
		_commandManager = commandManager;
		_registrar = registrar;

		RefreshCommandsList();
		UpdateButtonStates();

		DebugLog.LogMethodExit("CustomCommandsTab", "Initialize");
	}

	/// <summary>
	/// Refreshes the displayed commands list.
	/// </summary>
	public void RefreshCommandsList()
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "RefreshCommandsList");

		// The list is cleared before the null check, so a tab without a manager ends up empty
		// instead of keeping old cards.
		CommandsList.Children.Clear();

		if (_commandManager == null || _registrar == null)
		{
			DebugLog.LogWarning("CustomCommandsTab", "CommandManager or Registrar is null");
			return;
		}

		// With zero commands a centered placeholder replaces the cards, and the method returns
		// before the loop.
		if (_commandManager.Commands.Count == 0)
		{
			var emptyText = new TextBlock
			{
				Text = "No commands defined. Click '+ Add Command' to create one.",
				Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)),
				FontSize = 12,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 40, 0, 40)
			};
			CommandsList.Children.Add(emptyText);
			DebugLog.LogState("CustomCommandsTab", "No commands to display");
			return;
		}

		// Every refresh builds new cards, and each card's button handlers capture that card's
		// command object.
		foreach (var command in _commandManager.Commands)
		{
			CommandsList.Children.Add(CreateCommandItem(command));
		}

		DebugLog.LogState("CustomCommandsTab", $"Displayed {_commandManager.Commands.Count} commands");
		DebugLog.LogMethodExit("CustomCommandsTab", "RefreshCommandsList");
	}

	/// <summary>
	/// Builds one card as a two-column grid: the star column holds the text and takes the leftover
	/// width, and the auto column keeps the buttons at their natural size. It is only called from
	/// RefreshCommandsList after _registrar has been checked for null, which is why the
	/// null-forgiving operator is used on it below.
	/// </summary>
	private Border CreateCommandItem(CustomCommand command)
	{
		var border = new Border
		{
			Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30)),
			CornerRadius = new CornerRadius(6),
			Padding = new Thickness(12, 10, 12, 10),
			Margin = new Thickness(0, 0, 0, 8)
		};

		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// Left side: name, display name, registration status
		var leftPanel = new StackPanel();
		
		var topRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		
		var nameText = new TextBlock
		{
			Text = command.Name,
			Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
			FontSize = 14,
			FontWeight = FontWeights.SemiBold
		};
		topRow.Children.Add(nameText);

		// The display name is appended in parentheses only when it is non-empty, so Name "gs" with
		// DisplayName "Git status" shows as "gs (Git status)".
		if (!string.IsNullOrEmpty(command.DisplayName))
		{
			var displayNameText = new TextBlock
			{
				Text = $" ({command.DisplayName})",
				Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)),
				FontSize = 14
			};
			topRow.Children.Add(displayNameText);
		}

		// The status text and the button label come from the registrar's live check, not from
		// command.IsRegistered, so a card shows the registrar's view even if the stored flag
		// differs.
		var isRegistered = _registrar!.IsRegistered(command.Name);
		var statusText = new TextBlock
		{
			Text = isRegistered ? "Registered" : "Not registered",
			Foreground = new SolidColorBrush(isRegistered ? Color.FromRgb(0x4E, 0xC9, 0x4E) : Color.FromRgb(0x80, 0x80, 0x80)),
			FontSize = 11,
			Margin = new Thickness(8, 0, 0, 0)
		};
		topRow.Children.Add(statusText);

		leftPanel.Children.Add(topRow);

		// Steps summary
		var stepsSummary = command.GetStepsSummary();
		// The steps line is skipped only when the summary is exactly "(no steps)"; any other text,
		// including an empty string, produces a "Runs:" line.
		if (stepsSummary != "(no steps)")
		{
			var stepsText = new TextBlock
			{
				Text = $"Runs: {TruncateText(stepsSummary, 50)}",
				Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)),
				FontSize = 11,
				Margin = new Thickness(0, 4, 0, 0)
			};
			leftPanel.Children.Add(stepsText);
		}

		Grid.SetColumn(leftPanel, 0);
		grid.Children.Add(leftPanel);

		// Right side: action buttons
		var rightPanel = new StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};

		// Both the label and the colour follow isRegistered. The click handler calls
		// ToggleRegistration, which checks the registrar again instead of reusing this captured
		// value.
		var registerButton = CreateSmallButton(isRegistered ? "Unregister" : "Register", 
			isRegistered ? "#5A2D2D" : "#2D5A3D");
		registerButton.Click += (s, e) => ToggleRegistration(command);
		rightPanel.Children.Add(registerButton);

		var editButton = CreateSmallButton("Edit", "#3E3E42");
		editButton.Click += (s, e) => EditCommand(command);
		editButton.Margin = new Thickness(8, 0, 0, 0);
		rightPanel.Children.Add(editButton);

		var deleteButton = CreateSmallButton("Delete", "#5A2D2D");
		deleteButton.Click += (s, e) => DeleteCommand(command);
		deleteButton.Margin = new Thickness(8, 0, 0, 0);
		rightPanel.Children.Add(deleteButton);

		Grid.SetColumn(rightPanel, 1);
		grid.Children.Add(rightPanel);

		border.Child = grid;
		return border;
	}

	/// <summary>
	/// ColorConverter parses hex strings such as "#3E3E42". FindResource throws if "ModernButton"
	/// is not found in this control's resource lookup chain.
	/// </summary>
	private Button CreateSmallButton(string text, string bgColor)
	{
		return new Button
		{
			Content = text,
			Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)),
			Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
			BorderThickness = new Thickness(0),
			Padding = new Thickness(12, 6, 12, 6),
			FontSize = 11,
			Cursor = System.Windows.Input.Cursors.Hand,
			Style = (Style)FindResource("ModernButton")
		};
	}

	/// <summary>
	/// A null or empty input gives an empty string. Otherwise "\r" is removed and "\n" becomes a
	/// space, so "a\r\nb" turns into "a b", and then the text is cut. For example, a 60-character
	/// summary with maxLength 50 becomes its first 50 characters plus "...", 53 characters in all.
	/// </summary>
	private static string TruncateText(string text, int maxLength)
	{
		if (string.IsNullOrEmpty(text))
			return string.Empty;

		// Replace newlines with spaces for display
		text = text.Replace("\r", "").Replace("\n", " ");

		if (text.Length > maxLength)
			return text.Substring(0, maxLength) + "...";

		return text;
	}

	private void AddCommand_Click(object sender, RoutedEventArgs e)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "AddCommand_Click");

		if (_commandManager == null)
			return;

		// A null command means the dialog creates a new one. The duplicate check passes the
		// dialog's excludeId straight through to the manager.
		var editDialog = new CustomCommandEditDialog(null, (name, excludeId) => _commandManager.NameExists(name, excludeId))
		{
			Owner = Window.GetWindow(this)
		};

		// ShowDialog returns bool?, so a false or null result counts as a cancel, and a missing
		// Result is also ignored.
		if (editDialog.ShowDialog() == true && editDialog.Result != null)
		{
			// Nothing here registers the new command; that takes the card's Register button or
			// Register All.
			_commandManager.Add(editDialog.Result);
			RefreshCommandsList();
			UpdateButtonStates();
			SetStatus($"Command '{editDialog.Result.Name}' added.", false);
			DebugLog.LogEvent("CustomCommandsTab", "CommandAdded", editDialog.Result.Name);
		}

		DebugLog.LogMethodExit("CustomCommandsTab", "AddCommand_Click");
	}

	private void EditCommand(CustomCommand command)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "EditCommand", $"name={command.Name}");

		if (_commandManager == null || _registrar == null)
			return;

		// The duplicate check always excludes the edited command's own Id and ignores the
		// excludeId the dialog passes, so keeping the current name is not reported as a clash.
		var editDialog = new CustomCommandEditDialog(command, (name, excludeId) => _commandManager.NameExists(name, command.Id))
		{
			Owner = Window.GetWindow(this)
		};

		if (editDialog.ShowDialog() == true && editDialog.Result != null)
		{
			// If registered and name changed, need to unregister old and re-register new
			var nameChanged = !command.Name.Equals(editDialog.Result.Name, StringComparison.OrdinalIgnoreCase);
			var wasRegistered = _registrar.IsRegistered(command.Name);

			// Unregister runs before Update so the registrar still sees the old name on the
			// command. If it fails, the command is left unchanged.
			if (nameChanged && wasRegistered && _registrar.Unregister(command) != RegistrationResult.Success)
			{
				SetStatus($"Failed to unregister '{command.Name}'.", true);
				return;
			}

			// Update the command in the manager
			_commandManager.Update(command, editDialog.Result);
			var registerFailed = false;

			if (nameChanged && wasRegistered)
			{
				// Re-register with new name
				var updatedCommand = _commandManager.GetById(editDialog.Result.Id);
				if (updatedCommand != null)
				{
					// The stored flag is set to the outcome and saved. If GetById finds nothing,
					// no registration is attempted and registerFailed stays false.
					registerFailed = _registrar.Register(updatedCommand) != RegistrationResult.Success;
					updatedCommand.IsRegistered = !registerFailed;
					_commandManager.Save();
				}
			}

			// The command count is unchanged by an edit, so the bulk buttons are not updated here.
			RefreshCommandsList();
			SetStatus(registerFailed
				? $"Command '{editDialog.Result.Name}' updated, but registering it failed."
				: $"Command '{editDialog.Result.Name}' updated.", registerFailed);
			DebugLog.LogEvent("CustomCommandsTab", "CommandUpdated", editDialog.Result.Name);
		}

		DebugLog.LogMethodExit("CustomCommandsTab", "EditCommand");
	}

	private void DeleteCommand(CustomCommand command)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "DeleteCommand", $"name={command.Name}");

		if (_commandManager == null || _registrar == null)
			return;

		var result = MessageBox.Show(
			$"Are you sure you want to delete the command '{command.Name}'?\n\nThis will also unregister it from Windows.",
			"Delete Command",
			MessageBoxButton.YesNo,
			MessageBoxImage.Warning);

		// Any answer other than Yes leaves both the registration and the command untouched.
		if (result == MessageBoxResult.Yes)
		{
			// Unregister first; if that fails, the command is kept so its registration stays tracked
			if (_registrar.IsRegistered(command.Name) && _registrar.Unregister(command) != RegistrationResult.Success)
			{
				SetStatus($"Failed to unregister '{command.Name}'.", true);
				return;
			}

			// The command is removed only after it is no longer registered, or after a successful
			// unregister.
			_commandManager.Remove(command);
			RefreshCommandsList();
			UpdateButtonStates();
			SetStatus($"Command '{command.Name}' deleted.", false);
			DebugLog.LogEvent("CustomCommandsTab", "CommandDeleted", command.Name);
		}

		DebugLog.LogMethodExit("CustomCommandsTab", "DeleteCommand");
	}

	/// <summary>
	/// Which way to toggle comes from the registrar's current state, not the command's flag. On
	/// failure the flag is not changed and nothing is saved.
	/// </summary>
	private void ToggleRegistration(CustomCommand command)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "ToggleRegistration", $"name={command.Name}");

		if (_commandManager == null || _registrar == null)
			return;

		if (_registrar.IsRegistered(command.Name))
		{
			// Unregister
			var result = _registrar.Unregister(command);
			if (result == RegistrationResult.Success)
			{
				command.IsRegistered = false;
				_commandManager.Save();
				SetStatus($"'{command.Name}' unregistered.", false);
				DebugLog.LogEvent("CustomCommandsTab", "CommandUnregistered", command.Name);
			}
			else
			{
				SetStatus($"Failed to unregister '{command.Name}'.", true);
				DebugLog.LogWarning("CustomCommandsTab", $"Failed to unregister {command.Name}: {result}");
			}
		}
		else
		{
			// Check for conflicts
			if (_registrar.ConflictsWithSystemCommand(command.Name))
			{
				var confirm = MessageBox.Show(
					$"The command '{command.Name}' may conflict with an existing system command. Continue anyway?",
					"Potential Conflict",
					MessageBoxButton.YesNo,
					MessageBoxImage.Warning);

				if (confirm != MessageBoxResult.Yes)
					return;
			}

			// Register
			var result = _registrar.Register(command);
			if (result == RegistrationResult.Success)
			{
				command.IsRegistered = true;
				_commandManager.Save();
				SetStatus($"'{command.Name}' registered. You can now type it in Explorer.", false);
				DebugLog.LogEvent("CustomCommandsTab", "CommandRegistered", command.Name);
			}
			else if (result == RegistrationResult.LauncherNotFound)
			{
				SetStatus("Launcher not found. Ensure CyvaNorLauncher.exe is in the app directory.", true);
			}
			else if (result == RegistrationResult.AccessDenied)
			{
				SetStatus("Access denied. Try running as administrator.", true);
			}
			else
			{
				SetStatus($"Failed to register '{command.Name}'.", true);
				DebugLog.LogWarning("CustomCommandsTab", $"Failed to register {command.Name}: {result}");
			}
		}

		RefreshCommandsList();
		DebugLog.LogMethodExit("CustomCommandsTab", "ToggleRegistration");
	}

	private void RegisterAll_Click(object sender, RoutedEventArgs e)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "RegisterAll_Click");

		if (_commandManager == null || _registrar == null)
			return;

		// Only commands with IsEnabled set are considered, and ones the registrar already reports
		// as registered are skipped without being counted. For example, with 5 enabled commands, 2
		// already registered and 1 failing, the status reads "Registered 2 commands, 1 failed."
		var enabledCommands = _commandManager.Commands.Where(c => c.IsEnabled).ToList();
		var registeredCount = 0;
		var failedCount = 0;

		foreach (var command in enabledCommands)
		{
			if (!_registrar.IsRegistered(command.Name))
			{
				var result = _registrar.Register(command);
				if (result == RegistrationResult.Success)
				{
					command.IsRegistered = true;
					registeredCount++;
				}
				else
				{
					failedCount++;
				}
			}
		}

		// Save runs once after the loop, even when nothing changed.
		_commandManager.Save();
		RefreshCommandsList();

		// Any failure takes precedence and turns the status into an error, even if some
		// registrations succeeded.
		if (failedCount > 0)
			SetStatus($"Registered {registeredCount} commands, {failedCount} failed.", true);
		else if (registeredCount > 0)
			SetStatus($"Registered {registeredCount} commands.", false);
		else
			SetStatus("All commands are already registered.", false);

		DebugLog.LogEvent("CustomCommandsTab", "RegisterAll", $"registered={registeredCount}, failed={failedCount}");
		DebugLog.LogMethodExit("CustomCommandsTab", "RegisterAll_Click");
	}

	private void UnregisterAll_Click(object sender, RoutedEventArgs e)
	{
		DebugLog.LogMethodEntry("CustomCommandsTab", "UnregisterAll_Click");

		if (_commandManager == null || _registrar == null)
			return;

		var unregisteredCount = 0;
		// Unlike Register All, this walks every command regardless of IsEnabled. A failed
		// unregister leaves the flag as it is and is not counted.
		foreach (var command in _commandManager.Commands)
		{
			if (_registrar.IsRegistered(command.Name))
			{
				var result = _registrar.Unregister(command);
				if (result == RegistrationResult.Success)
				{
					command.IsRegistered = false;
					unregisteredCount++;
				}
			}
		}

		_commandManager.Save();
		RefreshCommandsList();

		// Only successful unregisters are reported, so when every attempt fails the status still
		// reads "No commands were registered."
		if (unregisteredCount > 0)
			SetStatus($"Unregistered {unregisteredCount} commands.", false);
		else
			SetStatus("No commands were registered.", false);

		DebugLog.LogEvent("CustomCommandsTab", "UnregisterAll", $"unregistered={unregisteredCount}");
		DebugLog.LogMethodExit("CustomCommandsTab", "UnregisterAll_Click");
	}

	/// <summary>
	/// The bulk buttons are enabled only when at least one command exists. Callers run this after
	/// Initialize, Add and Delete, the places in this file where the count changes.
	/// </summary>
	private void UpdateButtonStates()
	{
		if (_commandManager == null)
			return;

		var hasCommands = _commandManager.Commands.Count > 0;
		RegisterAllButton.IsEnabled = hasCommands;
		UnregisterAllButton.IsEnabled = hasCommands;
	}

	/// <summary>
	/// Errors are shown in red and normal messages in grey; the message replaces any earlier
	/// status.
	/// </summary>
	private void SetStatus(string message, bool isError)
	{
		StatusText.Text = message;
		StatusText.Foreground = new SolidColorBrush(isError 
			? Color.FromRgb(0xF1, 0x4C, 0x4C) 
			: Color.FromRgb(0x80, 0x80, 0x80));
	}

}

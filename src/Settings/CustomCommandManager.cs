using System.Collections.ObjectModel;
using System.IO;
using CyvaNor.Utilities;

namespace CyvaNor.Settings;

/// <summary>
/// Keeps the custom commands in a JSON file; every change is saved at once.
/// </summary>
public class CustomCommandManager : ICustomCommandManager
{
    private readonly string _path;

    public ObservableCollection<CustomCommand> Commands { get; } = new();

    public CustomCommandManager(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Replaces the list with the file's content; a missing or unreadable file leaves it empty.
    /// </summary>
    public void Load()
    {
        Commands.Clear();
        try
        {
            if (!File.Exists(_path))
                return;

            var loaded = JsonConfig.SafeDeserialize<List<CustomCommand>>(File.ReadAllText(_path));
            foreach (var command in loaded ?? new List<CustomCommand>())
                Commands.Add(command);
            DebugLog.LogState("CustomCommandManager", $"Loaded {Commands.Count} commands");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "CustomCommandManager.Load");
        }
    }

    public void Save()
    {
        var json = JsonConfig.SafeSerialize(Commands.ToList());
        if (json == null)
            return;

        try
        {
            File.WriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "CustomCommandManager.Save");
        }
    }

    public void Add(CustomCommand command)
    {
        Commands.Add(command);
        Save();
    }

    public void Remove(CustomCommand command)
    {
        Commands.Remove(command);
        Save();
    }

    /// <summary>
    /// Puts the new command at the old one's place; adds it when the old one is not in the list.
    /// </summary>
    public void Update(CustomCommand oldCommand, CustomCommand newCommand)
    {
        var index = Commands.IndexOf(oldCommand);
        if (index >= 0)
            Commands[index] = newCommand;
        else
            Commands.Add(newCommand);
        Save();
    }

    public CustomCommand? GetByName(string name) =>
        Commands.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public CustomCommand? GetById(string id) => Commands.FirstOrDefault(c => c.Id == id);

    public bool NameExists(string name, string? excludeId = null) =>
        Commands.Any(c => c.Id != excludeId && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

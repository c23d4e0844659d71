using System.Collections.ObjectModel;

namespace CyvaNor.Settings;

/// <summary>
/// Interface for managing custom commands.
/// </summary>
public interface ICustomCommandManager
{
    /// <summary>
    /// All custom commands.
    /// </summary>
    ObservableCollection<CustomCommand> Commands { get; }

    /// <summary>
    /// Loads commands from storage.
    /// </summary>
    void Load();

    /// <summary>
    /// Saves commands to storage.
    /// </summary>
    void Save();

    /// <summary>
    /// Adds a new command.
    /// </summary>
    void Add(CustomCommand command);

    /// <summary>
    /// Removes a command.
    /// </summary>
    void Remove(CustomCommand command);

    /// <summary>
    /// Updates an existing command.
    /// </summary>
    void Update(CustomCommand oldCommand, CustomCommand newCommand);

    /// <summary>
    /// Finds a command by name.
    /// </summary>
    CustomCommand? GetByName(string name);

    /// <summary>
    /// Finds a command by ID.
    /// </summary>
    CustomCommand? GetById(string id);

    /// <summary>
    /// Checks if a command name is already in use.
    /// </summary>
    bool NameExists(string name, string? excludeId = null);
}

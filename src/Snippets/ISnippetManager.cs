using System;
using System.Collections.Generic;

namespace CyvaNor.Snippets;

/// <summary>
/// Manages snippet persistence and access.
/// </summary>
public interface ISnippetManager
{
    /// <summary>
    /// All available snippets.
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<Snippet> Snippets { get; }

    /// <summary>
    /// Event fired when snippets are added, removed, or changed.
    /// </summary>
    event Action? OnSnippetsChanged;

    /// <summary>
    /// Loads snippets from persistent storage.
    /// </summary>
    void Load();

    /// <summary>
    /// Saves snippets to persistent storage.
    /// </summary>
    void Save();

    /// <summary>
    /// Adds a new snippet.
    /// </summary>
    void Add(Snippet snippet);

    /// <summary>
    /// Removes a snippet.
    /// </summary>
    void Remove(Snippet snippet);

    /// <summary>
    /// Updates an existing snippet (remove old, add new).
    /// </summary>
    void Update(Snippet oldSnippet, Snippet newSnippet);

    /// <summary>
    /// Gets all snippets in a specific category.
    /// </summary>
    IEnumerable<Snippet> GetByCategory(string category);

    /// <summary>
    /// Gets a snippet by name.
    /// </summary>
    Snippet? GetByName(string name);

    /// <summary>
    /// Gets all available categories.
    /// </summary>
    IEnumerable<string> Categories { get; }

    /// <summary>
    /// Gets the custom order of categories.
    /// </summary>
    List<string> CategoryOrder { get; }

    /// <summary>
    /// Sets the custom order of categories.
    /// </summary>
    void SetCategoryOrder(List<string> order);

    /// <summary>
    /// Moves a category to a new position.
    /// </summary>
    void MoveCategory(string category, int newIndex);

    /// <summary>
    /// Moves a snippet to a new category and position.
    /// </summary>
    void MoveSnippet(Snippet snippet, string targetCategory, int targetOrder);

    /// <summary>
    /// Reorders a snippet within its current category.
    /// </summary>
    void ReorderSnippetWithinCategory(Snippet snippet, int newIndex);

    /// <summary>
    /// Exports all snippets to YAML format.
    /// </summary>
    void Export(string filePath);

    /// <summary>
    /// Imports snippets from YAML format (adds to existing).
    /// </summary>
    void Import(string filePath);

    /// <summary>
    /// Gets all snippets including pending deletes (for sync purposes).
    /// </summary>
    List<Snippet> GetAllSnippets();

    /// <summary>
    /// Clears pending deleted names after successful sync.
    /// </summary>
    void ClearPendingDeletes();

    /// <summary>
    /// Checks if there are pending deletes not yet synced.
    /// </summary>
    bool HasPendingDeletes { get; }

    /// <summary>
    /// Gets all category names.
    /// </summary>
    List<string> GetCategoryOrder();

    /// <summary>
    /// Saves snippets without triggering sync.
    /// </summary>
    void SaveSnippets();

    /// <summary>
    /// Adds a snippet, with optional sync trigger control.
    /// </summary>
    void AddSnippet(Snippet snippet, bool fromSync = false);

    /// <summary>
    /// Deletes a snippet, with optional sync trigger control.
    /// </summary>
    void DeleteSnippet(Snippet snippet, bool fromSync = false);

    /// <summary>
    /// Updates a snippet, with optional sync trigger control.
    /// </summary>
    void UpdateSnippet(Snippet oldSnippet, Snippet newSnippet, bool fromSync = false);
}

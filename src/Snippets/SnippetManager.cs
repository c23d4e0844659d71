using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CyvaNor.Utilities;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace CyvaNor.Snippets;

/// <summary>
/// The snippet library, kept in snippets.json with the custom category order and the names of
/// deletes not yet synced. Every change is saved at once and raises OnSnippetsChanged.
/// </summary>
public class SnippetManager : ISnippetManager
{
    private readonly string _path;
    private readonly object _saveLock = new();
    private readonly List<string> _pendingDeletes = new();

    /// <inheritdoc />
    public ObservableCollection<Snippet> Snippets { get; } = new();

    /// <inheritdoc />
    public event Action? OnSnippetsChanged;

    /// <inheritdoc />
    public List<string> CategoryOrder { get; private set; } = new();

    /// <summary>
    /// Categories of the snippets present: those in CategoryOrder first, in that order, then the
    /// others by name.
    /// </summary>
    public IEnumerable<string> Categories => Snippets.Select(s => s.Category).Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(c => CategoryOrder.FindIndex(o => string.Equals(o, c, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : int.MaxValue)
        .ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <inheritdoc />
    public bool HasPendingDeletes => _pendingDeletes.Count > 0;

    /// <summary>
    /// Creates a manager over the given file; AppPaths.SnippetsPath by default.
    /// </summary>
    public SnippetManager(string? path = null)
    {
        _path = path ?? AppPaths.SnippetsPath;
    }

    /// <summary>
    /// The shape of snippets.json.
    /// </summary>
    private sealed class LibraryFile
    {
        public List<Snippet> Snippets { get; set; } = new();
        public List<string> CategoryOrder { get; set; } = new();
        public List<string> PendingDeletes { get; set; } = new();
    }

    /// <inheritdoc />
    public void Load()
    {
        Snippets.Clear();
        CategoryOrder = new();
        _pendingDeletes.Clear();
        try
        {
            if (!File.Exists(_path)) return;
            var file = JsonConfig.SafeDeserialize<LibraryFile>(File.ReadAllText(_path));
            if (file == null) return;
            foreach (var snippet in file.Snippets) Snippets.Add(snippet);
            CategoryOrder = file.CategoryOrder;
            _pendingDeletes.AddRange(file.PendingDeletes);
            DebugLog.Log("SnippetManager", $"Loaded {Snippets.Count} snippets");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SnippetManager.Load");
        }
    }

    /// <summary>
    /// Saves and raises OnSnippetsChanged, the event a sync follows.
    /// </summary>
    public void Save()
    {
        SaveSnippets();
        OnSnippetsChanged?.Invoke();
    }

    /// <inheritdoc />
    public void SaveSnippets()
    {
        lock (_saveLock)
        {
            try
            {
                var json = JsonConfig.SafeSerialize(new LibraryFile
                {
                    Snippets = Snippets.ToList(),
                    CategoryOrder = CategoryOrder,
                    PendingDeletes = _pendingDeletes
                });
                if (json != null)
                    File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "SnippetManager.SaveSnippets");
            }
        }
    }

    /// <inheritdoc />
    public void Add(Snippet snippet) => AddSnippet(snippet);

    /// <inheritdoc />
    public void Remove(Snippet snippet) => DeleteSnippet(snippet);

    /// <inheritdoc />
    public void Update(Snippet oldSnippet, Snippet newSnippet) => UpdateSnippet(oldSnippet, newSnippet);

    /// <summary>
    /// Adds a snippet. A local add puts it last in its category and takes its name off the
    /// pending deletes; one from sync keeps the order it came with.
    /// </summary>
    public void AddSnippet(Snippet snippet, bool fromSync = false)
    {
        if (!fromSync)
        {
            snippet.Order = GetByCategory(snippet.Category).Count();
            _pendingDeletes.RemoveAll(n => string.Equals(n, snippet.Name, StringComparison.OrdinalIgnoreCase));
        }
        Snippets.Add(snippet);
        DebugLog.LogEvent("SnippetManager", "AddSnippet", $"name={snippet.Name}, fromSync={fromSync}");
        Save();
    }

    /// <summary>
    /// Deletes a snippet. A local delete records its name as a pending delete for sync.
    /// </summary>
    public void DeleteSnippet(Snippet snippet, bool fromSync = false)
    {
        if (!Snippets.Remove(snippet)) return;
        if (!fromSync) AddPendingDelete(snippet.Name);
        Renumber(snippet.Category);
        DebugLog.LogEvent("SnippetManager", "DeleteSnippet", $"name={snippet.Name}, fromSync={fromSync}");
        Save();
    }

    /// <summary>
    /// Replaces a snippet in place. In the same category it keeps its position, else it goes last
    /// in the new one. A local rename records the old name as a pending delete.
    /// </summary>
    public void UpdateSnippet(Snippet oldSnippet, Snippet newSnippet, bool fromSync = false)
    {
        var index = Snippets.IndexOf(oldSnippet);
        if (index < 0) return;
        if (!fromSync)
        {
            newSnippet.Order = string.Equals(oldSnippet.Category, newSnippet.Category, StringComparison.OrdinalIgnoreCase)
                ? oldSnippet.Order
                : GetByCategory(newSnippet.Category).Count();
            if (!string.Equals(oldSnippet.Name, newSnippet.Name, StringComparison.OrdinalIgnoreCase))
                AddPendingDelete(oldSnippet.Name);
            _pendingDeletes.RemoveAll(n => string.Equals(n, newSnippet.Name, StringComparison.OrdinalIgnoreCase));
        }
        Snippets[index] = newSnippet;
        Renumber(oldSnippet.Category);
        DebugLog.LogEvent("SnippetManager", "UpdateSnippet", $"name={oldSnippet.Name} -> {newSnippet.Name}, fromSync={fromSync}");
        Save();
    }

    /// <summary>
    /// The snippets of a category, in their order.
    /// </summary>
    public IEnumerable<Snippet> GetByCategory(string category) =>
        Snippets.Where(s => string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.Order).ToList();

    /// <summary>
    /// Looks a snippet up by name, ignoring case.
    /// </summary>
    public Snippet? GetByName(string name) =>
        Snippets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    public void SetCategoryOrder(List<string> order)
    {
        CategoryOrder = order.ToList();
        Save();
    }

    /// <summary>
    /// Moves a category to an index of Categories (clamped); the whole order is then kept.
    /// </summary>
    public void MoveCategory(string category, int newIndex)
    {
        var order = Categories.ToList();
        var index = order.FindIndex(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        var name = order[index];
        order.RemoveAt(index);
        order.Insert(Math.Clamp(newIndex, 0, order.Count), name);
        SetCategoryOrder(order);
    }

    /// <summary>
    /// Moves a snippet to a position (clamped) in a category, its own or another.
    /// </summary>
    public void MoveSnippet(Snippet snippet, string targetCategory, int targetOrder)
    {
        if (!Snippets.Contains(snippet)) return;
        var oldCategory = snippet.Category;
        var target = GetByCategory(targetCategory).Where(s => s != snippet).ToList();
        target.Insert(Math.Clamp(targetOrder, 0, target.Count), snippet);
        snippet.Category = targetCategory;
        for (var i = 0; i < target.Count; i++) target[i].Order = i;
        Renumber(oldCategory);
        Save();
    }

    /// <inheritdoc />
    public void ReorderSnippetWithinCategory(Snippet snippet, int newIndex) => MoveSnippet(snippet, snippet.Category, newIndex);

    /// <summary>
    /// Writes every snippet as YAML, categories in their order.
    /// </summary>
    public void Export(string filePath)
    {
        var snippets = Categories.SelectMany(GetByCategory).ToList();
        var serializer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
        File.WriteAllText(filePath, serializer.Serialize(snippets));
        DebugLog.LogEvent("SnippetManager", "Export", $"count={snippets.Count}, path={filePath}");
    }

    /// <summary>
    /// Adds the snippets of a YAML file. A name already in the library is skipped, so the
    /// library's own snippet stays.
    /// </summary>
    public void Import(string filePath)
    {
        var deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build();
        var imported = deserializer.Deserialize<List<Snippet>>(File.ReadAllText(filePath)) ?? new();
        var added = 0;
        foreach (var snippet in imported.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            if (GetByName(snippet.Name) != null) continue;
            snippet.Order = GetByCategory(snippet.Category).Count();
            _pendingDeletes.RemoveAll(n => string.Equals(n, snippet.Name, StringComparison.OrdinalIgnoreCase));
            Snippets.Add(snippet);
            added++;
        }
        DebugLog.LogEvent("SnippetManager", "Import", $"added={added} of {imported.Count}, path={filePath}");
        Save();
    }

    /// <summary>
    /// The live snippets followed by a name-only entry with IsDeleted for each pending delete.
    /// </summary>
    public List<Snippet> GetAllSnippets() =>
        Snippets.Concat(_pendingDeletes.Select(n => new Snippet { Name = n, IsDeleted = true })).ToList();

    /// <inheritdoc />
    public void ClearPendingDeletes()
    {
        _pendingDeletes.Clear();
        SaveSnippets();
    }

    /// <summary>
    /// All category names in their order, as sync sends them.
    /// </summary>
    public List<string> GetCategoryOrder() => Categories.ToList();

    private void AddPendingDelete(string name)
    {
        if (!_pendingDeletes.Contains(name, StringComparer.OrdinalIgnoreCase))
            _pendingDeletes.Add(name);
    }

    /// <summary>
    /// Closes the gaps a removal leaves in a category's order.
    /// </summary>
    private void Renumber(string category)
    {
        var i = 0;
        foreach (var snippet in GetByCategory(category)) snippet.Order = i++;
    }
}

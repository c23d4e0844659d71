using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Layouts;

/// <summary>
/// Reads a project's layout file, hashes it for the trust check, and walks its panes.
/// </summary>
public class ProjectLayoutManager
{
    public const string LayoutFileName = ".cyvanor";

    /// <summary>The file's "type" field may stand anywhere in a node.</summary>
    private static readonly JsonSerializerOptions LayoutOptions = new(JsonConfig.DefaultOptions)
    {
        AllowOutOfOrderMetadataProperties = true
    };

    public static string GetLayoutPath(string projectDirectory) => Path.Combine(projectDirectory, LayoutFileName);

    /// <summary>Reads the project's layout file; null when it is missing or not a valid layout.</summary>
    public ProjectLayout? LoadLayout(string projectDirectory)
    {
        var path = GetLayoutPath(projectDirectory);
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ProjectLayout>(File.ReadAllText(path), LayoutOptions);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"ProjectLayoutManager.LoadLayout({path})");
            return null;
        }
    }

    /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
    public static string ComputeFileHash(string path) =>
        Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Every pane of the layout, depth first, children in order.</summary>
    public List<PaneLayoutNode> GetAllPanes(ProjectLayout layout)
    {
        var panes = new List<PaneLayoutNode>();
        if (layout.Root != null) Collect(layout.Root, panes);
        return panes;
    }

    private static void Collect(LayoutNode node, List<PaneLayoutNode> panes)
    {
        if (node is PaneLayoutNode pane)
        {
            panes.Add(pane);
        }
        else if (node is SplitLayoutNode split && split.Children != null)
        {
            foreach (var child in split.Children) Collect(child, panes);
        }
    }

    /// <summary>
    /// Empty gives the project folder; a relative folder is taken from the project folder; an
    /// absolute one stands.
    /// </summary>
    public static string ResolveWorkingDirectory(string? workingDirectory, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory)) return baseDirectory;
        return Path.IsPathRooted(workingDirectory)
            ? workingDirectory
            : Path.GetFullPath(Path.Combine(baseDirectory, workingDirectory));
    }
}

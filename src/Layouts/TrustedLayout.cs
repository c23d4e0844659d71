namespace CyvaNor.Layouts;

/// <summary>
/// A project folder whose layout file the user allowed to run, pinned to the file's hash.
/// </summary>
public class TrustedLayout
{
    public string DirectoryPath { get; set; } = string.Empty;

    /// <summary>
    /// Hex SHA-256 of the layout file when trust was given; compared without regard to case.
    /// </summary>
    public string FileHash { get; set; } = string.Empty;

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime TrustedAt { get; set; } = DateTime.UtcNow;
    public string? LayoutName { get; set; }
}

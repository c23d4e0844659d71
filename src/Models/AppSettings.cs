using System.Collections.Generic;

namespace CyvaNor.Models
{
    /// <summary>
    /// Application settings persisted to disk
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Initializers are the first-run values. When System.Text.Json reads a file that omits a
        /// property, that property keeps its initializer.
        /// </summary>
        public double WindowWidth { get; set; } = 1200;
        public double WindowHeight { get; set; } = 700;
        public double WindowLeft { get; set; } = -1; // -1 means not set
        public double WindowTop { get; set; } = -1;  // -1 means not set
        public bool IsMaximized { get; set; } = false;
        public WindowMode? WindowMode { get; set; } = null;  // Saved window mode (null = not saved)
        public double SidebarWidth { get; set; } = 260;
        public bool SidebarOnRight { get; set; } = true; // Default: sidebar on right side
        public bool IsFirstRun { get; set; } = true;
        public string DefaultShell { get; set; } = "powershell.exe";

        // Multi-monitor support
        public int PreferredMonitor { get; set; } = -1; // -1 = auto/primary, 0+ = specific monitor index

        // Snippets panel settings
        public List<string> ExpandedSnippetCategories { get; set; } = new(); // Categories that are expanded in UI

        // History panel settings
        public bool HistoryPinnedExpanded { get; set; } = true; // PINNED section expanded state
    }
}

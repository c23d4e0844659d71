/*
 * Keeps an ordered in-memory list of recently opened project folders and persists it as JSON, with
 * a backup copy used when the main file cannot be read. Load replaces the list from disk, drops
 * folders that no longer exist and rechecks each folder for a .cyvanor layout file. When they
 * change the list, the mutating methods call Save and then raise ProjectsChanged. RecordOpen
 * inserts after the leading run of pinned entries, while TogglePin and the import re-sort by pin
 * state, then by LastOpened, newest first. Paths are compared after NormalizePath, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using CyvaNor.Utilities;
using CyvaNor.Layouts;

namespace CyvaNor.Projects
{
    /// <summary>
    /// Represents a recent project entry
    /// </summary>
    public class RecentProject
    {
        /// <summary>
        /// Stored as given when added, not normalized; lookups normalize it at comparison time.
        /// </summary>
        public string DirectoryPath { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// RecordOpen sets it from DateTime.UtcNow, and imports copy the trusted entry's TrustedAt;
        /// it is the second sort key after IsPinned.
        /// </summary>
        public DateTime LastOpened { get; set; }
        /// <summary>
        /// Recomputed from a ".cyvanor" file in the folder on load and in RecordOpen. Imported
        /// entries set it without checking.
        /// </summary>
        public bool HasLayoutFile { get; set; }
        /// <summary>
        /// Pinned entries are never dropped by the size cap or by ClearNonPinned.
        /// </summary>
        public bool IsPinned { get; set; }
    }

    /// <summary>
    /// Manages recent projects list with persistence
    /// </summary>
    public class RecentProjectsManager
    {
        /// <summary>
        /// The backup sits beside it, with ".backup" appended to the full file name.
        /// </summary>
        private readonly string _filePath;
        private readonly string _backupPath;
        /// <summary>
        /// Enforced only when RecordOpen adds a new entry; Load, TogglePin and the import do not
        /// trim.
        /// </summary>
        private const int MaxRecentProjects = 50;
        /// <summary>
        /// Serializes Save calls so one call's backup copy and write do not interleave with
        /// another's; it does not lock the collection.
        /// </summary>
        private readonly object _saveLock = new object();

        /// <summary>
        /// The live list in display order; ProjectsPanel reads snapshots of it through GetAll.
        /// </summary>
        public ObservableCollection<RecentProject> RecentProjects { get; } = new();
        public event Action? ProjectsChanged;

        /// <summary>
        /// Only stores the paths; nothing is read until Load is called.
        /// </summary>
        public RecentProjectsManager(string filePath)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "ctor", $"filePath={filePath}");
            _filePath = filePath;
            _backupPath = filePath + ".backup";
        }

        /// <summary>
        /// Load recent projects from disk
        /// </summary>
        public void Load()
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "Load", "");
            // Cleared first, so a missing or unreadable file leaves an empty list instead of stale
            // entries.
            RecentProjects.Clear();

            // A missing main file returns with an empty list without trying the backup.
            if (!File.Exists(_filePath))
            {
                DebugLog.LogState("RecentProjectsManager", "No recent projects file found");
                return;
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                var projects = JsonConfig.SafeDeserialize<List<RecentProject>>(json);

                // A null list (the file could not be parsed) falls back to the backup. An empty list,
                // or one whose folders have all vanished, loads as empty.
                if (projects != null)
                {
                    // Filter out projects that no longer exist
                    var validProjects = projects.Where(p => Directory.Exists(p.DirectoryPath)).ToList();

                    // Each deserialized object is updated before being added, so HasLayoutFile
                    // reflects the disk now rather than the saved value.
                    foreach (var project in validProjects)
                    {
                        // Check if layout file still exists
                        project.HasLayoutFile = File.Exists(Path.Combine(project.DirectoryPath, ".cyvanor"));
                        RecentProjects.Add(project);
                    }

                    DebugLog.LogState("RecentProjectsManager", $"Loaded {RecentProjects.Count} recent projects");
                }
                else
                {
                    // Try loading from backup
                    TryLoadFromBackup();
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading or filtering also falls back to the backup.
                DebugLog.LogException(ex, "RecentProjectsManager.Load");
                // Try loading from backup on error
                TryLoadFromBackup();
            }
        }

        /// <summary>
        /// Appends to RecentProjects without clearing it and treats an empty backup like a missing
        /// one. It returns true when the backup held at least one entry, even if none of those
        /// folders still exist; exceptions are logged and give false.
        /// </summary>
        private bool TryLoadFromBackup()
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "TryLoadFromBackup", "");

            if (!File.Exists(_backupPath))
            {
                return false;
            }

            try
            {
                var json = File.ReadAllText(_backupPath);
                var projects = JsonConfig.SafeDeserialize<List<RecentProject>>(json);

                if (projects != null && projects.Count > 0)
                {
                    var validProjects = projects.Where(p => Directory.Exists(p.DirectoryPath)).ToList();

                    foreach (var project in validProjects)
                    {
                        project.HasLayoutFile = File.Exists(Path.Combine(project.DirectoryPath, ".cyvanor"));
                        RecentProjects.Add(project);
                    }

                    DebugLog.LogState("RecentProjectsManager", $"Recovered {RecentProjects.Count} projects from backup");
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "RecentProjectsManager.TryLoadFromBackup");
            }

            return false;
        }

        /// <summary>
        /// Save recent projects to disk
        /// </summary>
        public void Save()
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "Save", "");

            // The previous file is copied to the backup before the write, so the backup holds the
            // state from one save earlier; a failed copy is logged and the write still goes ahead.
            lock (_saveLock)
            {
                try
                {
                    // Backup current file before overwriting
                    if (File.Exists(_filePath))
                    {
                        try
                        {
                            File.Copy(_filePath, _backupPath, overwrite: true);
                        }
                        catch (Exception backupEx)
                        {
                            DebugLog.LogException(backupEx, "Save - backup creation failed");
                        }
                    }

                    // Serialized compactly from a snapshot list; a null result skips the write and
                    // leaves the existing file as it was.
                    var json = JsonConfig.SafeSerialize(RecentProjects.ToList(), indented: false);
                    if (json != null)
                    {
                        File.WriteAllText(_filePath, json);
                        DebugLog.LogState("RecentProjectsManager", $"Saved {RecentProjects.Count} projects");
                    }
                }
                catch (Exception ex)
                {
                    // Write exceptions are caught and logged here, so they never reach the caller.
                    DebugLog.LogException(ex, "RecentProjectsManager.Save");
                }
            }
        }

        /// <summary>
        /// Record that a project was opened
        /// </summary>
        public void RecordOpen(string directoryPath, string? layoutName = null)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "RecordOpen", $"directoryPath={directoryPath}, layoutName={layoutName}");

            // Blank paths and folders that do not exist are ignored; nothing is saved or raised
            // then.
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                DebugLog.LogWarning("RecentProjectsManager", $"Invalid directory path: {directoryPath}");
                return;
            }

            // Trailing separators are trimmed, so "C:\Work\App\" and "C:\Work\App" are the same
            // entry, named "App" from the last segment.
            var normalizedPath = NormalizePath(directoryPath);
            var hasLayout = File.Exists(Path.Combine(directoryPath, ".cyvanor"));
            var name = !string.IsNullOrEmpty(layoutName) ? layoutName : Path.GetFileName(normalizedPath);
            // A drive root such as "C:\" normalizes to "C:", whose file name is empty, so the name
            // falls back to the path itself.
            if (string.IsNullOrEmpty(name))
                name = normalizedPath;

            // Find existing entry
            var existing = RecentProjects.FirstOrDefault(p =>
                NormalizePath(p.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

            // A pinned entry keeps its position; an unpinned one moves to the front of the
            // unpinned entries.
            if (existing != null)
            {
                // Update existing entry
                existing.LastOpened = DateTime.UtcNow;
                existing.HasLayoutFile = hasLayout;
                if (!string.IsNullOrEmpty(layoutName))
                    existing.Name = layoutName;

                // Move to top (unless pinned - pinned go to top of list)
                if (!existing.IsPinned)
                {
                    RecentProjects.Remove(existing);
                    // Insert after pinned projects
                    var insertIndex = RecentProjects.TakeWhile(p => p.IsPinned).Count();
                    RecentProjects.Insert(insertIndex, existing);
                }

                DebugLog.LogState("RecentProjectsManager", $"Updated existing project: {name}");
            }
            else
            {
                // Add new entry
                var newProject = new RecentProject
                {
                    DirectoryPath = directoryPath,
                    Name = name,
                    LastOpened = DateTime.UtcNow,
                    HasLayoutFile = hasLayout,
                    IsPinned = false
                };

                // Insert after pinned projects
                var insertIndex = RecentProjects.TakeWhile(p => p.IsPinned).Count();
                // New entries keep the path as passed in, not the normalized form.
                RecentProjects.Insert(insertIndex, newProject);

                DebugLog.LogState("RecentProjectsManager", $"Added new project: {name}");

                // Enforce max list size (don't remove pinned)
                while (RecentProjects.Count > MaxRecentProjects)
                {
                    // Each pass removes the unpinned entry nearest the end, so with 50 entries,
                    // adding a new one drops the last unpinned item and pinned entries stay.
                    var lastNonPinned = RecentProjects.LastOrDefault(p => !p.IsPinned);
                    if (lastNonPinned != null)
                    {
                        RecentProjects.Remove(lastNonPinned);
                    }
                    else
                    {
                        break; // All remaining are pinned
                    }
                }
            }

            // Saves even when only LastOpened changed, then notifies subscribers.
            Save();
            ProjectsChanged?.Invoke();
        }

        /// <summary>
        /// Pin or unpin a project
        /// </summary>
        public void TogglePin(RecentProject project)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "TogglePin", $"project={project.Name}, currentlyPinned={project.IsPinned}");

            // After the flip, the whole collection is rebuilt with pinned entries first and each
            // group newest first. LINQ ordering is stable, so ties keep their relative order.
            project.IsPinned = !project.IsPinned;

            // Re-sort to move pinned items to top
            var sorted = RecentProjects.OrderByDescending(p => p.IsPinned)
                                       .ThenByDescending(p => p.LastOpened)
                                       .ToList();

            // Refilled instead of moved in place, which gives collection observers one Reset and
            // then one Add per entry.
            RecentProjects.Clear();
            foreach (var p in sorted)
            {
                RecentProjects.Add(p);
            }

            Save();
            ProjectsChanged?.Invoke();
        }

        /// <summary>
        /// Remove a project from recent list
        /// </summary>
        public void Remove(RecentProject project)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "Remove", $"project={project.Name}");

            // RecentProject does not override Equals, so only an instance held in the collection
            // is removed; an absent one causes no save or event.
            if (RecentProjects.Remove(project))
            {
                Save();
                ProjectsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Remove a project by path from recent list
        /// </summary>
        public void RemoveByPath(string directoryPath)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "RemoveByPath", $"directoryPath={directoryPath}");

            // Both sides are normalized, so a path with a trailing separator or different letter
            // case still finds the entry.
            var normalizedPath = NormalizePath(directoryPath);
            var project = RecentProjects.FirstOrDefault(p =>
                NormalizePath(p.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

            if (project != null)
            {
                Remove(project);
            }
        }

        /// <summary>
        /// Get projects with layouts only
        /// </summary>
        public IReadOnlyList<RecentProject> GetProjectsWithLayouts()
        {
            // Checks existence at each call, so entries whose folders were deleted after Load are
            // left out without being removed.
            return RecentProjects.Where(p => p.HasLayoutFile && Directory.Exists(p.DirectoryPath)).ToList();
        }

        /// <summary>
        /// Get all projects (filtered for existence)
        /// </summary>
        public IReadOnlyList<RecentProject> GetAll()
        {
            // Returns a new list of the same instances in collection order; missing folders are
            // hidden, not removed.
            return RecentProjects.Where(p => Directory.Exists(p.DirectoryPath)).ToList();
        }

        /// <summary>
        /// Clear non-pinned projects
        /// </summary>
        public void ClearNonPinned()
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "ClearNonPinned", "");

            // Copied to a list first so removal does not change the collection while it is being
            // enumerated.
            var toRemove = RecentProjects.Where(p => !p.IsPinned).ToList();
            foreach (var project in toRemove)
            {
                RecentProjects.Remove(project);
            }

            // Saves and notifies even when nothing was removed.
            Save();
            ProjectsChanged?.Invoke();
        }

        /// <summary>
        /// Import directories from trusted layouts list
        /// </summary>
        public void ImportFromTrustedLayouts(TrustedLayoutManager trustedLayoutManager)
        {
            DebugLog.LogMethodEntry("RecentProjectsManager", "ImportFromTrustedLayouts", "");

            // Seeded with normalized current paths, so folders already listed are skipped and
            // duplicates within the trusted list are added once.
            var existingDirs = new HashSet<string>(
                RecentProjects.Select(p => NormalizePath(p.DirectoryPath)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var trusted in trustedLayoutManager.TrustedLayouts)
            {
                if (!Directory.Exists(trusted.DirectoryPath))
                    continue;

                var normalizedPath = NormalizePath(trusted.DirectoryPath);
                if (existingDirs.Contains(normalizedPath))
                    continue;

                // HasLayoutFile is set true without checking for the file, and the name falls back
                // from layout name to folder name to raw path.
                var project = new RecentProject
                {
                    DirectoryPath = trusted.DirectoryPath,
                    Name = trusted.LayoutName ?? Path.GetFileName(normalizedPath) ?? trusted.DirectoryPath,
                    LastOpened = trusted.TrustedAt,
                    HasLayoutFile = true,
                    IsPinned = false
                };
                RecentProjects.Add(project);
                existingDirs.Add(normalizedPath);
            }

            // Sort by last opened date
            var sorted = RecentProjects.OrderByDescending(p => p.IsPinned)
                                       .ThenByDescending(p => p.LastOpened)
                                       .ToList();

            // This re-sort orders every entry by pin state and then LastOpened, newest first, so
            // imported entries mix with existing ones by date; no size cap is applied.
            RecentProjects.Clear();
            foreach (var p in sorted)
            {
                RecentProjects.Add(p);
            }

            Save();
            ProjectsChanged?.Invoke();
        }

        private static string NormalizePath(string path)
        {
            // GetFullPath resolves relative paths against the current directory, and trimming both
            // separator kinds makes "X\" and "X" compare equal.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}

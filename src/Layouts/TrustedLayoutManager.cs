/*
 * Records which directories have a trusted layout file, together with the file's hash, and
 * persists the list as JSON with a one-generation backup. Load replaces the collection from the
 * main file and falls back to the backup when parsing returns null or reading throws. Save first
 * copies the current file over the backup, then writes the new list. Every lookup compares
 * normalized full paths without regard to case, and each change saves at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CyvaNor.Utilities;

namespace CyvaNor.Layouts;

/// <summary>
/// Manages trusted layout storage and retrieval.
/// </summary>
public class TrustedLayoutManager
{
    private readonly string _filePath;
    /// <summary>
    /// Holds the file contents from before the most recent save.
    /// </summary>
    private readonly string _backupPath;
    /// <summary>
    /// Only Save takes this lock, so writes to disk are serialized, while changes to the collection
    /// itself are not.
    /// </summary>
    private readonly object _saveLock = new();

    /// <summary>
    /// Collection of trusted layouts.
    /// </summary>
    public ObservableCollection<TrustedLayout> TrustedLayouts { get; } = new();

    /// <summary>
    /// Creates a new TrustedLayoutManager.
    /// </summary>
    public TrustedLayoutManager(string filePath)
    {
        _filePath = filePath;
        _backupPath = filePath + ".backup";
    }

    /// <summary>
    /// Loads trusted layouts from disk.
    /// </summary>
    public void Load()
    {
        // Clearing first makes a repeated Load replace the list instead of adding duplicates.
        TrustedLayouts.Clear();

        // When the main file is missing, the backup isn't checked and the list stays empty.
        if (!File.Exists(_filePath))
            return;

        try
        {
            var json = File.ReadAllText(_filePath);
            var loaded = JsonConfig.SafeDeserialize<List<TrustedLayout>>(json);
            // A null result (the file could not be parsed) falls back to the backup; an empty list
            // loads as empty.
            if (loaded != null)
            {
                foreach (var trusted in loaded)
                {
                    TrustedLayouts.Add(trusted);
                }
            }
            else if (File.Exists(_backupPath))
            {
                TryLoadFromBackup();
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "LoadTrustedLayouts");
            // A read or parse exception also falls back to the backup, so both failure paths end
            // in the same recovery.
            TryLoadFromBackup();
        }
    }

    private bool TryLoadFromBackup()
    {
        if (!File.Exists(_backupPath))
            return false;

        try
        {
            var json = File.ReadAllText(_backupPath);
            var loaded = JsonConfig.SafeDeserialize<List<TrustedLayout>>(json);
            // Here an empty backup list counts as no recovery and returns false, while an empty
            // main file loads normally as empty.
            if (loaded != null && loaded.Count > 0)
            {
                foreach (var trusted in loaded)
                {
                    TrustedLayouts.Add(trusted);
                }
                DebugLog.Log("TrustedLayoutManager", "Recovered trusted layouts from backup");
                return true;
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "TryLoadFromBackup - failed to recover from backup");
        }

        return false;
    }

    /// <summary>
    /// Saves trusted layouts to disk.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // Create backup before saving new data
                if (File.Exists(_filePath))
                {
                    try
                    {
                        // A failed copy is logged and the save still goes ahead. After saving
                        // state A and then state B, the file holds B and the backup holds A.
                        File.Copy(_filePath, _backupPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.LogException(ex, "SaveTrustedLayouts - backup creation failed");
                    }
                }

                var json = JsonConfig.SafeSerialize(TrustedLayouts.ToList());
                // If serialization returns null, nothing is written, but the backup has already
                // been refreshed from the current file.
                if (json != null)
                    File.WriteAllText(_filePath, json);
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "SaveTrustedLayouts");
            }
        }
    }

    /// <summary>
    /// Checks the trust status for a directory with the given hash.
    /// </summary>
    public TrustStatus CheckTrust(string directoryPath, string currentHash)
    {
        var normalizedPath = NormalizePath(directoryPath);
        var trusted = TrustedLayouts.FirstOrDefault(t =>
            NormalizePath(t.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (trusted == null)
            return TrustStatus.NotTrusted;

        // The hash comparison ignores case, so "AB12" matches "ab12". Any other difference gives
        // HashChanged, not NotTrusted.
        if (trusted.FileHash.Equals(currentHash, StringComparison.OrdinalIgnoreCase))
            return TrustStatus.Trusted;

        return TrustStatus.HashChanged;
    }

    /// <summary>
    /// Adds or updates trust for a directory.
    /// </summary>
    public void AddTrust(string directoryPath, string fileHash, string? layoutName = null)
    {
        var normalizedPath = NormalizePath(directoryPath);
        var existing = TrustedLayouts.FirstOrDefault(t =>
            NormalizePath(t.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // An existing entry is updated in place. A null layoutName keeps the stored name
            // instead of clearing it.
            existing.FileHash = fileHash;
            existing.TrustedAt = DateTime.UtcNow;
            if (layoutName != null)
                existing.LayoutName = layoutName;
        }
        else
        {
            // The path is stored as given, not normalized, which works because every lookup
            // normalizes both sides.
            TrustedLayouts.Add(new TrustedLayout
            {
                DirectoryPath = directoryPath,
                FileHash = fileHash,
                TrustedAt = DateTime.UtcNow,
                LayoutName = layoutName
            });
        }

        Save();
    }

    /// <summary>
    /// Updates the hash for an existing trusted layout.
    /// </summary>
    public void UpdateHash(string directoryPath, string newHash)
    {
        var normalizedPath = NormalizePath(directoryPath);
        var trusted = TrustedLayouts.FirstOrDefault(t =>
            NormalizePath(t.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (trusted != null)
        {
            trusted.FileHash = newHash;
            trusted.TrustedAt = DateTime.UtcNow;
            Save();
        }
    }

    /// <summary>
    /// Removes trust for a directory.
    /// </summary>
    public bool RevokeTrust(string directoryPath)
    {
        var normalizedPath = NormalizePath(directoryPath);
        var trusted = TrustedLayouts.FirstOrDefault(t =>
            NormalizePath(t.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (trusted != null)
        {
            TrustedLayouts.Remove(trusted);
            Save();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes all trusted layouts.
    /// </summary>
    public void RevokeAll()
    {
        TrustedLayouts.Clear();
        Save();
    }

    /// <summary>
    /// Gets all trusted layouts.
    /// </summary>
    public IReadOnlyList<TrustedLayout> GetAll()
    {
        // Returns a copy, so later changes to TrustedLayouts don't show up in the returned list.
        return TrustedLayouts.ToList().AsReadOnly();
    }

    /// <summary>
    /// Gets the trusted layout for a specific directory, if any.
    /// </summary>
    public TrustedLayout? GetByDirectory(string directoryPath)
    {
        var normalizedPath = NormalizePath(directoryPath);
        return TrustedLayouts.FirstOrDefault(t =>
            NormalizePath(t.DirectoryPath).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizePath(string path)
    {
        // Relative parts and ".." are resolved against the current directory, and trailing
        // separators are trimmed, so "C:\Work\App\" and "C:\Work\Tools\..\App" both become
        // "C:\Work\App".
        return Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }
}

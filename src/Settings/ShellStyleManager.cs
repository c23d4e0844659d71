/*
 * Keeps one display style per shell in memory, keyed by the shell's lowercased executable
 * filename, and mirrors the whole set to the JSON file at AppPaths.ShellStylesPath. The
 * constructor loads that file, or else falls back to a built-in set of five shells plus "default".
 * Lookups go from the exact shell to the "default" entry. Updates and resets change the dictionary
 * and rewrite the file while holding _lock, then raise StyleChanged after the lock is released.
 * InitializeDefaults and GetBuiltInDefault each hold their own table of built-in styles, and the
 * two tables carry the same values.
 */
using System.IO;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Settings;

/// <summary>
/// Manages per-shell styling options.
/// </summary>
public class ShellStyleManager
{
    private const string LogClass = "ShellStyleManager";
    /// <summary>
    /// Keys come from NormalizeShellId and are already lowercase; the ignore-case comparer also
    /// lets a key typed in another case hit the same entry.
    /// </summary>
    private readonly Dictionary<string, ShellStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _styles. Save locks it again while UpdateStyle, ResetToDefault and ResetAllToDefaults
    /// already hold it, which works because a C# lock can be re-entered by the thread that holds
    /// it.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// Receives the ID exactly as the caller passed it, not the normalized key, so a handler may
    /// get a full path to pwsh.exe rather than "pwsh.exe".
    /// </summary>
    public event Action<string>? StyleChanged;

    /// <summary>
    /// Loading runs synchronously here, so constructing the manager can read and write the styles
    /// file on the calling thread.
    /// </summary>
    public ShellStyleManager()
    {
        DebugLog.LogMethodEntry(LogClass, "Constructor");
        Load();
        DebugLog.LogMethodExit(LogClass, "Constructor", $"Loaded {_styles.Count} styles");
    }

    /// <summary>
    /// Resolves the style in two steps: first the normalized ID, then the "default" entry. For
    /// example, null or "" normalizes straight to "default". "C:\tools\zsh.exe" becomes "zsh.exe"
    /// and falls back to "default" unless a zsh.exe entry exists.
    /// </summary>
    public ShellStyle GetStyleForShell(string? shellId)
    {
        DebugLog.LogMethodEntry(LogClass, "GetStyleForShell", $"shellId={shellId ?? "null"}");
        
        lock (_lock)
        {
            // Normalize shell ID to just the filename
            var normalized = NormalizeShellId(shellId);

            if (_styles.TryGetValue(normalized, out var style))
            {
                DebugLog.LogMethodExit(LogClass, "GetStyleForShell", $"found exact match for {normalized}");
                return style;
            }

            // Return default style
            if (_styles.TryGetValue("default", out var defaultStyle))
            {
                DebugLog.LogMethodExit(LogClass, "GetStyleForShell", "using default style");
                return defaultStyle;
            }
            
            // If no default exists, create one
            DebugLog.LogWarning(LogClass, "No default style found, creating one");
            // The recreated entry is stored in memory only and reaches the file with the next
            // Save.
            var newDefault = CreateDefaultStyle();
            _styles["default"] = newDefault;
            return newDefault;
        }
    }

    /// <summary>
    /// Returns a copy of the values taken under the lock, so callers can enumerate it while other
    /// threads update the dictionary. Its order follows dictionary enumeration.
    /// </summary>
    public IReadOnlyList<ShellStyle> GetAllStyles()
    {
        lock (_lock)
        {
            return _styles.Values.ToList();
        }
    }

    public void UpdateStyle(ShellStyle style)
    {
        DebugLog.LogMethodEntry(LogClass, "UpdateStyle", $"shellId={style.ShellId}");
        
        lock (_lock)
        {
            // The style is filed under its normalized ID, while its own ShellId keeps whatever the
            // caller set, so an ID of "C:\bin\cmd.exe" replaces the "cmd.exe" entry.
            var normalized = NormalizeShellId(style.ShellId);
            _styles[normalized] = style;
            // Saving inside the lock means the write includes this change. A failed write is only
            // logged, so after one the in-memory styles and the file can differ.
            Save();
        }

        // Raised after the lock is released, so other threads are not blocked while handlers run.
        StyleChanged?.Invoke(style.ShellId);
        DebugLog.LogMethodExit(LogClass, "UpdateStyle");
    }

    public void ResetToDefault(string shellId)
    {
        DebugLog.LogMethodEntry(LogClass, "ResetToDefault", $"shellId={shellId}");
        
        var normalized = NormalizeShellId(shellId);
        // For an ID outside the five built-in shells, this yields the generic default style, whose
        // ShellId is "default", and that style is stored under the normalized key, e.g. "zsh.exe".
        // Building it needs no lock.
        var defaultStyle = GetBuiltInDefault(normalized);
        
        lock (_lock)
        {
            _styles[normalized] = defaultStyle;
            Save();
        }

        StyleChanged?.Invoke(shellId);
        DebugLog.LogMethodExit(LogClass, "ResetToDefault");
    }

    public void ResetAllToDefaults()
    {
        DebugLog.LogMethodEntry(LogClass, "ResetAllToDefaults");
        
        List<string> shellIds;
        lock (_lock)
        {
            // Keys are captured before clearing so that every shell that had a style gets a
            // StyleChanged call, including shells missing from the built-in set. Built-in IDs that
            // were absent before get no event.
            shellIds = _styles.Keys.ToList();
            _styles.Clear();
            InitializeDefaults();
            Save();
        }

        foreach (var shellId in shellIds)
        {
            StyleChanged?.Invoke(shellId);
        }
        
        DebugLog.LogMethodExit(LogClass, "ResetAllToDefaults");
    }

    /// <summary>
    /// Normalizes a shell ID to just the filename for consistent style lookups.
    /// "C:\Program Files\PowerShell\7\pwsh.exe" -> "pwsh.exe"
    /// </summary>
    private static string NormalizeShellId(string? shellId)
    {
        // Null and empty IDs map to the "default" key. Path.GetFileName returns "" for input
        // ending in a separator, e.g. "C:\tools\", and then the whole lowercased input "c:\tools\"
        // becomes the key.
        if (string.IsNullOrEmpty(shellId))
            return "default";
            
        // Extract just the filename
        var filename = System.IO.Path.GetFileName(shellId);
        
        // If we got a valid filename, use it
        if (!string.IsNullOrEmpty(filename))
            return filename.ToLowerInvariant();
            
        // Otherwise return the original
        return shellId.ToLowerInvariant();
    }

    /// <summary>
    /// Read and parse errors end in the catch, so a damaged file is logged instead of making the
    /// constructor throw.
    /// </summary>
    private void Load()
    {
        DebugLog.LogMethodEntry(LogClass, "Load");
        
        try
        {
            var path = AppPaths.ShellStylesPath;
            DebugLog.LogState(LogClass, $"Loading from {path}");
            
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A file holding the JSON literal null gives null here and takes the same path as
                // an empty list.
                var styles = JsonSerializer.Deserialize<List<ShellStyle>>(json, JsonConfig.DefaultOptions);
                // An empty list is treated like a missing file. Both fall through to
                // InitializeDefaults, which replaces the file with the built-in set. After a read
                // or parse exception the built-in set is used without being written.
                if (styles != null && styles.Count > 0)
                {
                    lock (_lock)
                    {
                        // Clearing first makes the file's contents replace whatever the dictionary
                        // holds rather than merge with it.
                        _styles.Clear();
                        foreach (var style in styles)
                        {
                            // Entries whose IDs normalize to the same key, such as "PWSH.EXE" and
                            // a full path to pwsh.exe, collapse into one entry, and the later one
                            // in the file wins.
                            var normalized = NormalizeShellId(style.ShellId);
                            _styles[normalized] = style;
                            DebugLog.LogState(LogClass, $"Loaded style: {normalized}");
                        }
                    }
                    
                    // Ensure default exists after loading
                    EnsureDefaultExists();
                    
                    DebugLog.LogMethodExit(LogClass, "Load", $"Loaded {styles.Count} styles from disk");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ShellStyleManager.Load");
            // The file that could not be read or parsed is kept for the next start.
            InitializeDefaults(save: false);
            return;
        }

        // Initialize with defaults
        InitializeDefaults();
        DebugLog.LogMethodExit(LogClass, "Load", "Initialized with defaults");
    }

    /// <summary>
    /// Copies the values under the lock and serializes and writes outside it, so a caller not
    /// already holding _lock blocks others only for the copy. Any failure, such as an unwritable
    /// path, is logged and swallowed: callers are not told, and the dictionary keeps its new state.
    /// </summary>
    private void Save()
    {
        DebugLog.LogMethodEntry(LogClass, "Save");
        
        try
        {
            var path = AppPaths.ShellStylesPath;
            List<ShellStyle> stylesToSave;
            
            lock (_lock)
            {
                stylesToSave = _styles.Values.ToList();
            }
            
            var json = JsonSerializer.Serialize(stylesToSave, JsonConfig.DefaultOptions);
            File.WriteAllText(path, json);
            DebugLog.LogState(LogClass, $"Saved {stylesToSave.Count} styles to {path}");
            DebugLog.LogMethodExit(LogClass, "Save");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "ShellStyleManager.Save");
        }
    }
    
    /// <summary>
    /// Adds the generic default only when the key is missing, so a customized "default" loaded from
    /// disk is kept.
    /// </summary>
    private void EnsureDefaultExists()
    {
        lock (_lock)
        {
            if (!_styles.ContainsKey("default"))
            {
                _styles["default"] = CreateDefaultStyle();
                DebugLog.LogState(LogClass, "Added missing default style");
            }
        }
    }

    /// <summary>
    /// Replaces the whole dictionary with the generic default and five shell styles. With save set
    /// to false the file on disk is left untouched.
    /// </summary>
    private void InitializeDefaults(bool save = true)
    {
        DebugLog.LogMethodEntry(LogClass, "InitializeDefaults");
        
        lock (_lock)
        {
            _styles.Clear();
            
            // Add default styles for common shells
            _styles["default"] = CreateDefaultStyle();
            // These values must match the cases in GetBuiltInDefault, which ResetToDefault uses.
            // Changing one table without the other makes a single-shell reset give a different
            // style than a full reset.
            _styles["cmd.exe"] = new ShellStyle
            {
                ShellId = "cmd.exe",
                DisplayName = "Command Prompt",
                FontFamily = "Consolas, Courier New",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#0C0C0C",
                ForegroundColor = "#CCCCCC"
            };
            _styles["powershell.exe"] = new ShellStyle
            {
                ShellId = "powershell.exe",
                DisplayName = "PowerShell",
                FontFamily = "Cascadia Mono, Consolas, Courier New",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#012456",
                ForegroundColor = "#EEEDF0"
            };
            _styles["pwsh.exe"] = new ShellStyle
            {
                ShellId = "pwsh.exe",
                DisplayName = "PowerShell 7",
                FontFamily = "Cascadia Code, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#1E1E1E",
                ForegroundColor = "#CCCCCC"
            };
            _styles["bash.exe"] = new ShellStyle
            {
                ShellId = "bash.exe",
                DisplayName = "Git Bash",
                FontFamily = "Ubuntu Mono, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#300A24",
                ForegroundColor = "#FFFFFF"
            };
            _styles["wsl.exe"] = new ShellStyle
            {
                ShellId = "wsl.exe",
                DisplayName = "WSL",
                FontFamily = "Ubuntu Mono, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#300A24",
                ForegroundColor = "#FFFFFF"
            };
        }

        if (save)
            Save();
        DebugLog.LogMethodExit(LogClass, "InitializeDefaults", $"Created {_styles.Count} default styles");
    }

    /// <summary>
    /// Returns a new instance on every call, so the entries it creates do not share one object.
    /// </summary>
    private static ShellStyle CreateDefaultStyle()
    {
        return new ShellStyle
        {
            ShellId = "default",
            DisplayName = "Default",
            FontFamily = "Cascadia Mono, Consolas, Courier New",
            FontSize = 14,
            LineHeight = 18,
            BackgroundColor = "#1E1E1E",
            ForegroundColor = "#CCCCCC"
        };
    }

    private ShellStyle GetBuiltInDefault(string shellId)
    {
        // ResetToDefault passes an already normalized ID, so lowercasing again changes nothing
        // there. Any unmatched ID, "default" included, gets the generic style.
        return shellId.ToLowerInvariant() switch
        {
            "cmd.exe" => new ShellStyle
            {
                ShellId = "cmd.exe",
                DisplayName = "Command Prompt",
                FontFamily = "Consolas, Courier New",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#0C0C0C",
                ForegroundColor = "#CCCCCC"
            },
            "powershell.exe" => new ShellStyle
            {
                ShellId = "powershell.exe",
                DisplayName = "PowerShell",
                FontFamily = "Cascadia Mono, Consolas, Courier New",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#012456",
                ForegroundColor = "#EEEDF0"
            },
            "pwsh.exe" => new ShellStyle
            {
                ShellId = "pwsh.exe",
                DisplayName = "PowerShell 7",
                FontFamily = "Cascadia Code, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#1E1E1E",
                ForegroundColor = "#CCCCCC"
            },
            "bash.exe" => new ShellStyle
            {
                ShellId = "bash.exe",
                DisplayName = "Git Bash",
                FontFamily = "Ubuntu Mono, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#300A24",
                ForegroundColor = "#FFFFFF"
            },
            "wsl.exe" => new ShellStyle
            {
                ShellId = "wsl.exe",
                DisplayName = "WSL",
                FontFamily = "Ubuntu Mono, Cascadia Mono, Consolas",
                FontSize = 14,
                LineHeight = 18,
                BackgroundColor = "#300A24",
                ForegroundColor = "#FFFFFF"
            },
            _ => CreateDefaultStyle()
        };
    }
}

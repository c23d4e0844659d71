using System.IO;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Updates;

/// <summary>
/// Update-check preferences and state, kept in update_settings.json with default JSON options
/// (the same file UpdateManager reads and writes).
/// </summary>
public class UpdateSettings
{
    public bool AutoCheckEnabled { get; set; } = true;
    public int CheckIntervalDays { get; set; } = 1;
    public DateTime? LastCheckTime { get; set; }
    public string? LastKnownVersion { get; set; }
    public string? DismissedVersion { get; set; }

    /// <summary>Reads the file; defaults when it is missing or unreadable.</summary>
    public static UpdateSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.UpdateSettingsPath))
                return JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(AppPaths.UpdateSettingsPath)) ?? new UpdateSettings();
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "UpdateSettings.Load");
        }
        return new UpdateSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(AppPaths.UpdateSettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "UpdateSettings.Save");
        }
    }
}

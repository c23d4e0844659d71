/*
 * Checks that UpdateSettings.Load falls back to defaults when the file is missing or unreadable:
 * checks on, a one-day interval and no last check. Saved fields, including a UTC check time, must
 * come back unchanged.
 */
using CyvaNor.Updates;
using CyvaNor.Utilities;

namespace CyvaNor.Tests;

[Collection("VendorApi")] // shares update_settings.json with UpdateManagerTests
public class UpdateSettingsTests
{
    [Fact]
    public void MissingOrDamagedFileGivesDefaultsAndSavedValuesComeBack()
    {
        // Deleting the file first keeps the defaults case free of what other tests saved.
        File.Delete(AppPaths.UpdateSettingsPath);
        var defaults = UpdateSettings.Load();
        Assert.True(defaults.AutoCheckEnabled);
        Assert.Equal(1, defaults.CheckIntervalDays);
        Assert.Null(defaults.LastCheckTime);

        var checkedAt = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        new UpdateSettings { AutoCheckEnabled = false, LastCheckTime = checkedAt, DismissedVersion = "2.1.0" }.Save();
        var loaded = UpdateSettings.Load();
        Assert.False(loaded.AutoCheckEnabled);
        Assert.Equal(checkedAt, loaded.LastCheckTime);
        Assert.Equal("2.1.0", loaded.DismissedVersion);

        // Damaged JSON is treated like a missing file.
        File.WriteAllText(AppPaths.UpdateSettingsPath, "{ damaged");
        Assert.True(UpdateSettings.Load().AutoCheckEnabled);
    }
}

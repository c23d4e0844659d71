/*
 * Tests UpdateManager together with the update_settings.json file it shares with UpdateSettings.
 * The tests cover when a check is due and dismissing a version without undoing a later setting.
 * They also cover a check against the local vendor server, whose answer is refused, and installer
 * downloads, which are kept only when the hash matches and no signature fails. Each test first
 * saves the settings it needs, because the file stays between tests in the collection.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CyvaNor.Updates;
using CyvaNor.Utilities;

namespace CyvaNor.Tests;

[Collection("VendorApi")]
public class UpdateManagerTests
{
    [Fact]
    public void ShouldCheckFollowsTheSwitchAndTheInterval()
    {
        // With automatic checks off, no check is due.
        new UpdateSettings { AutoCheckEnabled = false }.Save();
        Assert.False(new UpdateManager().ShouldCheckForUpdates());

        // Default settings with no recorded check make a check due.
        new UpdateSettings().Save();
        Assert.True(new UpdateManager().ShouldCheckForUpdates());

        // Two hours after the last check is within a one-day interval. Two days, in the next case,
        // is past it.
        new UpdateSettings { LastCheckTime = DateTime.UtcNow.AddHours(-2), CheckIntervalDays = 1 }.Save();
        Assert.False(new UpdateManager().ShouldCheckForUpdates());

        new UpdateSettings { LastCheckTime = DateTime.UtcNow.AddDays(-2), CheckIntervalDays = 1 }.Save();
        Assert.True(new UpdateManager().ShouldCheckForUpdates());
    }

    [Fact]
    public void ADismissedVersionStaysDismissedInANewInstance()
    {
        // The dismissal is saved, so a new manager reads it back. Only the exact version string
        // counts as dismissed.
        new UpdateManager().DismissUpdate("2.0.0");

        var later = new UpdateManager();
        Assert.True(later.IsUpdateDismissed("2.0.0"));
        Assert.False(later.IsUpdateDismissed("2.0.1"));
    }

    [Fact]
    public void DismissingKeepsTheSwitchTurnedOffAfterTheManagerWasCreated()
    {
        new UpdateSettings().Save();
        var manager = new UpdateManager();
        // The switch is turned off after the manager has read its settings. The asserts show that
        // DismissUpdate keeps that change while storing the version.
        var turnedOff = UpdateSettings.Load(); // as the General tab's switch does
        turnedOff.AutoCheckEnabled = false;
        turnedOff.Save();

        manager.DismissUpdate("3.0.0");

        var saved = UpdateSettings.Load();
        Assert.False(saved.AutoCheckEnabled);
        Assert.Equal("3.0.0", saved.DismissedVersion);
    }

    [Fact]
    public async Task CheckRefusesTheUnsignedAnswerAndReportsNoInternetWhenNothingListens()
    {
        new UpdateSettings().Save();
        VendorStandIn.Start();
        var manager = new UpdateManager();
        var raised = false;
        manager.UpdateAvailable += (_, _) => raised = true;

        // The server's answer fails the signature check, so the result is Error and
        // UpdateAvailable is not raised.
        var refused = await manager.CheckForUpdatesAsync(accessToken: "token");
        Assert.Equal(UpdateCheckStatus.Error, refused.Status);
        Assert.Equal("Invalid response signature", refused.ErrorMessage);
        Assert.False(raised);
        Assert.True(new UpdateManager().ShouldCheckForUpdates()); // a refused check is not recorded

        // With the server stopped, nothing accepts the connection, and the manager reports that as
        // NoInternet.
        VendorStandIn.Stop();
        Assert.Equal(UpdateCheckStatus.NoInternet, (await manager.CheckForUpdatesAsync()).Status);
    }

    [Fact]
    public async Task DownloadKeepsTheInstallerOnlyWhenItsHashMatchesAndNoSignatureFails()
    {
        // The offer supplies the download URL and the expected file hash that the three downloads
        // below vary.
        var offer = await OfferFromStandIn();
        var manager = new UpdateManager();

        // With the offer's own hash and no signature, the file is downloaded and kept.
        var (path, error) = await manager.DownloadInstallerAsync(Offer(offer, offer.FileHash, null));
        Assert.Null(error);
        Assert.True(File.Exists(path));

        (path, error) = await manager.DownloadInstallerAsync(Offer(offer, new string('0', 64), null));
        // On a hash mismatch the manager returns only the error and leaves no CyvaNor-* file in
        // Downloads.
        Assert.Equal((null, "Downloaded file is corrupted (hash mismatch)"), (path, error));
        Assert.Empty(Downloads());

        (path, error) = await manager.DownloadInstallerAsync(Offer(offer, offer.FileHash, Convert.ToBase64String(new byte[64])));
        // A signature that fails verification also leaves no file, even though the hash matched.
        Assert.Equal((null, "Installer signature verification failed. The update may be compromised."), (path, error));
        Assert.Empty(Downloads());
    }

    /// <summary>The stand-in's update offer to an older version with an account, read as the app reads it.</summary>
    private static async Task<UpdateCheckResponse> OfferFromStandIn()
    {
        var server = VendorStandIn.Start();
        using var http = new HttpClient();
        // The request names an older version and a token, so the server answers with an update
        // offer.
        var answer = await http.PostAsJsonAsync(server.BaseUrl + "/update/check.php", new { current_version = "0.0.1", access_token = "token" });
        // The answer is read into the app's UpdateCheckResponse type, so its fields match what the
        // manager would see.
        return JsonSerializer.Deserialize<UpdateCheckResponse>(await answer.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Rebuilds an UpdateAvailable result from the offer, so each download differs only in hash and
    /// signature.
    /// </summary>
    private static UpdateCheckResult Offer(UpdateCheckResponse offer, string? fileHash, string? installerSignature) =>
        UpdateCheckResult.UpdateAvailable(offer.CurrentVersion!, offer.LatestVersion!, offer.DownloadUrl!, offer.ReleaseNotes,
            offer.FileSize, fileHash, installerSignature);

    /// <summary>
    /// Lists the installer files left in the app's Downloads folder.
    /// </summary>
    private static string[] Downloads() => Directory.GetFiles(Path.Combine(AppPaths.AppDataPath, "Downloads"), "CyvaNor-*");
}

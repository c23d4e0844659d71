// Stand-in for the vendor's update service (not the real service). The check compares the client's
// current_version with the version this server was started with; the installer is a small file made
// from that version, served with its SHA-256. Nothing is signed: the stand-in holds no signing key, so
// the client refuses these answers and no installer signature is sent. Like the sync stand-in, any
// access token counts as an account with update access; licence keys are never valid here.
using System.Security.Cryptography;
using System.Text;

namespace VendorApi;

public sealed partial class VendorServer
{
    private byte[] Installer => Encoding.UTF8.GetBytes($"CyvaNor {Version} installer (stand-in)\n");

    partial void MapUpdates()
    {
        Map("/update/check.php", CheckForUpdate);
        Map("/update/download.php", _ => StubResponse.Bytes(Installer));
    }

    private StubResponse CheckForUpdate(StubRequest request)
    {
        if (!System.Version.TryParse(request.Str("current_version"), out var current) || !System.Version.TryParse(Version, out var latest))
            return Answer(request, new() { ["status"] = "error", ["message"] = "current_version is missing or malformed" });

        if (current >= latest)
            return Answer(request, new() { ["status"] = "up_to_date", ["current_version"] = request.Str("current_version"), ["latest_version"] = Version });

        var fields = new Dictionary<string, object?>
        {
            ["status"] = "update_available",
            ["current_version"] = request.Str("current_version"),
            ["latest_version"] = Version,
            ["release_notes"] = $"Version {Version}"
        };
        if (string.IsNullOrEmpty(request.Str("access_token")))
        {
            fields["entitled"] = false;
            fields["reason"] = "no_active_license";
            fields["renew_url"] = "https://shop.example/buy";
            return Answer(request, fields);
        }

        var installer = Installer;
        fields["entitled"] = true;
        fields["download_url"] = $"{BaseUrl}/update/download.php";
        fields["file_size"] = installer.LongLength;
        fields["file_hash"] = Convert.ToHexStringLower(SHA256.HashData(installer));
        return Answer(request, fields);
    }
}

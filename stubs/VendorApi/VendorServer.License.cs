// Stand-in for the vendor's licence endpoints (not the real service): the trial check answers
// license_required, activation and deactivation answer invalid_key, echoing the nonce, unsigned.
namespace VendorApi;

public sealed partial class VendorServer
{
    partial void MapLicense()
    {
        Map("/license/check-trial.php", request => Answer(request, new Dictionary<string, object?>
        {
            ["status"] = "license_required"
        }));

        Map("/license/activate.php", request => Answer(request, new Dictionary<string, object?>
        {
            ["status"] = "invalid_key",
            ["message"] = "Licence keys are not accepted by this stand-in."
        }));

        Map("/license/deactivate.php", request => Answer(request, new Dictionary<string, object?>
        {
            ["status"] = "invalid_key",
            ["message"] = "Licence keys are not accepted by this stand-in."
        }));
    }
}

// Stand-in for the vendor's billing endpoints (not the real service): checkout and the billing
// portal answer unpaid (success:false), unsigned.
namespace VendorApi;

public sealed partial class VendorServer
{
    partial void MapBilling()
    {
        StubResponse Unpaid(StubRequest request) => Answer(request, new Dictionary<string, object?>
        {
            ["success"] = false,
            ["error"] = "Billing is not available on this stand-in."
        });

        Map("/payment/create-subscription.php", Unpaid);
        Map("/payment/create-portal.php", Unpaid);
    }
}

// Stand-in for the vendor's sign-in endpoints (not the real service): every call is refused
// with success:false and an error, echoing the nonce, unsigned.
namespace VendorApi;

public sealed partial class VendorServer
{
    partial void MapAuth()
    {
        StubResponse Refuse(StubRequest request) => Answer(request, new Dictionary<string, object?>
        {
            ["success"] = false,
            ["error"] = "unavailable",
            ["message"] = "Sign-in is not available on this stand-in."
        });

        foreach (var path in new[]
                 {
                     "/auth/register.php", "/auth/login.php", "/auth/refresh.php", "/auth/logout.php", "/auth/me.php",
                     "/auth/verify-email.php", "/auth/forgot-password.php", "/auth/reset-password.php",
                     "/auth/resend-verification.php", "/devices/list.php", "/devices/logout.php"
                 })
        {
            Map(path, Refuse);
        }
    }
}

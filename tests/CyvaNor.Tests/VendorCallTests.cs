/*
 * Points LicenseManager and AuthManager at the local vendor server, or at a closed port, and
 * checks what they report. Key activation, sign-in and registration end in "Invalid signature". A
 * licence check gives NoInternet both for an unsigned answer and when nothing listens. An answer
 * carrying a nonce other than the one sent is rejected. After each case no licence key is stored
 * and no one is signed in.
 */
using System.Net;
using System.Text;
using CyvaNor.Auth;
using CyvaNor.Licensing;

namespace CyvaNor.Tests;

/// <summary>
/// Licence and sign-in calls against the stand-in, whose answers are never signed: nothing it
/// says can license the app or sign anyone in.
/// </summary>
[Collection("VendorApi")]
public class VendorCallTests
{
    [Fact]
    public async Task WellFormedKeyIsRefusedAtTheServer()
    {
        VendorStandIn.Start();
        using var manager = new LicenseManager();
        // Lower case and spaces pass the manager's own format check.
        foreach (var key in new[] { "ABCD-EFGH-JKLM-NPQG", "abcd efgh jklm npqg" })
        {
            var result = await manager.ActivateLicenseAsync(key);
            Assert.False(result.Success);
            Assert.Equal("Invalid signature", result.ErrorMessage);
        }
        // A refused activation leaves no key stored locally.
        Assert.Null(manager.GetLocalLicenseKey());
    }

    [Fact]
    public async Task LicenceCheckGivesNoInternetForAnUnsignedAnswer()
    {
        VendorStandIn.Start();
        using var manager = new LicenseManager();
        // No key is stored, so the local-only check returns null. The online check then reports
        // the unsigned answer as NoInternet.
        Assert.Null(manager.CheckLocalLicenseOnly());
        Assert.Equal(LicenseStatusType.NoInternet, (await manager.CheckLicenseAsync(fastStartup: true)).Type);
    }

    [Fact]
    public async Task LicenceCheckGivesNoInternetWhenNothingListens()
    {
        // With the server stopped, the port is closed and the request cannot connect.
        VendorStandIn.Stop();
        using var manager = new LicenseManager();
        Assert.Equal(LicenseStatusType.NoInternet, (await manager.CheckLicenseAsync()).Type);
    }

    [Fact]
    public async Task SignInAndRegistrationEndInInvalidSignature()
    {
        VendorStandIn.Start();
        var login = await AuthManager.Instance.LoginAsync("user@example.com", "password123");
        var register = await AuthManager.Instance.RegisterAsync("user@example.com", "password123");

        Assert.Equal((false, "Invalid signature"), (login.Success, login.Error));
        Assert.Equal((false, "Invalid signature"), (register.Success, register.Error));
        Assert.False(AuthManager.Instance.IsLoggedIn);
    }

    [Fact]
    public async Task ReplayedAnswerIsRejectedForItsNonce()
    {
        VendorStandIn.Stop();
        // An HttpListener on the same port answers the next request with a fixed success body
        // whose nonce the client never sent.
        using var replay = new HttpListener();
        replay.Prefixes.Add($"http://127.0.0.1:{TestEnvironment.VendorPort}/");
        replay.Start();
        var served = Task.Run(async () =>
        {
            var context = await replay.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{"success":true,"access_token":"t","refresh_token":"r","expires_in":900,"nonce":"an-earlier-nonce"}""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var login = await AuthManager.Instance.LoginAsync("user@example.com", "password123");
        // Awaiting the listener task confirms that the request reached it before the result is
        // checked.
        await served.WaitAsync(TimeSpan.FromSeconds(10));

        // The tokens in the body go unused: sign-in fails on the nonce, and no one is signed in.
        Assert.Equal((false, "Invalid response: nonce mismatch"), (login.Success, login.Error));
        Assert.False(AuthManager.Instance.IsLoggedIn);
    }
}

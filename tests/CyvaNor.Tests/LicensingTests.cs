/*
 * These tests check the local licence rules: the key format, the refusal of malformed keys before
 * activation, and deactivation with no local licence. They also confirm that SignatureVerifier
 * refuses server answers, licence files and installer signatures that carry no valid vendor
 * signature, and how raw errors are turned into messages for the user.
 */
using System.Text.Json;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor.Tests;

/// <summary>Key format rules and the signature check; none of these reach the network.</summary>
public class LicenseKeyAndSignatureTests
{
    /// <summary>
    /// Activation must return exactly this text, so a key refused for any other reason fails the
    /// test.
    /// </summary>
    private const string FormatError = "Invalid license key format. Please check for typos.";

    /// <summary>
    /// The first key differs from the valid key only in its last character, so that character is
    /// checked against the rest.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH-JKLM-NPQH")] // wrong check digit
    [InlineData("ABCD-EFGH-JKLM-NP0G")] // 0 is not in the alphabet
    [InlineData("ABCD-EFGH-JKLM-NPQ")]  // too short
    public async Task ActivationRefusesMalformedKeysBeforeTheNetwork(string key)
    {
        using var manager = new LicenseManager();
        var result = await manager.ActivateLicenseAsync(key);
        Assert.False(result.Success);
        Assert.Equal(FormatError, result.ErrorMessage);
    }

    /// <summary>
    /// The valid form is four dash-separated groups of four upper-case characters, with 0 and O
    /// outside the alphabet.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH-JKLM-NPQG", true)]
    [InlineData("abcd-efgh-jklm-npqg", false)] // lower case
    [InlineData("ABCDEFGHJKLMNPQG", false)]    // no dashes
    [InlineData("ABCD EFGH JKLM NPQG", false)] // spaces
    [InlineData("ABCD-EFGH-JKLM-NPOG", false)] // O is not in the alphabet
    [InlineData("ABCD-EFGH-JKLM-NP", false)]   // partial
    public void DialogKeyFormat(string key, bool valid)
    {
        Assert.Equal(valid, ValidationHelpers.IsValidLicenseKeyFormat(key));
    }

    [Fact]
    public async Task DeactivationWithoutLocalLicenceFails()
    {
        using var manager = new LicenseManager();
        Assert.Equal((false, "No local license found"), await manager.DeactivateLicenseAsync());
    }

    /// <summary>
    /// The cases cover a missing signature, a well-formed one that is not the vendor's, text that
    /// is not base64, a number instead of a string, and a JSON array instead of an object.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"licensed","nonce":"n"}""")]                          // missing
    [InlineData("""{"status":"licensed","nonce":"n","signature":"MAYCAQECAQE="}""")] // well-formed, not the vendor's
    [InlineData("""{"status":"licensed","nonce":"n","signature":"not base64!"}""")]  // malformed
    [InlineData("""{"status":"licensed","nonce":"n","signature":42}""")]
    [InlineData("""["signature","MAYCAQECAQE="]""")]
    public void SignatureCheckRefusesAnswers(string json)
    {
        using var doc = JsonDocument.Parse(json);
        Assert.False(SignatureVerifier.Verify(doc.RootElement));
    }

    [Fact]
    public void SignatureCheckRefusesLicenceAndInstallerSignatures()
    {
        // The licence check is tied to this machine's fingerprint, and both a foreign signature
        // and an empty one are refused; the installer check refuses a signature that is not
        // base64.
        Assert.False(SignatureVerifier.VerifyLocalLicense("ABCD-EFGH-JKLM-NPQG", MachineFingerprint.Get(), "2026-01-01T00:00:00Z", "MAYCAQECAQE="));
        Assert.False(SignatureVerifier.VerifyLocalLicense("ABCD-EFGH-JKLM-NPQG", MachineFingerprint.Get(), "2026-01-01T00:00:00Z", ""));
        Assert.False(SignatureVerifier.VerifyInstallerSignature("ab12", "%%"));
    }

    /// <summary>
    /// Signature and nonce failures both map to the same verification message, and text the mapper
    /// does not recognise, such as the locked-account case, is passed through unchanged.
    /// </summary>
    [Theory]
    [InlineData("Network error: Connection refused", "Could not connect to the server. Please check your internet connection.")]
    [InlineData("Request timed out", "The server took too long to respond. Please try again.")]
    [InlineData("Invalid signature", "The server's response could not be verified. Please try again later.")]
    [InlineData("Invalid response: nonce mismatch", "The server's response could not be verified. Please try again later.")]
    [InlineData("Error: unexpected token", "An unexpected error occurred. Please try again.")]
    [InlineData("invalid_credentials", "Incorrect email or password.")]
    [InlineData("Your account is locked.", "Your account is locked.")]
    public void ErrorMessagesForTheUser(string error, string shown)
    {
        Assert.Equal(shown, ErrorMessageMapper.GetUserFriendlyError(error));
    }
}

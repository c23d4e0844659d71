using System.Text.RegularExpressions;

namespace CyvaNor.Utilities;

/// <summary>
/// Input checks shared by the sign-in and activation dialogs.
/// </summary>
public static class ValidationHelpers
{
    /// <summary>
    /// The licence key alphabet (no 0, O, 1 or I), as LicenseManager checks it.
    /// </summary>
    private const string KeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    private static readonly Regex LicenseKeyPattern =
        new($"^[{KeyAlphabet}]{{4}}(-[{KeyAlphabet}]{{4}}){{3}}$", RegexOptions.Compiled);

    /// <summary>
    /// True for an address of the form name@domain.tld without spaces.
    /// </summary>
    public static bool IsValidEmail(string email) => EmailPattern.IsMatch(email);

    /// <summary>
    /// True only for a complete key as the dialogs format it: XXXX-XXXX-XXXX-XXXX in upper case,
    /// of the key alphabet. The check digit is left to LicenseManager, which reports a typo.
    /// </summary>
    public static bool IsValidLicenseKeyFormat(string key) => LicenseKeyPattern.IsMatch(key);
}

namespace CyvaNor.Utilities;

/// <summary>
/// Turns the error strings of sign-in and registration (the API client's own, exception texts
/// and the server's codes) into text for the user. Anything not known is passed through.
/// </summary>
public static class ErrorMessageMapper
{
    public static string GetUserFriendlyError(string error)
    {
        if (error.StartsWith("Network error", StringComparison.Ordinal))
            return "Could not connect to the server. Please check your internet connection.";
        if (error.StartsWith("Error: ", StringComparison.Ordinal))
            return "An unexpected error occurred. Please try again.";

        return error switch
        {
            "Request timed out" => "The server took too long to respond. Please try again.",
            "Empty response from server" or "Empty response" => "The server did not respond. Please try again later.",
            "Invalid signature" or "Invalid response: nonce mismatch" =>
                "The server's response could not be verified. Please try again later.",
            "invalid_credentials" => "Incorrect email or password.",
            "email_exists" => "An account with this email already exists. Please sign in.",
            "max_devices" => "Maximum device limit reached. Please log out from another device first.",
            "rate_limited" => "Too many attempts. Please wait a moment and try again.",
            _ => error
        };
    }
}

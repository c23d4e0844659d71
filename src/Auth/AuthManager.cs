// CyvaNor.Auth - API Client and Authentication Manager
//
// AuthApiClient: HTTP client for authentication API calls
// AuthManager: Singleton for managing auth state, tokens, and auto-refresh

using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CyvaNor.Api;
using CyvaNor.Licensing;
using CyvaNor.Utilities;

namespace CyvaNor.Auth;

// ==========================================================================
// API CLIENT
// ==========================================================================

public class AuthApiClient : ApiClientBase
{
    /// <summary>
    /// Bearer token for the methods that need a signed-in user. It changes only through
    /// SetAccessToken, which AuthManager calls after login, register, refresh, user-info refresh
    /// and clear.
    /// </summary>
    private string? _accessToken;

    protected override string ClientName => "AuthApiClient";

    /// <summary>
    /// The raw body of the last answer, such as a login refused for the device limit.
    /// </summary>
    public string? LastResponseBody => _lastResponseBody;

    /// <summary>
    /// AuthManager keeps this in step with its own copy. Passing null or an empty string makes
    /// every token-gated method here return "Access token not set" without making a request.
    /// </summary>
    public void SetAccessToken(string? token)
    {
        _accessToken = token;
    }

    /// <summary>
    /// Register a new account
    /// </summary>
    public async Task<(RegisterResponse? Response, string? Error)> RegisterAsync(
        string email, string password, string deviceId, string? deviceName = null)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(RegisterAsync), $"email={email}");

        return await ExecuteSignedRequestAsync<RegisterResponse>(
            "/auth/register.php",
            new { email = email.ToLowerInvariant().Trim(), password, device_id = deviceId, device_name = deviceName },
            nameof(RegisterAsync));
    }

    /// <summary>
    /// Login with email and password
    /// </summary>
    public async Task<(LoginResponse? Response, string? Error)> LoginAsync(
        string email, string password, string deviceId, string? deviceName = null)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(LoginAsync), $"email={email}");

        // A login refused for the device limit still comes back through this path. AuthManager
        // then reads LastResponseBody to get the device list that LoginResponse has no field for.
        return await ExecuteSignedRequestAsync<LoginResponse>(
            "/auth/login.php",
            new { email = email.ToLowerInvariant().Trim(), password, device_id = deviceId, device_name = deviceName },
            nameof(LoginAsync));
    }

    /// <summary>
    /// Refresh access token
    /// </summary>
    public async Task<(RefreshResponse? Response, string? Error)> RefreshAsync(
        string refreshToken, string deviceId)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(RefreshAsync));

        // The body carries only the refresh token and device id. AuthManager saves the refresh
        // token from the reply over the one it sent.
        return await ExecuteSignedRequestAsync<RefreshResponse>(
            "/auth/refresh.php",
            new { refresh_token = refreshToken, device_id = deviceId },
            nameof(RefreshAsync));
    }

    /// <summary>
    /// Logout current device
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> LogoutAsync(
        string refreshToken, string deviceId)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(LogoutAsync));

        // Unlike the other calls, logout uses plain PostAsync rather than the signed helper. It
        // never reports an Error to the caller.
        try
        {
            var body = new { refresh_token = refreshToken, device_id = deviceId };

            var response = await PostAsync<AuthResponse>("/auth/logout.php", body);

            DebugLog.LogMethodExit(ClientName, nameof(LogoutAsync), "success");
            return (response, null);
        }
        catch (Exception ex)
        {
            // Because of this branch, AuthManager.LogoutAsync always goes on to clear local state
            // whatever the network did.
            DebugLog.LogException(ex, nameof(LogoutAsync));
            // Return success anyway - logout should be optimistic
            return (new AuthResponse { Success = true }, null);
        }
    }

    /// <summary>
    /// Get current user info and subscription status
    /// </summary>
    public async Task<(MeResponse? Response, string? Error)> GetMeAsync()
    {
        DebugLog.LogMethodEntry(ClientName, nameof(GetMeAsync));

        // The token guard runs before any request, so a signed-out client fails fast with a fixed
        // message.
        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        // An empty object is sent as the body. The token goes to the helper as a separate argument
        // rather than inside the body.
        return await ExecuteSignedAuthRequestAsync<MeResponse>(
            "/auth/me.php",
            new { },
            _accessToken,
            nameof(GetMeAsync));
    }

    /// <summary>
    /// Verify email address
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> VerifyEmailAsync(string token)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(VerifyEmailAsync));

        return await ExecuteSignedRequestAsync<AuthResponse>(
            "/auth/verify-email.php",
            new { token },
            nameof(VerifyEmailAsync));
    }

    /// <summary>
    /// Request password reset
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> ForgotPasswordAsync(string email)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(ForgotPasswordAsync), $"email={email}");

        // Failures here are reported to the caller as "Error: ..." rather than hidden, which
        // differs from LogoutAsync.
        try
        {
            var body = new { email = email.ToLowerInvariant().Trim() };

            var response = await PostAsync<AuthResponse>("/auth/forgot-password.php", body);

            DebugLog.LogMethodExit(ClientName, nameof(ForgotPasswordAsync), "success");
            // A null reply counts as success, so the caller cannot tell an empty body from a
            // confirmed request.
            return (response ?? new AuthResponse { Success = true }, null);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(ForgotPasswordAsync));
            return (null, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Reset password with token
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> ResetPasswordAsync(
        string token, string newPassword)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(ResetPasswordAsync));

        // The reset token and the new password travel together in one request. The token comes
        // from the reset email flow, not from _accessToken.
        return await ExecuteSignedRequestAsync<AuthResponse>(
            "/auth/reset-password.php",
            new { token, new_password = newPassword },
            nameof(ResetPasswordAsync));
    }

    /// <summary>
    /// Get list of logged in devices
    /// </summary>
    public async Task<(DeviceListResponse? Response, string? Error)> GetDevicesAsync()
    {
        DebugLog.LogMethodEntry(ClientName, nameof(GetDevicesAsync));

        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        // This needs the access token because the list belongs to the signed-in account.
        return await ExecuteSignedAuthRequestAsync<DeviceListResponse>(
            "/devices/list.php",
            new { },
            _accessToken,
            nameof(GetDevicesAsync));
    }

    /// <summary>
    /// Logout a specific device remotely
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> LogoutDeviceAsync(string deviceId)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(LogoutDeviceAsync), $"deviceId={deviceId}");

        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        // The device to sign out is sent as target_device_id. This device's own id is not included
        // in the body.
        return await ExecuteSignedAuthRequestAsync<AuthResponse>(
            "/devices/logout.php",
            new { target_device_id = deviceId },
            _accessToken,
            nameof(LogoutDeviceAsync));
    }

    /// <summary>
    /// Resend email verification
    /// </summary>
    public async Task<(AuthResponse? Response, string? Error)> ResendVerificationAsync()
    {
        DebugLog.LogMethodEntry(ClientName, nameof(ResendVerificationAsync));

        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        return await ExecuteSignedAuthRequestAsync<AuthResponse>(
            "/auth/resend-verification.php",
            new { },
            _accessToken,
            nameof(ResendVerificationAsync));
    }

    /// <summary>
    /// Create a checkout session for a subscription plan.
    /// Returns the checkout URL which should be opened in the user's browser.
    /// </summary>
    public async Task<(SubscriptionCheckoutResponse? Response, string? Error)> CreateSubscriptionCheckoutAsync(string plan = "pro_monthly")
    {
        DebugLog.LogMethodEntry(ClientName, nameof(CreateSubscriptionCheckoutAsync), $"plan={plan}");

        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        try
        {
            // Payment calls use PostWithAuthAsync and their own error handling. Their reply types,
            // unlike AuthResponse, have no nonce field.
            var response = await PostWithAuthAsync<SubscriptionCheckoutResponse>(
                "/payment/create-subscription.php",
                new { plan },
                _accessToken);

            if (response == null)
            {
                return (null, "Empty response from server");
            }

            // A failed reply with empty error text falls through and is returned as a response
            // with Success false and a null Error. Callers must still check Success before opening
            // CheckoutUrl.
            if (!response.Success && !string.IsNullOrEmpty(response.Error))
            {
                return (null, response.Error);
            }

            DebugLog.LogMethodExit(ClientName, nameof(CreateSubscriptionCheckoutAsync), $"success={response.Success}");
            return (response, null);
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, nameof(CreateSubscriptionCheckoutAsync));
            return (null, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // Timeouts get a fixed message and, unlike the other two catch branches, are not
            // logged.
            return (null, "Request timed out");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(CreateSubscriptionCheckoutAsync));
            return (null, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Create a customer portal session to manage subscription.
    /// Returns the portal URL which should be opened in the user's browser.
    /// </summary>
    public async Task<(CustomerPortalResponse? Response, string? Error)> CreateCustomerPortalAsync()
    {
        DebugLog.LogMethodEntry(ClientName, nameof(CreateCustomerPortalAsync));

        if (string.IsNullOrEmpty(_accessToken))
        {
            return (null, "Access token not set");
        }

        try
        {
            // This follows the same pattern as CreateSubscriptionCheckoutAsync: an empty reply, a
            // server error text and a failed reply without text are handled the same way.
            var response = await PostWithAuthAsync<CustomerPortalResponse>(
                "/payment/create-portal.php",
                new { },
                _accessToken);

            if (response == null)
            {
                return (null, "Empty response from server");
            }

            if (!response.Success && !string.IsNullOrEmpty(response.Error))
            {
                return (null, response.Error);
            }

            DebugLog.LogMethodExit(ClientName, nameof(CreateCustomerPortalAsync), $"success={response.Success}");
            return (response, null);
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, nameof(CreateCustomerPortalAsync));
            return (null, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return (null, "Request timed out");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(CreateCustomerPortalAsync));
            return (null, $"Error: {ex.Message}");
        }
    }
}

// ==========================================================================
// AUTH MANAGER
// ==========================================================================

/// <summary>
/// Singleton manager for authentication state and operations
/// </summary>
public class AuthManager
{
    /// <summary>
    /// Created on first read of Instance. There is one AuthManager and one AuthApiClient for the
    /// whole process.
    /// </summary>
    private static AuthManager? _instance;
    private readonly AuthApiClient _apiClient;
    /// <summary>
    /// Allows one refresh at a time. RefreshTokensAsync waits up to 30 seconds for it and gives up
    /// with false after that.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// The part of the session that is written to disk: refresh token, device id, device name,
    /// email, user id and last login. It is null when logged out. The access token and subscription
    /// live only in memory.
    /// </summary>
    private AuthState? _authState;
    private string? _accessToken;
    /// <summary>
    /// This is set 60 seconds before the server's expiry. MinValue makes GetAccessTokenAsync treat
    /// the token as stale and refresh.
    /// </summary>
    private DateTime _accessTokenExpiry = DateTime.MinValue;
    /// <summary>
    /// Holds the subscription from the latest login, register, refresh or user-info reply. It may
    /// be null when a reply carried none.
    /// </summary>
    private SubscriptionInfo? _cachedSubscription;

    /// <summary>
    /// Instance uses ??= with no lock, so the singleton is not created under any synchronization.
    /// </summary>
    public static AuthManager Instance => _instance ??= new AuthManager();

    // Events
    public event Action<UserInfo>? OnUserLoggedIn;
    public event Action? OnUserLoggedOut;
    public event Action<SubscriptionInfo>? OnSubscriptionUpdated;
    public event Action? OnRequiresReauth;

    // Properties
    public bool IsLoggedIn => _authState?.RefreshToken != null;
    /// <summary>
    /// Taken from the user in the latest reply. It becomes false whenever that reply has no user.
    /// </summary>
    public bool IsEmailVerified { get; private set; }
    public bool HasCloudSync => _cachedSubscription?.CloudSync == true;
    public bool HasActiveSubscription => _cachedSubscription?.IsActive == true;
    public string? UserEmail => _authState?.UserEmail;
    /// <summary>
    /// Gives 0 both when logged out and when the server sent no user id.
    /// </summary>
    public int UserId => _authState?.UserId ?? 0;
    public string? DeviceId => _authState?.DeviceId;
    public SubscriptionInfo? Subscription => _cachedSubscription;

    /// <summary>
    /// The constructor is private, so the only way to get an AuthManager is through Instance.
    /// </summary>
    private AuthManager()
    {
        _apiClient = new AuthApiClient();
    }

    /// <summary>
    /// Initialize auth state from stored tokens
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        // Only the refresh token survives a restart. A network refresh is therefore always needed
        // before an access token exists. The method returns false when there is no file, no token,
        // or the refresh fails.
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(InitializeAsync));

        try
        {
            // A decryption failure inside LoadAuthState deletes the file, so the next start also
            // finds no state.
            _authState = LoadAuthState();

            if (_authState?.RefreshToken == null)
            {
                DebugLog.LogMethodExit(nameof(AuthManager), nameof(InitializeAsync), "no saved auth state");
                return false;
            }

            // Try to refresh tokens
            var success = await RefreshTokensAsync();

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(InitializeAsync), $"success={success}");
            return success;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(InitializeAsync));
            return false;
        }
    }

    /// <summary>
    /// Register a new account
    /// </summary>
    public async Task<RegisterResult> RegisterAsync(string email, string password)
    {
        // The device id and name are added here. The API client's RegisterAsync needs them, but
        // callers of this method pass only credentials.
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(RegisterAsync), $"email={email}");

        try
        {
            // Reuses the device id from the current state if one exists, otherwise the machine
            // fingerprint. The same machine therefore keeps a stable id across sessions.
            var deviceId = GetOrCreateDeviceId();
            var deviceName = GetDeviceName();

            var (response, error) = await _apiClient.RegisterAsync(email, password, deviceId, deviceName);

            if (error != null)
            {
                DebugLog.LogWarning(nameof(AuthManager), $"Registration failed: {error}");
                return new RegisterResult { Success = false, Error = error };
            }

            // Message is preferred over Error. With Message null and Error set, Error is returned.
            // With both null, the text "Registration failed" is used.
            if (response == null || !response.Success)
            {
                var errorMsg = response?.Message ?? response?.Error ?? "Registration failed";
                DebugLog.LogWarning(nameof(AuthManager), $"Registration failed: {errorMsg}");
                return new RegisterResult { Success = false, Error = errorMsg };
            }

            // Store tokens
            _accessToken = response.AccessToken;
            // Subtracting 60 makes the token count as stale early. An ExpiresIn of 900 gives a
            // cached lifetime of 840 seconds. An ExpiresIn of 60 or less is already stale, so the
            // next GetAccessTokenAsync refreshes at once.
            _accessTokenExpiry = DateTime.UtcNow.AddSeconds(response.ExpiresIn - 60);
            _apiClient.SetAccessToken(_accessToken);

            // The email is stored as the caller typed it, not in the lower-cased, trimmed form
            // sent to the server.
            _authState = new AuthState
            {
                RefreshToken = response.RefreshToken,
                DeviceId = deviceId,
                DeviceName = deviceName,
                UserEmail = email,
                UserId = response.User?.Id ?? 0,
                LastLogin = DateTime.UtcNow
            };

            // SaveAuthState logs and swallows write failures. Registration then still succeeds in
            // memory, but the session will not survive a restart.
            SaveAuthState(_authState);

            _cachedSubscription = response.Subscription;
            IsEmailVerified = response.User?.EmailVerified == true;

            // Notify listeners
            if (response.User != null)
            {
                // Registration raises OnUserLoggedIn but not OnSubscriptionUpdated, unlike
                // LoginAsync.
                OnUserLoggedIn?.Invoke(response.User);
            }

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(RegisterAsync), "success");
            // EmailSent is set to true on every successful reply. It is not read from the
            // response.
            return new RegisterResult 
            { 
                Success = true,
                Message = response.Message,
                EmailSent = true
            };
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(RegisterAsync));
            return new RegisterResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Login with email and password
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(LoginAsync), $"email={email}");

        try
        {
            var deviceId = GetOrCreateDeviceId();
            var deviceName = GetDeviceName();

            // Tokens go to the client only after all checks pass, so a failed login leaves any
            // earlier token in place.
            var (response, error) = await _apiClient.LoginAsync(email, password, deviceId, deviceName);

            if (error != null)
            {
                DebugLog.LogWarning(nameof(AuthManager), $"Login failed: {error}");
                return new LoginResult { Success = false, Error = error };
            }

            if (response == null)
            {
                return new LoginResult { Success = false, Error = "Empty response" };
            }

            // Check for max devices error
            if (response.Error == "max_devices")
            {
                // The max_devices check comes before the Success test. A refused login is
                // therefore reported with its device list instead of through the generic failure
                // path.
                DebugLog.LogWarning(nameof(AuthManager), "Max devices reached");

                // Parse active devices from raw JSON
                var errorResponse = JsonSerializer.Deserialize<MaxDevicesResponse>(
                    _apiClient.LastResponseBody ?? "{}");

                // LoginResponse has no device list, so the raw body is parsed a second time. If no
                // body was kept, "{}" parses to a null list. A parse exception reaches the outer
                // catch and is returned as the error text.
                return new LoginResult
                {
                    Success = false,
                    Error = "max_devices",
                    Message = response.Message,
                    MaxDevicesReached = true,
                    ActiveDevices = errorResponse?.ActiveDevices
                };
            }

            // Same message order as registration: Message first, then Error, then the fixed text
            // "Login failed".
            if (!response.Success)
            {
                var errorMsg = response.Message ?? response.Error ?? "Login failed";
                DebugLog.LogWarning(nameof(AuthManager), $"Login failed: {errorMsg}");
                return new LoginResult { Success = false, Error = errorMsg };
            }

            // Store tokens
            _accessToken = response.AccessToken;
            // Same 60-second margin as registration. For example, ExpiresIn 3600 gives a cached
            // token valid for 3540 seconds.
            _accessTokenExpiry = DateTime.UtcNow.AddSeconds(response.ExpiresIn - 60);
            _apiClient.SetAccessToken(_accessToken);

            _authState = new AuthState
            {
                RefreshToken = response.RefreshToken,
                DeviceId = deviceId,
                DeviceName = deviceName,
                UserEmail = email,
                UserId = response.User?.Id ?? 0,
                LastLogin = DateTime.UtcNow
            };

            SaveAuthState(_authState);

            _cachedSubscription = response.Subscription;
            IsEmailVerified = response.User?.EmailVerified == true;

            // Notify listeners
            if (response.User != null)
            {
                OnUserLoggedIn?.Invoke(response.User);
            }
            // Login raises this even when the reply had no subscription, so handlers may receive
            // null here.
            OnSubscriptionUpdated?.Invoke(_cachedSubscription);

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(LoginAsync), "success");
            return new LoginResult { Success = true };
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(LoginAsync));
            return new LoginResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Logout the current user
    /// </summary>
    public async Task LogoutAsync()
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(LogoutAsync));

        try
        {
            // The server call is made only when state exists. Either way the local session is
            // cleared and OnUserLoggedOut is raised, so a network problem cannot block logout.
            if (_authState != null)
            {
                await _apiClient.LogoutAsync(
                    _authState.RefreshToken!,
                    _authState.DeviceId ?? "");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(LogoutAsync));
            // Continue with local logout regardless
        }

        // ClearAuthState raises no event itself. The caller chooses which event follows: this
        // method raises OnUserLoggedOut, while RefreshTokensAsync raises OnRequiresReauth.
        ClearAuthState();
        OnUserLoggedOut?.Invoke();

        DebugLog.LogMethodExit(nameof(AuthManager), nameof(LogoutAsync), "complete");
    }

    /// <summary>
    /// Refresh the access token using the refresh token
    /// </summary>
    public async Task<bool> RefreshTokensAsync()
    {
        // Called from InitializeAsync, ForceRefreshAsync and GetAccessTokenAsync. Concurrent
        // callers queue on _refreshLock, and each makes its own request when its turn comes.
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(RefreshTokensAsync));

        // Ensure only one refresh at a time (with reasonable timeout to prevent deadlock)
        if (!await _refreshLock.WaitAsync(TimeSpan.FromSeconds(30)))
        {
            DebugLog.LogWarning(nameof(AuthManager), "Refresh lock timeout");
            return false;
        }
        try
        {
            // Both values are needed because the refresh body carries the refresh token and the
            // device id together.
            if (_authState?.RefreshToken == null || _authState?.DeviceId == null)
            {
                DebugLog.LogWarning(nameof(AuthManager), "No refresh token available");
                return false;
            }

            var (response, error) = await _apiClient.RefreshAsync(
                _authState.RefreshToken,
                _authState.DeviceId);

            // Any error, null reply, or Success false returns false. Only invalid_token or
            // unauthorized clear the session, so a network error keeps the stored refresh token
            // for a later retry.
            if (error != null || response == null || !response.Success)
            {
                DebugLog.LogWarning(nameof(AuthManager), 
                    $"Token refresh failed: {error ?? response?.Error}");

                // If refresh token is invalid, clear state and notify
                if (response?.Error == "invalid_token" || response?.Error == "unauthorized")
                {
                    ClearAuthState();
                    OnRequiresReauth?.Invoke();
                }

                return false;
            }

            // Update tokens
            _accessToken = response.AccessToken;
            // Same expiry rule as login, measured from the time the reply arrived.
            _accessTokenExpiry = DateTime.UtcNow.AddSeconds(response.ExpiresIn - 60);
            _apiClient.SetAccessToken(_accessToken);

            // Update refresh token (rotated)
            _authState.RefreshToken = response.RefreshToken;
            // Saving straight away keeps the file in step with the refresh token the server just
            // issued. A restart after this point loads the new token, not the one that was sent.
            _authState.LastLogin = DateTime.UtcNow;
            SaveAuthState(_authState);

            // Update subscription info
            _cachedSubscription = response.Subscription;
            IsEmailVerified = response.User?.EmailVerified == true;

            // Raised on every successful refresh, even when nothing changed. This differs from
            // RefreshUserInfoAsync, which raises it only on a change in status or plan.
            OnSubscriptionUpdated?.Invoke(_cachedSubscription);

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(RefreshTokensAsync), "success");
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(RefreshTokensAsync));
            return false;
        }
        finally
        {
            // The release runs only after a successful wait, because the timeout branch returns
            // before the try block is entered.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Force refresh tokens and user info.
    /// Use this after opening invoice portal to check for subscription changes.
    /// </summary>
    public async Task<bool> ForceRefreshAsync()
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(ForceRefreshAsync));
        // Adds no behaviour of its own. If a refresh is already running, this waits on the same
        // lock for up to 30 seconds.
        return await RefreshTokensAsync();
    }

    /// <summary>
    /// Refresh user info from server.
    /// Used after portal actions to detect subscription changes.
    /// </summary>
    public async Task<bool> RefreshUserInfoAsync()
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(RefreshUserInfoAsync));

        try
        {
            // This may itself run RefreshTokensAsync when the cached token is missing or past its
            // early expiry.
            var accessToken = await GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                DebugLog.LogWarning(nameof(AuthManager), "No access token for refresh");
                return false;
            }

            // Makes sure the client holds the token that GetMeAsync is about to send.
            _apiClient.SetAccessToken(accessToken);
            var (response, error) = await _apiClient.GetMeAsync();

            if (error != null || response == null || !response.Success)
            {
                DebugLog.LogWarning(nameof(AuthManager), $"Failed to get user info: {error ?? response?.Error}");
                return false;
            }

            // Check if subscription changed
            var oldSubscription = _cachedSubscription;
            // Only changes in status or plan raise the event. For example, trialing/pro_monthly to
            // active/pro_monthly raises it, while a change in expires or cloud_sync alone updates
            // the cache silently.
            _cachedSubscription = response.Subscription;
            IsEmailVerified = response.User?.EmailVerified == true;

            // Notify if subscription status changed
            if (oldSubscription?.Status != _cachedSubscription?.Status ||
                oldSubscription?.Plan != _cachedSubscription?.Plan)
            {
                DebugLog.Log(nameof(AuthManager), $"Subscription updated: {oldSubscription?.Status} -> {_cachedSubscription?.Status}");
                OnSubscriptionUpdated?.Invoke(_cachedSubscription);
            }

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(RefreshUserInfoAsync), "success");
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(RefreshUserInfoAsync));
            return false;
        }
    }

    /// <summary>
    /// Get a valid access token, refreshing if needed
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        // If token is still valid, return it
        if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiry)
        {
            // Still within the shortened lifetime, so no network call is made.
            return _accessToken;
        }

        // Try to refresh
        if (await RefreshTokensAsync())
        {
            // This can still be null if the refresh reply carried no access token.
            return _accessToken;
        }

        // Reached when the refresh failed or the lock timed out. Callers treat null as not signed
        // in.
        return null;
    }

    #region State Persistence

    /// <summary>
    /// The file sits under the app data folder, and SaveAuthState uses the same path with ".tmp"
    /// added.
    /// </summary>
    private static string AuthStatePath => Path.Combine(AppPaths.AppDataPath, "auth.json");

    private AuthState? LoadAuthState()
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(LoadAuthState));

        try
        {
            // A missing file is the normal first-run case and is not logged as an error.
            if (!File.Exists(AuthStatePath))
            {
                DebugLog.Log(nameof(AuthManager), "No auth state file found");
                return null;
            }

            var encryptedBytes = File.ReadAllBytes(AuthStatePath);
            // ProtectedData with CurrentUser scope ties the file to the current user account. Null
            // entropy is used here and in SaveAuthState, and the two must match to decrypt.
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decryptedBytes);

            var state = JsonSerializer.Deserialize<AuthState>(json);
            DebugLog.LogMethodExit(nameof(AuthManager), nameof(LoadAuthState), $"email={state?.UserEmail}");
            return state;
        }
        catch (CryptographicException ex)
        {
            // Corrupted/unreadable auth file - delete it and require re-login
            DebugLog.LogWarning(nameof(AuthManager), $"Failed to decrypt auth state: {ex.Message}");
            // Deleting lets the next save start from scratch. A failed delete is logged and
            // ignored, and null is returned either way.
            try { File.Delete(AuthStatePath); } catch (Exception delEx) { DebugLog.LogException(delEx, "LoadAuthState - failed to delete corrupted auth file"); }
            return null;
        }
        catch (Exception ex)
        {
            // Other failures, such as IO errors or bad JSON after decryption, return null but
            // leave the file in place.
            DebugLog.LogException(ex, nameof(LoadAuthState));
            return null;
        }
    }

    private void SaveAuthState(AuthState state)
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(SaveAuthState));

        try
        {
            // The serialized AuthState holds the refresh token, so it is encrypted before it
            // reaches disk.
            var json = JsonSerializer.Serialize(state);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

            // Atomic write - write to temp file, then rename
            var tempPath = AuthStatePath + ".tmp";
            // The temp file plus the overwriting move means a crash during the write leaves the
            // previous auth.json intact, not a half-written one.
            File.WriteAllBytes(tempPath, encryptedBytes);
            File.Move(tempPath, AuthStatePath, overwrite: true);

            DebugLog.LogMethodExit(nameof(AuthManager), nameof(SaveAuthState), "success");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(SaveAuthState));
        }
    }

    /// <summary>
    /// Public, so other code can end the session without calling the server. Memory is reset before
    /// the file is deleted, so a failed delete still leaves the process signed out.
    /// </summary>
    public void ClearAuthState()
    {
        DebugLog.LogMethodEntry(nameof(AuthManager), nameof(ClearAuthState));

        _authState = null;
        _accessToken = null;
        _accessTokenExpiry = DateTime.MinValue;
        _cachedSubscription = null;
        IsEmailVerified = false;

        // After this, every token-gated API method returns "Access token not set" until a new
        // login, register or refresh.
        _apiClient.SetAccessToken(null);

        try
        {
            // Delete errors are logged and swallowed. A leftover file would be loaded again by the
            // next InitializeAsync.
            if (File.Exists(AuthStatePath))
            {
                File.Delete(AuthStatePath);
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, nameof(ClearAuthState));
        }

        DebugLog.LogMethodExit(nameof(AuthManager), nameof(ClearAuthState), "complete");
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Nothing is created or stored here. The id is written to disk only as part of AuthState after
    /// a successful login or register.
    /// </summary>
    private string GetOrCreateDeviceId()
    {
        // Use machine fingerprint as device ID
        if (!string.IsNullOrEmpty(_authState?.DeviceId))
        {
            return _authState.DeviceId;
        }
        return MachineFingerprint.Get();
    }

    private string GetDeviceName()
    {
        // Sent as device_name and shown in device lists. For example, machine "PC01" and user
        // "admin" give "PC01 (admin)".
        return $"{Environment.MachineName} ({Environment.UserName})";
    }

    #endregion
}

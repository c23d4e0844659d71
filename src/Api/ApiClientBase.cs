using System.Net.Http;
using System.Text;
using System.Text.Json;
using CyvaNor.Utilities;

namespace CyvaNor.Api;

/// <summary>
/// Marker interface for responses that include a nonce for replay protection.
/// Enables nonce validation in ExecuteSignedRequestAsync.
/// </summary>
public interface INoncedResponse
{
    /// <summary>
    /// Must echo the nonce that was sent. A null or missing value fails the comparison.
    /// </summary>
    string? Nonce { get; }
}

/// <summary>
/// Base class for API clients providing common functionality:
/// - Shared static HttpClient (connection pooling)
/// - Signed request execution (nonce + signature verification)
/// - Raw response access for signature verification
/// - IDisposable pattern
/// </summary>
public abstract class ApiClientBase : IDisposable
{
    /// <summary>
    /// The vendor API base; the CYVANOR_API_URL environment variable replaces it when set.
    /// </summary>
    protected static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("CYVANOR_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://app-vendor.example/manager/api";
    /// <summary>
    /// One client for all instances, so Dispose never disposes it. Its 30-second timeout applies to
    /// every request and surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static bool _warmedUp;

    protected bool _disposed;
    protected string? _lastResponseBody;

    /// <summary>
    /// Override to provide client name for logging (e.g., "LicenseApiClient", "AuthApiClient")
    /// </summary>
    protected abstract string ClientName { get; }

    /// <summary>
    /// Fires a background GET request to the health endpoint to warm up name resolution and the server.
    /// Safe to call multiple times — only warms up once.
    /// </summary>
    public static void WarmUp()
    {
        // The flag is set before the task starts, so later calls return even if the warm-up fails.
        if (_warmedUp) return;
        _warmedUp = true;

        _ = Task.Run(async () =>
        {
            try
            {
                // A separate client with its own 5-second limit, so a slow health check ends well
                // before the shared 30-second timeout.
                using var warmupClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // With the base ending in "/manager/api", this yields a path ending in
                // "/manager/health.php". Replace changes every "/api" in the string, not just the
                // last.
                await warmupClient.GetAsync(
                    BaseUrl.Replace("/api", "/health.php")).ConfigureAwait(false);
            }
            catch { /* best-effort warm-up — ignore failures */ }
        });
    }

    /// <summary>
    /// Sends a signed request with nonce validation and signature verification.
    /// Handles nonce generation/validation, signature verification, and exception handling.
    /// Eliminates duplicated signed-request pattern across API clients.
    /// </summary>
    /// <typeparam name="TResponse">Expected response type (must implement INoncedResponse)</typeparam>
    /// <param name="endpoint">API endpoint path</param>
    /// <param name="requestData">Request data object (nonce will be added automatically)</param>
    /// <param name="methodName">Calling method name for logging</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Tuple of (response, error message). Error is null on success.</returns>
    protected async Task<(TResponse? response, string? error)> ExecuteSignedRequestAsync<TResponse>(
        string endpoint,
        object requestData,
        string methodName,
        CancellationToken cancellationToken = default
    ) where TResponse : class, INoncedResponse
    {
        // The raw body is kept per instance in _lastResponseBody. Each instance should therefore
        // carry one request at a time, or the body verified may belong to another call.
        DebugLog.LogMethodEntry(ClientName, methodName);

        try
        {
            // Generate nonce for replay protection
            var sentNonce = Guid.NewGuid().ToString();

            // Create request with nonce
            var requestWithNonce = AddNonceToRequest(requestData, sentNonce);

            // Send request
            var response = await PostAsync<TResponse>(endpoint, requestWithNonce, cancellationToken);

            // Null when the body is empty or is the JSON literal null.
            if (response == null)
            {
                DebugLog.LogWarning(ClientName, $"Empty response from {methodName}");
                return (null, "Empty response from server");
            }

            // Validate nonce to prevent replay attacks
            if (response.Nonce != sentNonce)
            {
                DebugLog.LogWarning(ClientName, $"Nonce mismatch in {methodName} response");
                return (null, "Invalid response: nonce mismatch");
            }

            // Verify signed response
            var rawResponse = GetLastResponseJson();
            // The raw body is parsed again rather than reusing the typed object. A body that fails
            // to parse gives no value and is reported as an invalid signature.
            if (!rawResponse.HasValue || !Licensing.SignatureVerifier.Verify(rawResponse.Value))
            {
                DebugLog.LogWarning(ClientName, $"Signature verification failed in {methodName}");
                return (null, "Invalid signature");
            }

            DebugLog.LogMethodExit(ClientName, methodName, "success");
            return (response, null);
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, methodName);
            return (null, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException.
            return (null, "Request timed out");
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the caller's token also lands here and is reported as a
            // timeout.
            return (null, "Request timed out");
        }
        catch (Exception ex)
        {
            // Deserialization errors, such as a malformed body, end here.
            DebugLog.LogException(ex, methodName);
            return (null, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends an authenticated signed request with nonce validation and signature verification.
    /// Handles bearer token auth, nonce generation/validation, signature verification, and exception logging.
    /// </summary>
    protected async Task<(TResponse? response, string? error)> ExecuteSignedAuthRequestAsync<TResponse>(
        string endpoint,
        object requestData,
        string accessToken,
        string methodName,
        CancellationToken cancellationToken = default
    ) where TResponse : class, INoncedResponse
    {
        DebugLog.LogMethodEntry(ClientName, methodName);

        // Checked outside the try, so a missing token throws to the caller instead of returning an
        // error tuple.
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new InvalidOperationException("Access token is required");
        }

        try
        {
            var sentNonce = Guid.NewGuid().ToString();
            var requestWithNonce = AddNonceToRequest(requestData, sentNonce);
            var response = await PostWithAuthAsync<TResponse>(endpoint, requestWithNonce, accessToken, cancellationToken);

            if (response == null)
            {
                DebugLog.LogWarning(ClientName, $"Empty response from {methodName}");
                return (null, "Empty response from server");
            }

            if (response.Nonce != sentNonce)
            {
                DebugLog.LogWarning(ClientName, $"Nonce mismatch in {methodName} response");
                return (null, "Invalid response: nonce mismatch");
            }

            var rawResponse = GetLastResponseJson();
            if (!rawResponse.HasValue || !Licensing.SignatureVerifier.Verify(rawResponse.Value))
            {
                DebugLog.LogWarning(ClientName, $"Signature verification failed in {methodName}");
                return (null, "Invalid signature");
            }

            DebugLog.LogMethodExit(ClientName, methodName, "success");
            return (response, null);
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, methodName);
            return (null, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return (null, "Request timed out");
        }
        catch (OperationCanceledException)
        {
            return (null, "Request timed out");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, methodName);
            return (null, $"Error: {ex.Message}");
        }
    }

    protected async Task<T?> PostAsync<T>(string endpoint, object data, CancellationToken cancellationToken = default) where T : class
    {
        var json = JsonSerializer.Serialize(data);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // An HTTP error status does not throw here. Its body is deserialized and must still pass
        // the nonce and signature checks.
        using var response = await SharedHttpClient.PostAsync(BaseUrl + endpoint, content, cancellationToken);
        _lastResponseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (string.IsNullOrEmpty(_lastResponseBody))
            return null;

        // Default serializer options match property names case-sensitively.
        return JsonSerializer.Deserialize<T>(_lastResponseBody);
    }

    protected async Task<T?> PostWithAuthAsync<T>(string endpoint, object data, string accessToken, CancellationToken cancellationToken = default) where T : class
    {
        var json = JsonSerializer.Serialize(data);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // The token is set per request, not on DefaultRequestHeaders, because the shared client
        // serves every instance and token.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + endpoint);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = content;

        using var response = await SharedHttpClient.SendAsync(request, cancellationToken);
        _lastResponseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (string.IsNullOrEmpty(_lastResponseBody))
            return null;

        return JsonSerializer.Deserialize<T>(_lastResponseBody);
    }

    /// <summary>
    /// Gets the last response as a JsonElement for signature verification.
    /// Must be called immediately after the request method.
    /// </summary>
    protected JsonElement? GetLastResponseJson()
    {
        if (string.IsNullOrEmpty(_lastResponseBody))
            return null;

        try
        {
            // Clone lets the element outlive the disposed document.
            using var doc = JsonDocument.Parse(_lastResponseBody);
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    private static object AddNonceToRequest(object data, string nonce)
    {
        // Serialize the original object to JSON
        var json = JsonSerializer.Serialize(data);
        using var doc = JsonDocument.Parse(json);

        // Create a dictionary from the JSON
        var dict = new Dictionary<string, object?>();
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            dict[prop.Name] = JsonSerializer.Deserialize<object>(prop.Value.GetRawText());
        }

        // Add nonce
        dict["nonce"] = nonce;

        return dict;
    }

    /// <summary>
    /// Only sets the flag. The shared HttpClient stays open for other instances.
    /// </summary>
    public virtual void Dispose()
    {
        _disposed = true;
    }
}

/*
 * Wraps the three sync endpoints (check, pull and push). Each method logs its entry, builds an
 * anonymous request object from its arguments and hands it to the base class's signed request
 * helper. Along with that object it passes the endpoint path, the caller's access token and its
 * own method name. The helper returns either the typed response or an error string. The client
 * keeps no state of its own, so the order of check, pull and push is left to callers.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvaNor.Api;
using CyvaNor.Utilities;

namespace CyvaNor.Sync;

/// <summary>
/// HTTP client for the sync API endpoints (/sync/*).
/// Extends ApiClientBase for shared authentication and endpoint handling.
/// All operations (check/pull/push) use ExecuteSignedAuthRequestAsync.
/// </summary>
public class SyncApiClient : ApiClientBase
{
    /// <summary>
    /// Serves as the class tag in the entry log of each method below.
    /// </summary>
    protected override string ClientName => nameof(SyncApiClient);

    /// <summary>
    /// Checks user's sync version against provided version.
    /// </summary>
    public async Task<(SyncCheckResponse? Response, string Error)> CheckAsync(
        int currentVersion,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(CheckAsync), $"currentVersion={currentVersion}");

        // An anonymous type takes its property names from the variables, so renaming a parameter
        // here also renames the field in the request body.
        var requestBody = new { currentVersion };
        return await ExecuteSignedAuthRequestAsync<SyncCheckResponse>(
            "/sync/check.php",
            requestBody,
            accessToken,
            nameof(CheckAsync),
            cancellationToken);
    }

    /// <summary>
    /// Pulls snippets from user's account since the specified version.
    /// </summary>
    public async Task<(SyncPullResponse? Response, string Error)> PullAsync(
        int sinceVersion,
        string accessToken,
        int limit = 100,
        int offset = 0,
        bool fullSync = false,
        CancellationToken cancellationToken = default)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(PullAsync), $"sinceVersion={sinceVersion}, limit={limit}, offset={offset}");

        // All four paging and mode values are sent as given; nothing checks them here, so a zero
        // or negative limit or offset reaches the server unchanged.
        var requestBody = new { sinceVersion, limit, offset, fullSync };
        return await ExecuteSignedAuthRequestAsync<SyncPullResponse>(
            "/sync/pull.php",
            requestBody,
            accessToken,
            nameof(PullAsync),
            cancellationToken);
    }

    /// <summary>
    /// Pushes local changes to server.
    /// </summary>
    public async Task<(SyncPushResponse? Response, string Error)> PushAsync(
        int baseVersion,
        List<PushSnippet> snippets,
        List<string> categoryOrder,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The entry log reads snippets.Count, so a null snippets list throws here before any
        // request is sent.
        DebugLog.LogMethodEntry(ClientName, nameof(PushAsync), $"baseVersion={baseVersion}, snippetCount={snippets.Count}");

        var requestBody = new { baseVersion, snippets, categoryOrder };
        return await ExecuteSignedAuthRequestAsync<SyncPushResponse>(
            "/sync/push.php",
            requestBody,
            accessToken,
            nameof(PushAsync),
            cancellationToken);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyvaNor.Api;
using CyvaNor.Auth;
using CyvaNor.Utilities;

namespace CyvaNor.Community;

/// <summary>
/// Browses the community snippets: keeps the current search, category, author, sort and page with
/// the snippets loaded so far. Its calls are plain posts to /community/*.php; list calls carry the
/// bearer token when signed in, so the caller's own votes come back. Events may fire on any thread.
/// A cancelled request publishes nothing and raises no error.
/// </summary>
public class CommunityManager : ApiClientBase
{
    private const int PageSize = 20;

    private string? _search;
    private string? _category;
    private string? _author;
    private CommunitySortOption _sort;
    private int _page;

    /// <summary>The one manager every panel shares.</summary>
    public static CommunityManager Instance { get; } = new();

    public event Action? SnippetsChanged;
    public event Action? CategoriesChanged;
    public event Action<bool>? LoadingStateChanged;
    public event Action<string>? ErrorOccurred;

    /// <summary>The pages loaded so far; replaced as a whole on every change.</summary>
    public IReadOnlyList<CommunitySnippet> Snippets { get; private set; } = new List<CommunitySnippet>();

    public IReadOnlyList<CommunityCategory> Categories { get; private set; } = new List<CommunityCategory>();

    /// <summary>The server's total for the current filters, not the number loaded.</summary>
    public int TotalSnippets { get; private set; }

    public bool HasMore { get; private set; }

    protected override string ClientName => "CommunityManager";

    private CommunityManager()
    {
    }

    /// <summary>Loads the categories with their counts.</summary>
    public async Task LoadCategoriesAsync(CancellationToken cancellationToken)
    {
        var response = await RequestAsync<CommunityCategoriesResponse>("/community/categories.php", new { }, r => r.Success, r => r.Error, cancellationToken);
        if (response == null) return;
        Categories = response.Categories;
        CategoriesChanged?.Invoke();
    }

    /// <summary>
    /// Loads the first page again, or the next one when appending, for the given author (null for
    /// all authors) with the current search, category and sort.
    /// </summary>
    public async Task LoadSnippetsAsync(string? author, bool append, CancellationToken cancellationToken)
    {
        _author = author;
        var page = append ? _page + 1 : 1;
        var request = new { search = _search, category = _category, author = _author, sort = _sort.ToString().ToLowerInvariant(), page, limit = PageSize };
        var response = await RequestAsync<CommunitySnippetsResponse>("/community/snippets.php", request, r => r.Success, r => r.Error, cancellationToken, withToken: true);
        if (response == null) return;
        _page = page;
        Snippets = append ? Snippets.Concat(response.Snippets).ToList() : response.Snippets;
        TotalSnippets = response.Total;
        HasMore = response.HasMore;
        SnippetsChanged?.Invoke();
    }

    /// <summary>Searches name, description, command and tags; an empty query matches all.</summary>
    public Task SearchAsync(string query, CancellationToken cancellationToken)
    {
        _search = query;
        return LoadSnippetsAsync(_author, false, cancellationToken);
    }

    /// <summary>Shows one category, or all when null.</summary>
    public Task FilterByCategoryAsync(string? category, CancellationToken cancellationToken)
    {
        _category = category;
        return LoadSnippetsAsync(_author, false, cancellationToken);
    }

    public Task SortByAsync(CommunitySortOption sort, CancellationToken cancellationToken)
    {
        _sort = sort;
        return LoadSnippetsAsync(_author, false, cancellationToken);
    }

    /// <summary>Shows one author's snippets until a load with a null author.</summary>
    public Task FilterByAuthorAsync(string authorNickname, CancellationToken cancellationToken) =>
        LoadSnippetsAsync(authorNickname, false, cancellationToken);

    /// <summary>Appends the next page; nothing when there is none.</summary>
    public Task LoadMoreAsync(CancellationToken cancellationToken) =>
        HasMore ? LoadSnippetsAsync(_author, true, cancellationToken) : Task.CompletedTask;

    public Task<(bool success, string? error)> UpvoteAsync(string snippetId) => VoteAsync(snippetId, "upvote");

    public Task<(bool success, string? error)> DownvoteAsync(string snippetId) => VoteAsync(snippetId, "downvote");

    public Task<(bool success, string? error)> RemoveVoteAsync(string snippetId) => VoteAsync(snippetId, "none");

    /// <summary>The signed-in user's community nickname, or null.</summary>
    public async Task<string?> GetNicknameAsync(CancellationToken cancellationToken)
    {
        var token = AuthManager.Instance.IsLoggedIn ? await AuthManager.Instance.GetAccessTokenAsync() : null;
        if (token == null) return null;
        try
        {
            var response = await PostWithAuthAsync<CommunityNicknameResponse>("/community/nickname.php", new { }, token, cancellationToken);
            return response?.Success == true ? response.Nickname : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            DebugLog.LogException(ex, "CommunityManager.GetNicknameAsync");
            return null;
        }
    }

    /// <summary>
    /// Sends a vote ("upvote", "downvote" or "none") and puts the new counts on the loaded snippet.
    /// </summary>
    private async Task<(bool success, string? error)> VoteAsync(string snippetId, string vote)
    {
        DebugLog.LogEvent("CommunityManager", "Vote", $"snippetId={snippetId}, vote={vote}");
        var token = AuthManager.Instance.IsLoggedIn ? await AuthManager.Instance.GetAccessTokenAsync() : null;
        if (token == null) return (false, "You must be logged in to vote.");
        try
        {
            var response = await PostWithAuthAsync<CommunityVoteResponse>("/community/vote.php", new { snippet_id = snippetId, vote }, token);
            if (response == null) return (false, "Empty response from server");
            if (!response.Success) return (false, response.Error ?? "Vote failed");

            var snippet = Snippets.FirstOrDefault(s => s.Id == snippetId);
            if (snippet != null)
            {
                snippet.Upvotes = response.Upvotes;
                snippet.Downvotes = response.Downvotes;
                snippet.UserVote = response.UserVote;
                SnippetsChanged?.Invoke();
            }
            return (true, null);
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, "CommunityManager.VoteAsync");
            return (false, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return (false, "Request timed out");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "CommunityManager.VoteAsync");
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Posts a request with the loading state raised around it. Returns the answer when it
    /// succeeded; otherwise raises ErrorOccurred (unless cancelled) and returns null.
    /// </summary>
    private async Task<T?> RequestAsync<T>(string endpoint, object body, Func<T, bool> success, Func<T, string?> error,
        CancellationToken cancellationToken, bool withToken = false) where T : class
    {
        LoadingStateChanged?.Invoke(true);
        try
        {
            var token = withToken && AuthManager.Instance.IsLoggedIn ? await AuthManager.Instance.GetAccessTokenAsync() : null;
            var response = token != null
                ? await PostWithAuthAsync<T>(endpoint, body, token, cancellationToken)
                : await PostAsync<T>(endpoint, body, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return null;
            if (response != null && success(response)) return response;
            ErrorOccurred?.Invoke(response == null ? "Empty response from server" : error(response) ?? "Request failed");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Replaced by a newer request: nothing to show.
        }
        catch (HttpRequestException ex)
        {
            DebugLog.LogException(ex, $"CommunityManager {endpoint}");
            ErrorOccurred?.Invoke($"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            ErrorOccurred?.Invoke("Request timed out");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"CommunityManager {endpoint}");
            ErrorOccurred?.Invoke($"Error: {ex.Message}");
        }
        finally
        {
            LoadingStateChanged?.Invoke(false);
        }
        return null;
    }
}

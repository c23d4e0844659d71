/*
 * These tests drive the shared CommunityManager instance against the local test server started by
 * VendorStandIn.Start, whose catalogue holds 24 snippets. Each test first resets the search,
 * category, author and sort through ShowAllAsync, or calls Start itself, so its outcome does not
 * depend on which test ran before. Events are subscribed inside try blocks and removed in finally,
 * so later tests never feed lists from earlier ones.
 */
using CyvaNor.Community;

namespace CyvaNor.Tests;

/// <summary>
/// The community browser against the stand-in's catalogue of 24 snippets. The manager is one
/// shared instance, so each test first sets the filters it relies on.
/// </summary>
[Collection("VendorApi")]
public class CommunityManagerTests
{
    /// <summary>
    /// One instance serves every test, and xUnit runs tests of the same collection one after
    /// another, so no two tests change these filters at once.
    /// </summary>
    private static readonly CommunityManager Manager = CommunityManager.Instance;

    /// <summary>
    /// Clears each filter another test may have left: the search text, the category, and the author
    /// (a load with a null author drops it), then applies the requested sort.
    /// </summary>
    private static async Task ShowAllAsync(CommunitySortOption sort = CommunitySortOption.Upvotes)
    {
        VendorStandIn.Start();
        await Manager.SearchAsync("", default);
        await Manager.FilterByCategoryAsync(null, default);
        await Manager.LoadSnippetsAsync(null, false, default);
        await Manager.SortByAsync(sort, default);
    }

    [Fact]
    public async Task FirstPageThenMorePagesUntilTheEnd()
    {
        await ShowAllAsync();
        // The handler is added after ShowAllAsync, so only the loads below are recorded: true then
        // false for the first page, and again for the first LoadMoreAsync; the second
        // LoadMoreAsync adds nothing.
        var loading = new List<bool>();
        Manager.LoadingStateChanged += loading.Add;
        try
        {
            await Manager.LoadSnippetsAsync(null, false, default);
            // Pages hold 20 snippets, so the second page brings the remaining 4 of 24.
            Assert.Equal((20, 24, true), (Manager.Snippets.Count, Manager.TotalSnippets, Manager.HasMore));
            Assert.Equal("Undo last commit", Manager.Snippets[0].Name); // most upvotes first

            await Manager.LoadMoreAsync(default);
            await Manager.LoadMoreAsync(default); // nothing more: no request
            Assert.Equal((24, false), (Manager.Snippets.Count, Manager.HasMore));
            // Distinct ids show the second page repeats nothing from the first.
            Assert.Equal(24, Manager.Snippets.Select(s => s.Id).Distinct().Count());
            Assert.Equal(new[] { true, false, true, false }, loading);
        }
        finally
        {
            Manager.LoadingStateChanged -= loading.Add;
        }
    }

    [Fact]
    public async Task CategoriesComeWithTheirCounts()
    {
        VendorStandIn.Start();
        await Manager.LoadCategoriesAsync(default);

        // Six categories whose counts add up to the whole catalogue of 24.
        Assert.Equal(new[] { "Build", "Docker", "Files", "Git", "Network", "System" }, Manager.Categories.Select(c => c.Name));
        Assert.Equal(5, Manager.Categories.Single(c => c.Name == "Docker").Count);
        Assert.Equal(24, Manager.Categories.Sum(c => c.Count));
    }

    [Fact]
    public async Task SearchCategorySortAndAuthorNarrowTheList()
    {
        await ShowAllAsync(CommunitySortOption.Newest);

        // The two matches come newest first, since ShowAllAsync set that sort.
        await Manager.SearchAsync("COMPOSE", default); // name, command, tags; any case
        Assert.Equal(new[] { "Follow compose logs", "Compose rebuild" }, Manager.Snippets.Select(s => s.Name));

        // The search is cleared first so that only the Git category narrows the list.
        await Manager.SearchAsync("", default);
        await Manager.FilterByCategoryAsync("Git", default);
        Assert.Equal(5, Manager.TotalSnippets);
        Assert.Equal("Stash with message", Manager.Snippets[0].Name); // newest first

        await Manager.SortByAsync(CommunitySortOption.Downloads, default);
        // OrderByDescending is stable, so this passes only when the list is already in
        // non-increasing download order.
        Assert.Equal(Manager.Snippets.OrderByDescending(s => s.DownloadCount).Select(s => s.Id), Manager.Snippets.Select(s => s.Id));

        // The category is cleared so that the author filter alone gives the 6 matches.
        await Manager.FilterByCategoryAsync(null, default);
        await Manager.FilterByAuthorAsync("olu", default);
        Assert.Equal(6, Manager.TotalSnippets);
        Assert.All(Manager.Snippets, s => Assert.Equal("olu", s.AuthorNickname));

        await Manager.LoadSnippetsAsync(null, false, default); // back: the author filter goes
        Assert.Equal(24, Manager.TotalSnippets);
    }

    [Fact]
    public async Task ErrorEventWhenNothingListensAndNoneWhenCancelled()
    {
        await ShowAllAsync();
        var errors = new List<string>();
        Manager.ErrorOccurred += errors.Add;
        try
        {
            // The token is cancelled before the call, so the search is abandoned without raising
            // ErrorOccurred.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            await Manager.SearchAsync("git", cancelled.Token);
            Assert.Empty(errors);

            // With the server stopped, the next load fails; later tests call Start again before
            // they send requests.
            VendorStandIn.Stop();
            await Manager.LoadSnippetsAsync(null, false, default);

            Assert.StartsWith("Network error", Assert.Single(errors));
            // The cancelled search left the 20 snippets of ShowAllAsync's first page, and the
            // failed load keeps them.
            Assert.Equal(20, Manager.Snippets.Count); // the last good page stays
        }
        finally
        {
            Manager.ErrorOccurred -= errors.Add;
        }
    }

    [Fact]
    public async Task VoteWhileSignedOutFailsWithItsMessage()
    {
        await ShowAllAsync();
        var snippet = Manager.Snippets[0];

        // Signed out, the vote returns failure with this message and leaves the snippet's UserVote
        // null.
        Assert.Equal((false, "You must be logged in to vote."), await Manager.UpvoteAsync(snippet.Id));
        Assert.Null(snippet.UserVote);
    }
}

// Stand-in for the vendor's community snippet service (not the real service). It serves the
// catalogue in community.json and computes each answer from the request: search, category, author,
// sort and paging of the list, the category counts, votes kept per bearer token on top of the
// catalogue's counts, and a nickname made from the token. Answers are unsigned.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendorApi;

public sealed partial class VendorServer
{
    private List<JsonObject> _catalogue = new();

    /// <summary>snippet id → (token → "upvote" or "downvote").</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _votes = new();

    partial void MapCommunity()
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "community.json"));
        _catalogue = JsonNode.Parse(json)!.AsArray().Select(n => n!.AsObject()).ToList();

        Map("/community/categories.php", req => Answer(req, new()
        {
            ["success"] = true,
            ["categories"] = _catalogue.GroupBy(s => Text(s, "category"), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new Dictionary<string, object> { ["name"] = g.Key, ["count"] = g.Count() })
                .ToList()
        }));
        Map("/community/snippets.php", ListSnippets);
        Map("/community/vote.php", Vote);
        Map("/community/nickname.php", req => req.BearerToken == null
            ? Answer(req, new() { ["success"] = false, ["error"] = "Login required" }, 401)
            : Answer(req, new() { ["success"] = true, ["nickname"] = NicknameOf(req.BearerToken) }));
    }

    private StubResponse ListSnippets(StubRequest req)
    {
        var search = req.Str("search")?.Trim();
        var category = req.Str("category");
        var author = req.Str("author");
        var page = Math.Max(1, req.Int("page") ?? 1);
        var limit = Math.Clamp(req.Int("limit") ?? 20, 1, 100);

        lock (_votes)
        {
            var matches = _catalogue.Select(s => WithVotes(s, req.BearerToken))
                .Where(s => string.IsNullOrEmpty(search)
                    || new[] { "name", "description", "command" }.Any(f => Text(s, f).Contains(search, StringComparison.OrdinalIgnoreCase))
                    || s["tags"]!.AsArray().Any(t => t!.GetValue<string>().Contains(search, StringComparison.OrdinalIgnoreCase)))
                .Where(s => string.IsNullOrEmpty(category) || string.Equals(Text(s, "category"), category, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrEmpty(author) || string.Equals(Text(s, "author_nickname"), author, StringComparison.OrdinalIgnoreCase));
            var sorted = (req.Str("sort") switch
            {
                "newest" => matches.OrderByDescending(s => Text(s, "created_at"), StringComparer.Ordinal),
                "downloads" => matches.OrderByDescending(s => Number(s, "download_count")),
                _ => matches.OrderByDescending(s => Number(s, "upvotes"))
            }).ThenBy(s => Text(s, "id"), StringComparer.Ordinal).ToList();

            return Answer(req, new()
            {
                ["success"] = true,
                ["snippets"] = sorted.Skip((page - 1) * limit).Take(limit).ToList(),
                ["total"] = sorted.Count,
                ["page"] = page,
                ["has_more"] = page * limit < sorted.Count
            });
        }
    }

    private StubResponse Vote(StubRequest req)
    {
        if (req.BearerToken == null)
            return Answer(req, new() { ["success"] = false, ["error"] = "Login required to vote" }, 401);
        var snippet = _catalogue.FirstOrDefault(s => Text(s, "id") == req.Str("snippet_id"));
        if (snippet == null)
            return Answer(req, new() { ["success"] = false, ["error"] = "Snippet not found" }, 404);
        var vote = req.Str("vote");
        if (vote is not ("upvote" or "downvote" or "none"))
            return Answer(req, new() { ["success"] = false, ["error"] = "vote must be upvote, downvote or none" }, 400);

        lock (_votes)
        {
            var id = Text(snippet, "id");
            if (!_votes.TryGetValue(id, out var byToken)) _votes[id] = byToken = new();
            if (vote == "none") byToken.Remove(req.BearerToken);
            else byToken[req.BearerToken] = vote;

            var counted = WithVotes(snippet, req.BearerToken);
            return Answer(req, new()
            {
                ["success"] = true,
                ["snippet_id"] = id,
                ["upvotes"] = Number(counted, "upvotes"),
                ["downvotes"] = Number(counted, "downvotes"),
                ["user_vote"] = counted["user_vote"]?.GetValue<string>()
            });
        }
    }

    /// <summary>A copy of a catalogue entry with every token's votes added and the caller's own vote.</summary>
    private JsonObject WithVotes(JsonObject snippet, string? token)
    {
        var copy = snippet.DeepClone().AsObject();
        if (!_votes.TryGetValue(Text(snippet, "id"), out var byToken)) return copy;
        copy["upvotes"] = Number(snippet, "upvotes") + byToken.Values.Count(v => v == "upvote");
        copy["downvotes"] = Number(snippet, "downvotes") + byToken.Values.Count(v => v == "downvote");
        copy["user_vote"] = token != null && byToken.TryGetValue(token, out var mine) ? mine : null;
        return copy;
    }

    private static string NicknameOf(string token) =>
        "user-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8].ToLowerInvariant();

    private static string Text(JsonObject snippet, string field) => snippet[field]?.GetValue<string>() ?? "";

    private static int Number(JsonObject snippet, string field) => snippet[field]?.GetValue<int>() ?? 0;
}

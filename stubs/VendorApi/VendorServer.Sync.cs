// Stand-in for the vendor's snippet sync service (not the real service). Each bearer token is an
// account with its own data: a version that grows with every push that changes something, the
// snippets by name (a deleted one stays as a tombstone, so pulls since an older version see it) with
// the version that last changed them, and the category order. Answers echo the nonce, unsigned.
using System.Text.Json;

namespace VendorApi;

public sealed partial class VendorServer
{
    private sealed class SyncAccount
    {
        public int Version;
        public readonly Dictionary<string, (JsonElement Snippet, int Version)> Snippets = new();
        public List<string> CategoryOrder = new();
    }

    private readonly Dictionary<string, SyncAccount> _syncAccounts = new();

    partial void MapSync()
    {
        Map("/sync/check.php", req => WithSyncAccount(req, account => Answer(req, new()
        {
            ["success"] = true,
            ["version"] = account.Version,
            ["hasChanges"] = account.Version != (req.Int("currentVersion") ?? 0)
        })));
        Map("/sync/pull.php", req => WithSyncAccount(req, account => Pull(req, account)));
        Map("/sync/push.php", req => WithSyncAccount(req, account => Push(req, account)));
    }

    private StubResponse WithSyncAccount(StubRequest request, Func<SyncAccount, StubResponse> handler)
    {
        if (string.IsNullOrEmpty(request.BearerToken))
            return Answer(request, new() { ["success"] = false, ["error"] = "unauthorized" }, 401);
        lock (_syncAccounts)
        {
            if (!_syncAccounts.TryGetValue(request.BearerToken, out var account))
                _syncAccounts[request.BearerToken] = account = new SyncAccount();
            return handler(account);
        }
    }

    private StubResponse Pull(StubRequest request, SyncAccount account)
    {
        var since = request.Bool("fullSync") == true ? 0 : request.Int("sinceVersion") ?? 0;
        var offset = Math.Max(0, request.Int("offset") ?? 0);
        var limit = Math.Clamp(request.Int("limit") ?? 100, 1, 500);
        var changed = account.Snippets
            .Where(entry => entry.Value.Version > since && !(since == 0 && IsDeleted(entry.Value.Snippet)))
            .OrderBy(entry => entry.Value.Version).ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => entry.Value.Snippet)
            .ToList();
        return Answer(request, new()
        {
            ["success"] = true,
            ["version"] = account.Version,
            ["snippets"] = changed.Skip(offset).Take(limit).ToList(),
            ["categoryOrder"] = account.CategoryOrder,
            ["total"] = changed.Count,
            ["hasMore"] = offset + limit < changed.Count
        });
    }

    private StubResponse Push(StubRequest request, SyncAccount account)
    {
        var baseVersion = request.Int("baseVersion");
        if (baseVersion != account.Version)
            return Answer(request, new() { ["success"] = false, ["conflict"] = true, ["version"] = account.Version, ["error"] = "version_conflict" });

        var incoming = request.Element("snippets") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : new();
        if (incoming.Any(s => s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String))
            return Answer(request, new() { ["success"] = false, ["error"] = "every snippet needs a name" }, 400);
        var order = request.Element("categoryOrder") is { ValueKind: JsonValueKind.Array } cats
            ? cats.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString()!).ToList()
            : account.CategoryOrder;

        var next = account.Version + 1;
        var changed = false;
        foreach (var snippet in incoming)
        {
            var name = snippet.GetProperty("name").GetString()!;
            var known = account.Snippets.TryGetValue(name, out var stored);
            if (known ? JsonElement.DeepEquals(stored.Snippet, snippet) : IsDeleted(snippet)) continue;
            account.Snippets[name] = (snippet.Clone(), next);
            changed = true;
        }
        if (!order.SequenceEqual(account.CategoryOrder))
        {
            account.CategoryOrder = order;
            changed = true;
        }
        if (changed) account.Version = next;
        return Answer(request, new() { ["success"] = true, ["version"] = account.Version, ["conflict"] = false });
    }

    private static bool IsDeleted(JsonElement snippet) =>
        snippet.TryGetProperty("deleted", out var deleted) && deleted.ValueKind == JsonValueKind.True;
}

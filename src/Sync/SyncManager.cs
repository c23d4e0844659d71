using System.IO;
using CyvaNor.Auth;
using CyvaNor.Snippets;
using CyvaNor.Utilities;

namespace CyvaNor.Sync;

/// <summary>
/// Keeps the snippet library in step with the account's cloud copy, only while signed in with cloud
/// sync. A sync run checks the server's version, pulls the pages changed since the local version and
/// merges them into the library with fromSync (the server wins for what it sends, except names
/// deleted here and not yet pushed), then, when the library changed here or has pending deletes,
/// pushes every snippet and pending delete with the category order and clears the pending deletes.
/// A push refused for a stale version pulls again and retries once. A library change starts a run
/// after a short pause; changes made while sync is off are remembered for the next run. The local
/// version, the account it belongs to and the unpushed-changes flag are kept in sync_state.json.
/// Runs continue on the caller's context (the UI thread in the app), so the library is only changed
/// there, and never overlap.
/// </summary>
public class SyncManager
{
    private const string LOG_CLASS = "SyncManager";
    private const int PageSize = 100;
    private static readonly TimeSpan PushDelay = TimeSpan.FromSeconds(2);
    private static SyncManager? _instance;

    private readonly SyncApiClient _apiClient = new();
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private readonly string _statePath = Path.Combine(AppPaths.AppDataPath, "sync_state.json");
    private readonly SyncState _state;
    private ISnippetManager? _snippetManager;
    private CancellationTokenSource? _pendingPush;
    private bool _running;
    private bool _applyingRemote;

    public static SyncManager Instance => _instance ??= new SyncManager();

    private SyncManager()
    {
        _state = JsonConfig.SafeDeserialize<SyncState>(File.Exists(_statePath) ? File.ReadAllText(_statePath) : "") ?? new SyncState();
    }

    /// <summary>
    /// The snippet library to sync. The app hands it over once, before InitializeAsync; from then on
    /// its changes are noted for the next push.
    /// </summary>
    public ISnippetManager? SnippetManager
    {
        get => _snippetManager;
        set
        {
            if (_snippetManager != null) _snippetManager.OnSnippetsChanged -= OnLibraryChanged;
            _snippetManager = value;
            if (_snippetManager != null) _snippetManager.OnSnippetsChanged += OnLibraryChanged;
        }
    }

    /// <summary>
    /// Starts syncing when signed in with cloud sync and a library is set, and runs a first sync.
    /// Does nothing otherwise.
    /// </summary>
    public async Task InitializeAsync()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, nameof(InitializeAsync));
        if (!AuthManager.Instance.IsLoggedIn || !AuthManager.Instance.HasCloudSync || _snippetManager == null)
        {
            DebugLog.LogMethodExit(LOG_CLASS, nameof(InitializeAsync), "not started (signed out, no cloud sync or no library)");
            return;
        }

        _running = true;
        await SyncAsync();
        DebugLog.LogMethodExit(LOG_CLASS, nameof(InitializeAsync), "started");
    }

    /// <summary>
    /// Stops syncing and drops a push that is waiting. Safe when sync never started.
    /// </summary>
    public void Shutdown()
    {
        DebugLog.LogMethodEntry(LOG_CLASS, nameof(Shutdown));
        _running = false;
        _pendingPush?.Cancel();
        _pendingPush = null;
    }

    private void OnLibraryChanged()
    {
        if (_applyingRemote) return;
        _state.HasLocalChanges = true;
        SaveState();
        if (_running) SchedulePush();
    }

    /// <summary>Runs a sync once the library has been quiet for PushDelay.</summary>
    private async void SchedulePush()
    {
        _pendingPush?.Cancel();
        var pending = _pendingPush = new CancellationTokenSource();
        try
        {
            await Task.Delay(PushDelay, pending.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await SyncAsync();
    }

    private async Task SyncAsync()
    {
        await _runLock.WaitAsync();
        try
        {
            var library = _snippetManager;
            if (!_running || library == null) return;

            var token = await AuthManager.Instance.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                DebugLog.LogWarning(LOG_CLASS, "No access token, sync skipped");
                return;
            }

            if (_state.UserId != AuthManager.Instance.UserId)
            {
                // The saved version belongs to another account: start over and send this library.
                _state.UserId = AuthManager.Instance.UserId;
                _state.Version = 0;
                _state.HasLocalChanges = true;
            }

            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (!await PullAsync(library, token)) return;
                if (!_state.HasLocalChanges && !library.HasPendingDeletes) return;

                var (push, error) = await _apiClient.PushAsync(_state.Version, ToPush(library), library.GetCategoryOrder(), token);
                if (push is { Success: true })
                {
                    _state.Version = push.Version;
                    _state.HasLocalChanges = false;
                    SaveState();
                    library.ClearPendingDeletes();
                    DebugLog.LogEvent(LOG_CLASS, "Pushed", $"version={push.Version}");
                    return;
                }
                if (push is not { Conflict: true })
                {
                    DebugLog.LogWarning(LOG_CLASS, $"Push failed: {error ?? push?.Error}");
                    return;
                }
                DebugLog.LogState(LOG_CLASS, $"Push conflict at version {_state.Version}, pulling again");
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SyncManager.SyncAsync");
        }
        finally
        {
            _runLock.Release();
        }
    }

    /// <summary>Checks the server's version and merges every page changed since the local one.</summary>
    private async Task<bool> PullAsync(ISnippetManager library, string token)
    {
        var (check, error) = await _apiClient.CheckAsync(_state.Version, token);
        if (check is not { Success: true })
        {
            DebugLog.LogWarning(LOG_CLASS, $"Check failed: {error ?? check?.Error}");
            return false;
        }
        if (!check.HasChanges) return true;

        var offset = 0;
        SyncPullResponse? page;
        do
        {
            (page, error) = await _apiClient.PullAsync(_state.Version, token, PageSize, offset, fullSync: _state.Version == 0);
            if (page is not { Success: true })
            {
                DebugLog.LogWarning(LOG_CLASS, $"Pull failed: {error ?? page?.Error}");
                return false;
            }
            Merge(library, page);
            offset += page.Snippets.Count;
        }
        while (page.HasMore && page.Snippets.Count > 0);

        _state.Version = page.Version;
        SaveState();
        DebugLog.LogEvent(LOG_CLASS, "Pulled", $"version={page.Version}, snippets={offset}");
        return true;
    }

    /// <summary>Applies one pulled page to the library without sending it back.</summary>
    private void Merge(ISnippetManager library, SyncPullResponse page)
    {
        var deletedHere = library.GetAllSnippets().Where(s => s.IsDeleted).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _applyingRemote = true;
        try
        {
            foreach (var remote in page.Snippets)
            {
                var local = library.GetByName(remote.Name);
                if (remote.IsDeleted)
                {
                    if (local != null) library.DeleteSnippet(local, fromSync: true);
                }
                else if (local == null)
                {
                    if (!deletedHere.Contains(remote.Name)) library.AddSnippet(remote.ToSnippet(), fromSync: true);
                }
                else if (!remote.Matches(local))
                {
                    library.UpdateSnippet(local, remote.ToSnippet(), fromSync: true);
                }
            }
            if (page.CategoryOrder.Count > 0 && !page.CategoryOrder.SequenceEqual(library.GetCategoryOrder()))
                library.SetCategoryOrder(page.CategoryOrder);
        }
        finally
        {
            _applyingRemote = false;
        }
    }

    private static List<PushSnippet> ToPush(ISnippetManager library) =>
        library.GetAllSnippets().Select(PushSnippet.From).ToList();

    private void SaveState()
    {
        var json = JsonConfig.SafeSerialize(_state);
        if (json == null) return;
        try
        {
            File.WriteAllText(_statePath, json);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SyncManager.SaveState");
        }
    }

    /// <summary>What sync_state.json holds.</summary>
    private sealed class SyncState
    {
        public int Version { get; set; }
        public int UserId { get; set; }
        public bool HasLocalChanges { get; set; } = true;
    }
}

/*
 * Hosts the community snippet browser: it asks the shared CommunityManager singleton for data and
 * redraws only when the manager raises its change, loading or error events. Those events are
 * marshalled onto the UI thread with Dispatcher.Invoke. Every load-starting action (initial load,
 * search, category, sort, refresh, load more, scroll, author filter, back) first cancels the token
 * in _loadCts and creates a fresh one, so only the latest load request holds an uncancelled token.
 * RenderSnippets rebuilds one card per snippet and wires each card's events back to this panel.
 * Votes go from those events to the manager, and add requests go out through SnippetAddRequested.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaNor.Auth;
using CyvaNor.Utilities;

namespace CyvaNor.Community
{
    /// <summary>
    /// Community panel for browsing and managing shared snippets.
    /// Displays a searchable/filterable list of community snippets with voting capabilities.
    /// </summary>
    public partial class CommunityPanel : UserControl
    {
        /// <summary>
        /// Token source for the current load request. Every load-starting handler cancels it and
        /// replaces it, so a superseded request sees cancellation, and Unloaded cancels it as well.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Holds the last value reported by LoadingStateChanged. The scroll handler reads it so it
        /// does not start another page while one is loading, and UpdateStatus turns it into the
        /// status text.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set by OnAuthorClicked and cleared to null by HideAuthorProfile; within this panel it is
        /// only read for the follow log entry.
        /// </summary>
        private string _currentAuthor; // Track current author filter

        /// <summary>
        /// Raised when user wants to add a community snippet to their local library.
        /// </summary>
        public event Action<CommunitySnippet> SnippetAddRequested;

        /// <summary>
        /// Subscribes to the manager's events here, but starts no data load until the Loaded event,
        /// so the notifications from the first load reach this panel.
        /// </summary>
        public CommunityPanel()
        {
            InitializeComponent();
            DebugLog.Log("CommunityPanel", "Initialized");

            // Subscribe to CommunityManager events
            CommunityManager.Instance.SnippetsChanged += OnSnippetsChanged;
            CommunityManager.Instance.CategoriesChanged += OnCategoriesChanged;
            CommunityManager.Instance.LoadingStateChanged += OnLoadingStateChanged;
            CommunityManager.Instance.ErrorOccurred += OnErrorOccurred;

            // Subscribe to panel lifecycle
            this.Loaded += CommunityPanel_Loaded;
            this.Unloaded += CommunityPanel_Unloaded;
        }

        #region Lifecycle

        /// <summary>
        /// Loaded can fire again when the control is re-attached to the visual tree, and each time
        /// LoadInitialDataAsync cancels the previous token before starting over.
        /// </summary>
        private async void CommunityPanel_Loaded(object sender, RoutedEventArgs e)
        {
            DebugLog.Log("CommunityPanel", "Loaded - initiating data load");
            await LoadInitialDataAsync();
        }

        /// <summary>
        /// The token source is cancelled but kept; the next load call cancels it again, which has
        /// no further effect, and then replaces it.
        /// </summary>
        private void CommunityPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancel any pending requests
            _loadCts?.Cancel();
        }

        private async Task LoadInitialDataAsync()
        {
            try
            {
                // The token is cancelled before it is replaced, so a load from an earlier Loaded
                // event stops competing with this one.
                _loadCts?.Cancel();
                _loadCts = new CancellationTokenSource();

                // Load categories and snippets in parallel
                var categoriesTask = CommunityManager.Instance.LoadCategoriesAsync(_loadCts.Token);
                // Both requests are started before either is awaited and share one token, so a
                // single Cancel stops both.
                var snippetsTask = CommunityManager.Instance.LoadSnippetsAsync(null, false, _loadCts.Token);

                // If either task faults, WhenAll rethrows and the nickname step below is skipped;
                // the catch blocks handle the exception.
                await Task.WhenAll(categoriesTask, snippetsTask);

                // Load nickname if user is authenticated
                if (AuthManager.Instance.IsLoggedIn)
                {
                    // This runs only after both loads finish. Its return value is not used here,
                    // so anything done with the nickname happens inside the manager.
                    await CommunityManager.Instance.GetNicknameAsync(_loadCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation, don't log
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed, because this runs from an async void
                // handler where an escaping exception would surface on the dispatcher as
                // unhandled.
                DebugLog.LogException(ex, "LoadInitialDataAsync");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The manager may raise this on another thread. Invoke blocks that thread until the list
        /// and counters have been redrawn.
        /// </summary>
        private void OnSnippetsChanged()
        {
            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                RenderSnippets();
                UpdateStatus();
            });
        }

        private void OnCategoriesChanged()
        {
            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                RenderCategories();
            });
        }

        /// <summary>
        /// _isLoading is updated before dispatching. The overlay is collapsed rather than hidden,
        /// so it takes no layout space once loading ends.
        /// </summary>
        private void OnLoadingStateChanged(bool isLoading)
        {
            _isLoading = isLoading;

            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// The error replaces the status text until the next snippet change, where UpdateStatus
        /// overwrites it with "Loading..." or "Ready".
        /// </summary>
        private void OnErrorOccurred(string error)
        {
            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = error;
            });
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Rebuilds the whole list from the manager's current Snippets, creating new cards instead
        /// of updating existing ones; Clear drops the old cards. When there are no snippets, only
        /// the empty state shows, and no Load More button is added even if HasMore is true.
        /// </summary>
        private void RenderSnippets()
        {
            SnippetListPanel.Children.Clear();

            var snippets = CommunityManager.Instance.Snippets;

            if (snippets.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;

            foreach (var snippet in snippets)
            {
                // Each card's events are wired to this panel's handlers, so votes, author clicks
                // and adds from any card return here carrying that card's snippet.
                var card = new CommunitySnippetCard(snippet);

                // Wire up card events
                card.AddToLibraryClicked += OnAddToLibraryClicked;
                card.VoteClicked += OnVoteClicked;
                card.AuthorClicked += OnAuthorClicked;

                card.Margin = new Thickness(12, 0, 12, 8);
                SnippetListPanel.Children.Add(card);
            }

            // Add "Load More" button if there are more items
            if (CommunityManager.Instance.HasMore)
            {
                // This button is appended after the cards only while the manager reports more
                // pages, and clicking it requests the next page.
                var loadMoreButton = new Button
                {
                    Content = "Load More",
                    Style = FindResource("SmallButton") as Style,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 16),
                    Padding = new Thickness(20, 8, 20, 8)
                };
                loadMoreButton.Click += LoadMoreButton_Click;
                SnippetListPanel.Children.Add(loadMoreButton);
            }
        }

        /// <summary>
        /// Example: if "Git" was selected and the new list still contains "Git", that item is built
        /// with IsSelected set to true; if "Git" is gone, no item is selected, because "All
        /// Categories" is selected only for a null choice.
        /// </summary>
        private void RenderCategories()
        {
            // The current choice is selected again without running the selection handler, so a
            // re-render neither reloads nor resets the filter.
            var selectedCategory = (CategoryComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            CategoryComboBox.SelectionChanged -= CategoryComboBox_SelectionChanged;
            CategoryComboBox.Items.Clear();

            // Add "All Categories" option
            var allItem = new ComboBoxItem { Content = "All Categories", IsSelected = selectedCategory == null };
            CategoryComboBox.Items.Add(allItem);

            // Add categories from manager
            foreach (var category in CommunityManager.Instance.Categories)
            {
                // The display text includes the count, e.g. "Git (12)", while Tag holds the bare
                // name, which is what the reselect check and the selection handler use.
                var item = new ComboBoxItem
                {
                    Content = $"{category.Name} ({category.Count})",
                    Tag = category.Name,
                    IsSelected = category.Name == selectedCategory
                };
                CategoryComboBox.Items.Add(item);
            }
            // The handler is re-attached only after every item exists, so selections made while
            // the list is being populated never reach it.
            CategoryComboBox.SelectionChanged += CategoryComboBox_SelectionChanged;
        }

        /// <summary>
        /// Shows loaded against total, e.g. 20 loaded of 120 gives "20 of 120"; a total of zero or
        /// less clears the count text.
        /// </summary>
        private void UpdateStatus()
        {
            var total = CommunityManager.Instance.TotalSnippets;
            var loaded = CommunityManager.Instance.Snippets.Count;

            if (total > 0)
            {
                CountText.Text = $"{loaded} of {total}";
            }
            else
            {
                CountText.Text = "";
            }

            // Update loading status
            StatusText.Text = _isLoading ? "Loading..." : "Ready";
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// The panel does no adding itself: the snippet is passed unchanged to SnippetAddRequested
        /// subscribers, and nothing happens if there are none.
        /// </summary>
        private void OnAddToLibraryClicked(CommunitySnippet snippet)
        {
            DebugLog.LogEvent("CommunityPanel", "AddToLibraryClicked", $"snippetId={snippet.Id}");
            SnippetAddRequested?.Invoke(snippet);
        }

        /// <summary>
        /// A logged-out user gets a message and no request is sent. The vote calls below pass no
        /// cancellation token.
        /// </summary>
        private async void OnVoteClicked(CommunitySnippet snippet, string voteType)
        {
            DebugLog.LogEvent("CommunityPanel", "VoteClicked", $"snippetId={snippet.Id}, vote={voteType}");

            if (!AuthManager.Instance.IsLoggedIn)
            {
                MessageBox.Show(
                    "You must be logged in to vote.",
                    "Login Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Toggle vote: if already voted this way, remove it; otherwise vote
            (bool success, string error) result;
            // Toggle example: with UserVote "upvote", another upvote click removes the vote; with
            // UserVote "downvote", an upvote click calls UpvoteAsync; any non-matching vote type
            // other than "upvote" goes to DownvoteAsync.
            if (snippet.UserVote == voteType)
            {
                result = await CommunityManager.Instance.RemoveVoteAsync(snippet.Id);
            }
            else if (voteType == "upvote")
            {
                result = await CommunityManager.Instance.UpvoteAsync(snippet.Id);
            }
            else
            {
                result = await CommunityManager.Instance.DownvoteAsync(snippet.Id);
            }

            // Success shows nothing, and neither does a failure with a null error. This handler
            // does not call the card's RefreshDisplay.
            if (!result.success && result.error != null)
            {
                MessageBox.Show(result.error, "Vote Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The panel switches into author-profile mode before the request starts, so the header
        /// shows "Loading snippets..." while the request runs.
        /// </summary>
        private async void OnAuthorClicked(CommunitySnippet snippet)
        {
            DebugLog.LogEvent("CommunityPanel", "AuthorClicked", $"author={snippet.AuthorNickname}");

            _currentAuthor = snippet.AuthorNickname;
            ShowAuthorProfile(snippet.AuthorNickname);

            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            // The count is read after this await, so it shows whatever TotalSnippets the manager
            // holds once the filter call returns.
            await CommunityManager.Instance.FilterByAuthorAsync(snippet.AuthorNickname, _loadCts.Token);

            // Update count after loading
            UpdateAuthorSnippetCount();
        }

        /// <summary>
        /// Changes only the header and empty-state texts and their visibility; the caller starts
        /// the actual load.
        /// </summary>
        private void ShowAuthorProfile(string authorNickname)
        {
            AuthorProfileHeader.Visibility = Visibility.Visible;
            AuthorNameText.Text = authorNickname;
            AuthorSnippetCountText.Text = "Loading snippets...";
            HeaderTitle.Text = "Author Profile";

            // Update empty state text
            EmptyStateTitle.Text = "No snippets from this author";
            EmptyStateSubtitle.Text = "This author hasn't published any snippets yet";
        }

        /// <summary>
        /// Restores the texts that ShowAuthorProfile replaced and clears the tracked author.
        /// </summary>
        private void HideAuthorProfile()
        {
            AuthorProfileHeader.Visibility = Visibility.Collapsed;
            _currentAuthor = null;
            HeaderTitle.Text = "Community Snippets";

            // Reset empty state text to defaults
            EmptyStateTitle.Text = "No snippets found";
            EmptyStateSubtitle.Text = "Try a different search or filter";
        }

        /// <summary>
        /// Uses the manager's total rather than the loaded count: 1 gives "1 snippet", 0 gives "0
        /// snippets", and 35 gives "35 snippets" even if fewer are loaded.
        /// </summary>
        private void UpdateAuthorSnippetCount()
        {
            var count = CommunityManager.Instance.TotalSnippets;
            AuthorSnippetCountText.Text = count == 1 ? "1 snippet" : $"{count} snippets";
        }

        /// <summary>
        /// Leaves author mode first, then reloads the unfiltered list with the same arguments as
        /// the initial load.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogEvent("CommunityPanel", "BackButton_Click", "");
            HideAuthorProfile();

            // Reload all snippets
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            await CommunityManager.Instance.LoadSnippetsAsync(null, false, _loadCts.Token);
        }

        /// <summary>
        /// Only logs and shows an informational message; no request is made.
        /// </summary>
        private void FollowButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.LogEvent("CommunityPanel", "FollowButton_Click", $"author={_currentAuthor}");
            MessageBox.Show(
                "Follow feature coming soon!",
                "Coming Soon",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Reloads snippets with the initial-load arguments; categories and the nickname are not
        /// fetched again.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            await CommunityManager.Instance.LoadSnippetsAsync(null, false, _loadCts.Token);
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            await PerformSearchAsync();
        }

        /// <summary>
        /// Only Enter starts a search; every other key is ignored here.
        /// </summary>
        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await PerformSearchAsync();
            }
        }

        /// <summary>
        /// The text is trimmed, so whitespace-only input becomes an empty query, and a null Text
        /// also becomes "". The empty query is still sent rather than skipped.
        /// </summary>
        private async Task PerformSearchAsync()
        {
            var query = SearchBox.Text?.Trim();

            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();

            await CommunityManager.Instance.SearchAsync(query ?? "", _loadCts.Token);
        }

        /// <summary>
        /// Tag is null for the "All Categories" item, so that choice passes null to the manager.
        /// This does not fire during RenderCategories rebuilds, because the handler is detached
        /// then.
        /// </summary>
        private async void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryComboBox.SelectedItem is ComboBoxItem selected)
            {
                var category = selected.Tag as string; // null for "All Categories"

                _loadCts?.Cancel();
                _loadCts = new CancellationTokenSource();

                await CommunityManager.Instance.FilterByCategoryAsync(category, _loadCts.Token);
            }
        }

        /// <summary>
        /// Items without a Tag are ignored. "newest" maps to Newest, "downloads" maps to Downloads,
        /// and any other tag maps to Upvotes.
        /// </summary>
        private async void SortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SortComboBox.SelectedItem is ComboBoxItem selected)
            {
                var tag = selected.Tag as string;
                if (tag != null)
                {
                    var sortOption = tag switch
                    {
                        "newest" => CommunitySortOption.Newest,
                        "downloads" => CommunitySortOption.Downloads,
                        _ => CommunitySortOption.Upvotes
                    };

                    _loadCts?.Cancel();
                    _loadCts = new CancellationTokenSource();

                    await CommunityManager.Instance.SortByAsync(sortOption, _loadCts.Token);
                }
            }
        }

        /// <summary>
        /// Cancels any load still in flight, including a page requested by scrolling, before asking
        /// for the next page.
        /// </summary>
        private async void LoadMoreButton_Click(object sender, RoutedEventArgs e)
        {
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();

            await CommunityManager.Instance.LoadMoreAsync(_loadCts.Token);
        }

        /// <summary>
        /// Handle scroll changes to implement infinite scroll.
        /// </summary>
        private void SnippetList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Check if near bottom (within 50px)
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 50)
            {
                // Example: an extent of 1000 and a viewport of 400 give a threshold of 550, so any
                // offset from 550 on counts as near the bottom. HasMore and _isLoading stop a
                // request when no pages remain or one is already loading. The returned task is
                // discarded, so its errors are not observed here.
                if (CommunityManager.Instance.HasMore && !_isLoading)
                {
                    _loadCts?.Cancel();
                    _loadCts = new CancellationTokenSource();
                    _ = CommunityManager.Instance.LoadMoreAsync(_loadCts.Token);
                }
            }
        }

        /// <summary>
        /// Handle voting through CommunityManager.
        /// </summary>
        private async Task<(bool success, string error)> VoteAsync(string snippetId, string vote)
        {
            // Any vote value other than "upvote" or "downvote" removes the vote.
            return vote switch
            {
                "upvote" => await CommunityManager.Instance.UpvoteAsync(snippetId),
                "downvote" => await CommunityManager.Instance.DownvoteAsync(snippetId),
                _ => await CommunityManager.Instance.RemoveVoteAsync(snippetId)
            };
        }

        #endregion
    }
}

/*
 * Shows one snippet as a card and turns its button clicks into events that carry that snippet,
 * with votes tagged "upvote" or "downvote"; the card makes no requests of its own. It renders once
 * from the snippet passed to the constructor. RefreshDisplay later redraws only the vote and
 * download parts from the same object, so changes to its other fields do not appear.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Utilities;

namespace CyvaNor.Community
{
    /// <summary>
    /// A card control for displaying a community snippet.
    /// </summary>
    public partial class CommunitySnippetCard : UserControl
    {
        /// <summary>
        /// Kept for the card's lifetime. Every event passes this same instance back, so listeners
        /// and the card work on one object.
        /// </summary>
        private readonly CommunitySnippet _snippet;

        /// <summary>
        /// Raised when the user clicks "Add to My Snippets".
        /// </summary>
        public event Action<CommunitySnippet> AddToLibraryClicked;

        /// <summary>
        /// Raised when the user votes (up/down).
        /// </summary>
        public event Action<CommunitySnippet, string> VoteClicked;

        /// <summary>
        /// Raised when the user clicks the author name to filter.
        /// </summary>
        public event Action<CommunitySnippet> AuthorClicked;

        public CommunitySnippetCard(CommunitySnippet snippet)
        {
            InitializeComponent();
            _snippet = snippet;
            // Must come after InitializeComponent, which creates the named elements that rendering
            // writes to.
            RenderSnippet();

            DebugLog.Log("CommunitySnippetCard", $"Created card for snippet: {snippet.Name}");
        }

        private void RenderSnippet()
        {
            NameText.Text = _snippet.Name;
            AuthorButton.Content = "by " + _snippet.AuthorNickname;
            CategoryText.Text = _snippet.Category;
            TagsText.Text = !string.IsNullOrEmpty(_snippet.TagsDisplay) ? _snippet.TagsDisplay : "";
            CommandPreviewText.Text = _snippet.CommandPreview;

            // Description
            if (!string.IsNullOrEmpty(_snippet.Description))
            {
                DescriptionText.Text = _snippet.Description;
                DescriptionText.Visibility = Visibility.Visible;
            }
            else
            {
                DescriptionText.Visibility = Visibility.Collapsed;
            }

            // Vote state
            UpdateVoteDisplay();

            // Download count
            DownloadCountText.Text = _snippet.DownloadCount > 0 ? $"Downloads: {_snippet.DownloadCount}" : "";
        }

        /// <summary>
        /// The user's upvote is green and the downvote red, with the other side gray. Any other
        /// UserVote, including null, makes everything gray. New brushes are created on each call.
        /// </summary>
        private void UpdateVoteDisplay()
        {
            UpvoteCount.Text = _snippet.Upvotes.ToString();
            DownvoteCount.Text = _snippet.Downvotes.ToString();

            // Highlight based on user's vote
            if (_snippet.UserVote == "upvote")
            {
                UpvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(78, 201, 78));
                UpvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(78, 201, 78));
                DownvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                DownvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
            }
            else if (_snippet.UserVote == "downvote")
            {
                UpvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                UpvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                DownvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(224, 80, 80));
                DownvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(224, 80, 80));
            }
            else
            {
                // No vote - gray
                UpvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                UpvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                DownvoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                DownvoteCount.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
            }
        }

        /// <summary>
        /// Refresh the display with updated snippet data.
        /// </summary>
        public void RefreshDisplay()
        {
            UpdateVoteDisplay();
            // Same rule as at first render: zero downloads shows nothing instead of "Downloads:
            // 0".
            DownloadCountText.Text = _snippet.DownloadCount > 0 ? $"Downloads: {_snippet.DownloadCount}" : "";
        }

        #region Event Handlers

        private void UpvoteButton_Click(object sender, RoutedEventArgs e)
        {
            // The card does not change its own highlight. The listener decides what the click
            // means; the panel, for example, turns a repeat of the current vote into a removal.
            VoteClicked?.Invoke(_snippet, "upvote");
        }

        private void DownvoteButton_Click(object sender, RoutedEventArgs e)
        {
            VoteClicked?.Invoke(_snippet, "downvote");
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddToLibraryClicked?.Invoke(_snippet);
        }

        private void AuthorButton_Click(object sender, RoutedEventArgs e)
        {
            DebugLog.Log("CommunitySnippetCard", $"Author clicked: {_snippet.AuthorNickname}");
            // Passes the whole snippet; the panel reads its AuthorNickname to filter and to fill
            // the profile header.
            AuthorClicked?.Invoke(_snippet);
        }

        #endregion
    }
}

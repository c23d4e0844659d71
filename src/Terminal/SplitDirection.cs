namespace CyvaNor.Terminal
{
    public enum SplitDirection
    {
        /// <summary>
        /// Named for the divider line, so Horizontal stacks panes vertically.
        /// </summary>
        Horizontal,     // Panes stacked vertically
        Vertical       // Panes side by side
    }
}

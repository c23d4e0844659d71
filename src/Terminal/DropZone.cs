namespace CyvaNor.Terminal
{
    /// <summary>
    /// Zone where a dragged tab is being dropped.
    /// </summary>
    public enum DropZone
    {
        /// <summary>
        /// None means the drag is not over a valid target, so nothing is dropped.
        /// </summary>
        None,
        Left,
        Right,
        Top,
        Bottom,
        Center // For replacing pane contents
    }
}

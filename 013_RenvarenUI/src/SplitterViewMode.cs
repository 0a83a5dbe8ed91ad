namespace Renvaren.UI
{
    /// <summary>
    /// Default is 0; the other values choose which of the two panes fits its content.
    /// </summary>
    public enum SplitterViewMode
    {
        Default,
        HorizontalFitContentFirst,
        HorizontalFitContentSecond,
    }
}

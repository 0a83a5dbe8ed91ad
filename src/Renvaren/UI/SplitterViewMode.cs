/*
 * Splitter layout modes, where several alias names share one underlying value.
 */
namespace Renvaren.UI
{
    public enum SplitterViewMode
    {
        Default,
        HorizontalFitContentFirst,
        HorizontalFitContentSecond,
        // Names the callers use.
        First = HorizontalFitContentFirst,
        Second = HorizontalFitContentSecond,
        FixedSecondView = HorizontalFitContentSecond,
        SecondFixed = HorizontalFitContentSecond,
        /// <summary>
        /// Proportional is set to 3, right after HorizontalFitContentSecond at 2, so UpperDominant
        /// and LowerDominant become 4 and 5.
        /// </summary>
        Proportional = 3,
        UpperDominant,
        LowerDominant,
        Grid = 6,
        Tree,
    }
}

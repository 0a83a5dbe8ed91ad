/*
 * Enumerates form placement values: Left, Middle and Right take 0 to 2, Main, Secondary and Detail
 * take the powers of two 4, 8 and 16.
 */
namespace Renvaren.UI
{
    /// <summary>
    /// Horizontal placement of a form.
    /// </summary>
    public enum FormPlacementPolicy
    {
        Left,
        Middle,
        Right,
        // Names the callers use.
        Anywhere = Left,
        Main = 4,
        Secondary = 8,
        Detail = 16,
        /// <summary>
        /// Each later name takes the next number, so Normal is 101 and Window is 118; inserting a
        /// name mid-list shifts every value after it.
        /// </summary>
        Default = 100,
        Normal,
        Maximized,
        FullScreen,
        AlwaysFullscreen,
        CenterOverlap,
        CenterScreen,
        ClearTabs,
        FillRectangle,
        FromLeft,
        FullScreenWizard,
        Host,
        ImmersiveDialog,
        LowerHalf,
        Manual,
        MaximizeDisableIfNotSuitable,
        MaximizedWithParentVisible,
        NewTab,
        Window,
        Fullscreen = FullScreen,
    }
}

namespace Renvaren.UI
{
    /// <summary>
    /// Arrangement of segmented buttons; Horizontal is the default value at 0.
    /// </summary>
    public enum SegmentedButtonsLayout
    {
        Horizontal,
        Vertical,
        // Names the callers use for the same values.
        SingleLine = Horizontal
    }

}

namespace Renvaren.UI
{
    /// <summary>
    /// Values are powers of two so styles can be combined.
    /// </summary>
    public enum FontWeight
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8,
        // Names the callers use for the same values.
        Normal = Regular, SemiBold = Bold, Semibold = Bold, Underlined = Underline
    }
}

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
        Strikeout = 8
    }
}

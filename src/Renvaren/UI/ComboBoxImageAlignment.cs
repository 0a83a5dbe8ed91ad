/*
 * Six distinct image placements, from text only to image only, plus alias names that reuse them,
 * so OnlyImage and OnlyBitmap both equal ImageOnly.
 */
namespace Renvaren.UI
{
    public enum ComboBoxImageAlignment
    {
        TextOnly,
        Left,
        Right,
        Top,
        Bottom,
        ImageOnly,
        // Names the callers use for the same values.
        None = TextOnly,
        ImageLeftFromText = Left,
        ImageRightFromText = Right,
        ImageOnTopFromText = Top,
        ImageUnderText = Bottom,
        OnlyImage = ImageOnly,
        OnlyBitmap = ImageOnly,
    }
}

/*
 * Where a detail item shows its supporting text, or whether it is hidden.
 */
namespace Renvaren.UI
{
    public enum SupportingTextPosition
    {
        Bottom,
        Top,
        Hidden
    }
}

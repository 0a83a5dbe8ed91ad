/*
 * Where text is cut: End 0, Start 1 or Middle 2.
 */
namespace Renvaren.UI
{
    public enum EllipsisPosition
    {
        End,
        Start,
        Middle
    }
}

/*
 * Two drawing modes: Freehand 0 and Arrow 1.
 */
namespace Renvaren.UI
{
    public enum DrawingEventType
    {
        Freehand,
        Arrow
    }
}

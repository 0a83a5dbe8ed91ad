/*
 * Lets an item handle key navigation forward or back, returning a bool.
 */
namespace Renvaren.UI.WindowsMobile
{
    internal interface INavigableItem
    {
        bool HandleKeyNavigation(bool next);
    }
}

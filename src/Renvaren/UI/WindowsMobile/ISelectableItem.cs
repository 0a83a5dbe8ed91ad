/*
 * Lets a selectable item get or set a QuickChange flag.
 */
namespace Renvaren.UI.WindowsMobile
{
    internal interface ISelectableItem
    {
        bool QuickChange { get; set; }
    }
}

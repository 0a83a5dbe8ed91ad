/*
 * An item that can be asked to take input focus.
 */
namespace Renvaren.UI
{
    public interface IFocusableItem
    {
        void TakeFocus();
    }
}

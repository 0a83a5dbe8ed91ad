/*
 * Callback a parent gets when a child view's visibility changes.
 */
namespace Renvaren.UI.WindowsMobile
{
    internal interface INotifyChildVisibilityChanged
    {
        void ChildVisibilityChanged(IView view);
    }
}

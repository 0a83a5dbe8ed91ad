/*
 * Lets a detail item react to a released key, returning a bool.
 */
namespace Renvaren.UI.WindowsMobile
{
    using System.Windows.Forms;

    internal interface IDetailItemKeyFilter
    {
        bool OnKeyUp(Keys key);
    }
}

/*
 * Four ints in sequential layout, keeping left, top, right, bottom order for native interop.
 */
namespace Renvaren.UI.WindowsMobile
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        private int left;
        private int top;
        private int right;
        private int bottom;

    }
}

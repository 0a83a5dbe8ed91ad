/*
 * Delegate for a header cell click, giving the cell and its index.
 */
namespace Renvaren.UI.WindowsMobile
{
    using Renvaren.UI.WindowsMobile.UIElements;

    internal delegate void HeaderCellClickHandler(int cellIndex, IUICell cell);    
}

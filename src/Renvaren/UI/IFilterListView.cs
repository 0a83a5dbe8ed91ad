/*
 * A list view with search buttons and filtering, plus a filter cell index.
 */
namespace Renvaren.UI
{
    public interface IFilterListView : IListView, IListSearchButtons, IFilterView
    {
        int FilterCellIndex { get; set; }
    }
}

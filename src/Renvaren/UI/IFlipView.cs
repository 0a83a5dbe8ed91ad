/*
 * Pages through inserted views, selecting one by index with or without animation.
 */
namespace Renvaren.UI
{
    public interface IFlipView : IView
    {
        void InsertView(int index, object view);
        void SelectView(int viewIndex, bool animate);

        IView SelectedView { get; }
        int SelectedViewIndex { get; set; }
    }
}

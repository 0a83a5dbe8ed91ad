/*
 * Declares contracts for a grid that arranges child views: IFlexiGridView extends IGridView with
 * column and sizing settings plus calls to insert, remove, maximize and query child views, and
 * IFlexiGridView2 adds per-view header, expansion and scroll controls. Every per-view member takes
 * the child as an IView reference.
 */
using System;

namespace Renvaren.UI
{

    #region Flexi grid

    public interface IFlexiGridView : IGridView
    {
        bool IsFlexible { get; set; }
        int MaxColumns { get; set; }
        int MinColumnWidth { get; set; }
        bool FillHeight { get; set; }
        /// <summary>
        /// showHeader is an int rather than a bool, matching ShowViewHeader.
        /// </summary>
        void InsertAt(int index, IView view, int showHeader, bool columnSpan, GridUnit height);
        void RemoveView(IView view);
        bool IsParentOf(IView view);
        IView MaximizedView { get; set; }
        void UpdateCommands(IView view, ICommand primary, ICommand secondary);

        int BackgroundColor { get; set; }

        int ViewBorderColor { get; set; }
        int ViewMargin { get; set; }
        bool AllowTabBar { get; set; }
        bool IsLayoutStrict { get; set; }
        bool IsSingleCardExpand { get; set; }
    }

    /// <summary>
    /// Not derived from IFlexiGridView, so code holding an IFlexiGridView needs a separate cast to
    /// reach these members.
    /// </summary>
    public interface IFlexiGridView2
    {
        void SetVerticalScrollPosition(int offset);
        void ExpandView(IView view, bool expand);
        bool IsViewExpanded(IView view);
        void SetViewHeaderImage(IView view, string image);
        /// <summary>
        /// Returns an int, the same type that ShowViewHeader takes for visibility.
        /// </summary>
        int IsViewHeaderVisible(IView view);
        void ShowViewHeader(IView view, int visible);
        event EventHandler<ViewExpandedEventArgs> ViewExpanded;
        void ShowExpandButton(IView view, bool visible);
        void SetViewHeaderTitle(IView view, string title);
        void SetViewHeaderSubtitle(IView view, string subtitle);
        void SetViewHeaderWrapTitle(IView view, bool wrap);
        void SetViewFlat(IView view);
    }
    #endregion
}

namespace Renvaren.UI
{
    /// <summary>Public interface to the hidden web view</summary>
    public interface IHiddenWebView : IDocumentView, IWebDocumentView, IView, IFilterView
    {
        /// <summary>
        /// Flags this view as hidden; takes no arguments, returns nothing.
        /// </summary>
        void MarkAsHiddenWebView();
    }

}

/*
 * A form-like view holding a list of IDetailItem objects: items are created by type, inserted at
 * an index with a style, removed, edited and reached by index or name, and changes, validation and
 * text button clicks surface through events. IDetailView2 adds insertion into a container item and
 * automatic grid layout settings. IDetailViewItemDelegate is the handler a link item holds to
 * format values and react to clicks, and IDetailViewItemDelegate2 adds an image and a text colour
 * per value.
 */
using System;

namespace Renvaren.UI
{
    public interface IDetailView : IView
    {
        Object DataSource { get; set; }
        IDetailViewItemStyle ItemStyle { get; set; }
        void SetBackgroundColor(uint color);
        bool ShowSeparators { get; set; }

        [JsonProperty]
        bool IsDirty { get; set; }

        [JsonProperty]
        bool IsEnabled { get; set; }

        IDetailItem CreateItem(Type itemType);
        int InsertItem(int index, IDetailItem item, IDetailViewItemStyle style);
        void RemoveItem(int index);
        void StartEditItem(int index);
        void ClearContents();
        void SetRedraw(bool enable);

        /// <summary>
        /// Serialized under the same "items" JSON key as IDetailItemContainer's indexer.
        /// </summary>
        [JsonProperty("items")]
        IDetailItem this[int index] { get; }
        IDetailItem this[string name] { get; }
        int Count { get; }

        event EventHandler<DetailViewItemArgs> ItemChanged;
        event EventHandler<DetailViewItemValidatingArgs> ItemValidating;
        event EventHandler<DetailViewItemTextClickArgs> TextButtonClick;
    }

    public interface IDetailView2 : IDetailView
    {
        int InsertItem(IDetailItemContainer container, int index, IDetailItem item, IDetailViewItemStyle style);
        int LogicalWidth { get; }
        event EventHandler ViewSizeChanged;
        event EventHandler<DetailViewItemArgs> ItemVisibilityChanged;
        IDetailItemGrid AutoGridRoot { get; set; }
        bool AutoGridLayoutRequested { get; set; }
        int AutoGridWidth { get; set; }
        int AutoGridColumns { get; set; }
    }

    public interface IDetailViewItemDelegate
    {
        void OnClick(Object value, bool textClick);
        string FormatValue(Object value);
    }

    public interface IDetailViewItemDelegate2 : IDetailViewItemDelegate
    {
        Object GetImage(Object value);
        int GetTextColor(Object value);
    }
}

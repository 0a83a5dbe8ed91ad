/*
 * Contracts for the items a detail view holds: IDetailItem carries the shared name, data member,
 * label, value and state, and the specialised item interfaces extend it with members for their own
 * kind. Members marked JsonProperty are the ones a JSON serializer picks up, so adding or removing
 * that attribute changes what an item serializes to. Several enums give callers alias names that
 * share numeric values with an earlier member. DocumentAction is a long-based flag set whose masks
 * are OR-combinations of its single bits.
 */
using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Auto is pinned to 0, so Pixel is 1 and Star is 2; AutoSizeWidth, Ratio and Weight are
    /// aliases, so a test against Star also matches Ratio and Weight.
    /// </summary>
    public enum DetailGridUnitType
    {
        Auto = 0, Pixel, Star,
        // Names the callers use for the same values.
        AutoSizeWidth = Auto, Ratio = Star, Weight = Star
    }

    /// <summary>
    /// Values can be OR-ed: FullWidth | BreakAfter is 3. Columns is an alias of FullWidth rather
    /// than a separate bit, and there is no zero member, so a default value prints as 0.
    /// </summary>
    [Flags]
    public enum AutoGridLayout
    {
        FullWidth = 1,
        BreakAfter = 2,
        // Names the callers use.
        Columns = FullWidth,
    }

    public interface IDetalItemImageMaxHeight
    {
        int? ItemHeight { get; set; }
    }

    /// <summary>
    /// Base contract that the item interfaces below extend; the JsonProperty members form the
    /// serialized state, while ItemStyle and SupportingText are not marked and stay out of it.
    /// </summary>
    public interface IDetailItem
    {
        [JsonProperty]
        string Name { get; set; }

        [JsonProperty]
        string DataMember { get; set; }

        [JsonProperty]
        string Label { get; set; }

        [JsonProperty]
        string ErrorMessage { get; set; }

        [JsonProperty]
        bool IsEnabled { get; set; }

        [JsonProperty]
        bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets the value the item holds.
        /// </summary>
        [JsonProperty]
        Object Value { get; set; }

        [JsonProperty]
        bool IsNullable { get; set; }

        [JsonProperty]
        bool Validate { get; set; }

        IDetailViewItemStyle ItemStyle { get; set; }
        string SupportingText { get; set; }
    }
    /// <summary>
    /// Adds no members, so its only use is as a marker type that code can test for.
    /// </summary>
    public interface IDetailItemTimeSpan : IDetailItem { }

    /// <summary>
    /// Lets the detail view ensure that the item is visible
    /// </summary>
    public interface IDetailItem2
    {
        void EnsureVisible();
    }
    /// <summary>
    /// FocusLost is 0 and PropertyChanged is 1; OnChange, OnTextChanged and KeyUp equal
    /// PropertyChanged, OnLostFocus and ItemLeave equal FocusLost, and BeforeAction is the only
    /// third distinct value, 2.
    /// </summary>
    public enum BindingTrigger
    {
        FocusLost,
        PropertyChanged,
        // Names the callers use for the same values.
        OnChange = PropertyChanged, OnTextChanged = PropertyChanged, OnLostFocus = FocusLost, ItemLeave = FocusLost,
        // Names the callers use.
        BeforeAction = 2,
        KeyUp = PropertyChanged,
    }

    public interface IDetailItemBindingTrigger
    {
        BindingTrigger BindingTrigger { get; set; }
    }

    public interface IDetailItemContainer : IDetailItem
    {
        /// <summary>
        /// The name argument serializes the indexed children under the JSON key "items" rather than
        /// the member name.
        /// </summary>
        [JsonProperty("items")]
        IDetailItem this[int index] { get; }
        int Count { get; }
    }

    /// <summary>
    /// Columns and Rows are read-only here; SetGrid is the way to replace both arrays together, and
    /// AddChild places a child at an index in the container.
    /// </summary>
    public interface IDetailItemGrid : IDetailItemContainer, IDetailItem
    {
        DetailGridLength[] Columns { get; }
        DetailGridLength[] Rows { get; }

        void SetGrid(DetailGridLength[] columns, DetailGridLength[] rows);
        void AddChild(int index, IDetailItem child);
    }
    /// <summary>
    /// Placement of a child inside a grid: its cell coordinates, how many columns and rows it
    /// spans, and AutoGridLayout flags.
    /// </summary>
    public interface IDetailItemGridSupport
    {
        int Column { get; set; }
        int Row { get; set; }
        int ColSpan { get; set; }
        int RowSpan { get; set; }
        AutoGridLayout AutoGridLayout { get; set; }
    }
    public interface IDetailItemImage : IDetailItem
    {
        string ImageQuery { get; set; }
        void Refresh();
    }

    /// <summary>
    /// Declared on long so flags can reach past bit 31: the first block uses bits 0 to 28, with
    /// Clear starting at bit 12, and AssignTo through Template take the twenty bits 32 to 51.
    /// </summary>
    public enum DocumentAction : long
    {
        None = 0x00000000,
        CaptureInk = 0x00000001,
        CapturePhoto = 0x00000002,
        SelectPhoto = 0x00000004,
        SelectFile = 0x00000008,
        RecordAudio = 0x00000010,
        RecordVideo = 0x00000020,
        UseLastPhotoTaken = 0x00000040,
        LoadFrom = 0x00000080,
        TagHolographicScene = 0x00000100,
        Clear = 0x00001000,
        View = 0x00002000,
        OpenExternal = 0x00004000,
        SendTo = 0x00008000,
        Download = 0x00010000,
        Copy = 0x00020000,
        Paste = 0x00040000,
        Print = 0x00080000,
        ResizeImage = 0x00100000,
        Import = 0x00200000,
        Edit = 0x00400000,
        Email = 0x00800000,
        SelectMultiplePhotos = 0x01000000,
        LoadFromMultiple = 0x02000000,
        EditImage = 0x04000000,
        Export = 0x08000000,
        SelectMultipleFiles = 0x10000000,
        // Commands the callers name that no bit above stands for; they need the long base type.
        AssignTo = 1L << 32,
        AttachOptions = 1L << 33,
        CreateTask = 1L << 34,
        ClearCache = 1L << 35,
        DA_DIRECT_CALL = 1L << 36,
        DA_STOP = 1L << 37,
        DetailClose = 1L << 38,
        SaveNew = 1L << 39,
        FirstPage = 1L << 40,
        NextPage = 1L << 41,
        PrevPage = 1L << 42,
        StopLoading = 1L << 43,
        UnlockDocument = 1L << 44,
        NotCompatible = 1L << 45,
        Obsolete = 1L << 46,
        BarCode = 1L << 47,
        Scan = 1L << 48,
        VideoEditor = 1L << 49,
        Localize = 1L << 50,
        Template = 1L << 51,
        /// <summary>
        /// Worked value: View 0x2000 | OpenExternal 0x4000 | SendTo 0x8000 | Copy 0x20000 | Print
        /// 0x80000 | Email 0x800000 | Export 0x8000000 gives 0x88AE000; None adds nothing. Test
        /// membership with (action &amp; ReadOnlyMask) != 0.
        /// </summary>
        ReadOnlyMask = None | View | OpenExternal | SendTo | Copy | Print | Email | Export,

        /// <summary>
        /// The same bits as ReadOnlyMask plus Download 0x10000, giving 0x88BE000.
        /// </summary>
        NewContentVersionNotRequired = View | OpenExternal | SendTo | Download | Copy | Print | Email | Export,
    }

    public interface IDetailItemImage2 : IDetailItemImage, IDetailItem
    {
        event EventHandler ImageClick;
        int ImageActions { get; set; }
        bool IsDirty { get; set; }
    }

    public interface IDetailItemLink : IDetailItem
    {
        IDetailViewItemDelegate Handler { get; set; }
        bool WrapText { get; set; }
        [JsonProperty]
        bool IsMultiline { get; set; }
    }
    public interface IDetailItemInlineLink : IDetailItemLink, IDetailItem
    {
        event EventHandler<LinkItemPopupArgs> PopupOpened;
        event EventHandler<LinkItemTextChangedArgs> TextChanged;
        void ClosePopup();
        bool AllowSegmentedControl { get; set; }
    }
    public interface IDetailItemButton : IDetailItemLink, IDetailItem
    {
        string ButtonId { get; set; }

        [JsonProperty]
        string ClickText { get; set; }

        [JsonProperty]
        string ClickCommand { get; set; }
    }

    public interface IDetailItemCheckBox : IDetailItem
    {
        [JsonProperty]
        string TextChecked { get; set; }

        [JsonProperty]
        string TextUnchecked { get; set; }
    }

    public interface IDetailItemComboBox : IDetailItem
    {
        [JsonProperty]
        string DisplayMember { get; set; }

        [JsonProperty]
        string ValueMember { get; set; }

        Object ListDataSource { get; set; }
    }

    public interface IDetailItemDateTime : IDetailItem
    {
        [JsonProperty]
        DateTime Minimum { get; set; }

        [JsonProperty]
        DateTime Maximum { get; set; }

        [JsonProperty]
        ItemDateTimeParts Parts { get; set; }
    }
    public interface IDetailItemDuration : IDetailItem
    {
        Func<Boolean, Object, Object> Converter { get; set; }

        Boolean HideDays { get; set; }
    }
    public interface IDetailItemNumeric : IDetailItem
    {
        [JsonProperty]
        decimal Minimum { get; set; }

        [JsonProperty]
        decimal Maximum { get; set; }

        [JsonProperty]
        decimal Increment { get; set; }

        [JsonProperty]
        bool UpDownVisible { get; set; }

        [JsonProperty]
        int DecimalPlaces { get; set; }

        [JsonProperty]
        string DisplayFormat { get; set; }
    }

    public interface IDetailItemTextBox : IDetailItem
    {
        ItemButtonMode ImageButtonMode { get; set; }
        [JsonProperty]
        int NumberOfLines { get; set; }

        [JsonProperty]
        bool IsPassword { get; set; }

        [JsonProperty]
        int MaxLength { get; set; }

        [JsonProperty]
        ItemTextBoxKind Kind { get; set; }

        [JsonProperty]
        string PlaceholderText { get; set; }
    }

    public interface IDetailItemTextBox2 : IDetailItemTextBox, IDetailItem
    {
        String ImageName { get; set; }

        /// <summary>
        /// Redeclares the ImageButtonMode already on IDetailItemTextBox, hiding it; an implementer
        /// can back both with one public property or implement each explicitly.
        /// </summary>
        ItemButtonMode ImageButtonMode { get; set; }

        ItemTextBoxKind KeyboardType { get; set; }
    }

}

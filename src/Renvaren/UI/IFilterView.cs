using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Bit flags, so one change may report several kinds.
    /// </summary>
    [Flags]
    public enum FilterChangeKind
    {
        None = 0,
        TextChanging = 1,
        TextChanged = 2,
        GroupChanged = 4,
        // Names the callers use for the same values.
        ChangedText = TextChanged,
        // Names the callers use.
        ChangedSearch = TextChanged,
        Search = TextChanged,
        TextFilter = TextChanged,
        FILTER_INCREMENTAL = TextChanging,
        ChangedList = GroupChanged,
        ChangedFilter = GroupChanged,
        LeaveFocus = 8,
        Other = 16,
        Selection = 32,
        UserModified = 64,
        EnterPressed = LeaveFocus,
        EndEditing = LeaveFocus,
        ButtonChanged = 128,
    }

    public interface IFilterView
    {
        /// <summary>
        /// Gets or sets the caption of this filter view. Caption is rendered by some wrappers, eg. RemoteSmartPhoneListView
        /// </summary>
        string Caption { get; set; }
        FilterGroup FilterGroup { get; set; }
        string EmptyFilterText { get; set; }
        bool IsFilterVisible { get; set; }

        string FilterText { get; }

        /// <summary>
        /// Passing false sets the text without raising FilterChanged.
        /// </summary>
        void SetFilterText(string text, bool raiseChangeEvent);

        event EventHandler<FilterChangedEventArgs> FilterChanged;
        void RaiseFilterChanged(FilterChangeKind changeKind);
    }
}

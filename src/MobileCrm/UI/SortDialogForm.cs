/*
 * Presents a sort dialog in which the user picks one field and an ascending or descending
 * direction, and hands the choice back through callbacks. SortDialogFieldList decides which
 * key/label pairs are listed: either the shorter row subset followed by a "show all" row, or the
 * full set. SortDialogForm builds a header view holding the direction combo and a caption, a list
 * of fields below it, and an optional reset button. Initialize builds the views, Load fills the
 * list, and row clicks only change the pending field or expand the list. Done reports the key and
 * direction, while Reset runs its own callback; either one closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;

namespace MobileCrm.UI
{
    /// <summary>
    /// Keeps the pending sort key and the list of key/label pairs currently shown, which is either
    /// the row subset or the full set.
    /// </summary>
    public class SortDialogFieldList
    {
        /// <summary>
        /// Falls back to the row fields, then to an empty list, so it is never null even when both
        /// inputs are null.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> _allFields;

        /// <summary>
        /// Replaced by ShowAll. Every index passed to GetKey or returned by SelectedIndex refers to
        /// this list, not to _allFields.
        /// </summary>
        private List<KeyValuePair<string, string>> _fields;

        public SortDialogFieldList(IList<KeyValuePair<string, string>> rowFields, IList<KeyValuePair<string, string>> allFields, string selectedField)
        {
            _allFields = allFields ?? rowFields ?? new List<KeyValuePair<string, string>>();
            SelectedField = selectedField;
            // The subset counts as shorter only when it is non-empty and strictly smaller. For
            // example, 3 row fields out of 10 gives true, while 10 out of 10 or 0 out of 10 gives
            // false.
            var hasMore = (rowFields != null && rowFields.Count > 0 && _allFields.Count > rowFields.Count);
            // The selected key is absent from the subset but exists in the full set, so the full
            // set has to be shown at once for the selection to appear in the list.
            var isMissing = (selectedField != null && rowFields != null &&
                             rowFields.All(kv => kv.Key != selectedField) &&
                             _allFields.Any(kv => kv.Key == selectedField));
            // With 3 of 10 fields and a selected key among the 3, the subset is shown and
            // HasShowAll is true. If the selected key is among the other 7, all 10 are shown and
            // HasShowAll is false.
            var useAllFields = !hasMore || isMissing;
            HasShowAll = !useAllFields;
            // The constructor copies the chosen list, so ShowAll and later changes never touch the
            // caller's lists.
            _fields = new List<KeyValuePair<string, string>>(useAllFields ? _allFields : rowFields);
        }

        public bool HasShowAll { get; private set; }

        public string SelectedField { get; set; }

        /// <summary>
        /// Returns -1 when nothing is selected or when the key is not in the currently shown list.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                if (SelectedField != null)
                    return _fields.FindIndex(kv => kv.Key == SelectedField);
                return -1;
            }
        }

        public List<string> GetLabels()
        {
            return _fields.Select(kv => kv.Value).ToList();
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        public string GetKey(int index)
        {
            if (index < 0 || index >= _fields.Count)
                return null;
            return _fields[index].Key;
        }

        /// <summary>
        /// Expands to the full set for good and returns where the selection now sits, so the caller
        /// can reselect it after reloading.
        /// </summary>
        public int ShowAll()
        {
            _fields = new List<KeyValuePair<string, string>>(_allFields);
            HasShowAll = false;
            return SelectedIndex;
        }
    }

    public class SortDialogForm : FormController
    {
        private class SortDialogItem
        {
            public string Label { get; set; }

            public string Key { get; set; }

            public bool IsShowAll { get; set; }
        }

        /// <summary>
        /// Matches the Name of the direction combo, so OnItemChanged can tell its changes apart
        /// from those of other header items.
        /// </summary>
        private const string DirectionItemName = "Direction";
        private const int RowDesignWidth = 320;
        private const int RowDesignHeight = 48;
        private const int RowDesignPadding = 16;
        /// <summary>
        /// SelectTemplate adds one to these base indices for the selected state, so field rows use
        /// 0 or 1 and the show-all row uses 2 or 3.
        /// </summary>
        private const int FieldTemplateIndex = 0;
        private const int ShowAllTemplateIndex = 2;

        private SortDialogFieldList m_fields;

        private Renvaren.UI.IFilterListView m_listView;
        private Renvaren.UI.IDetailView m_headerView;
        private Renvaren.UI.IDetailView m_buttonsView;

        private Renvaren.UI.IDetailViewItemStyle m_rowStyle;
        private Renvaren.UI.IDetailViewItemStyle m_segmentStyle;
        private Renvaren.UI.IDetailViewItemStyle m_labelStyle;
        private Renvaren.UI.IDetailViewItemStyle m_buttonStyle;

        /// <summary>
        /// Working copy of the direction, seeded from IsDescending. It leaves the form only through
        /// SelectCallback when Done is pressed.
        /// </summary>
        private bool m_isDescending;

        public IList<KeyValuePair<string, string>> RowFields { get; set; }

        public IList<KeyValuePair<string, string>> AllFields { get; set; }

        public string SelectedField { get; set; }

        public bool IsDescending { get; set; }

        /// <summary>
        /// Receives the chosen field key and true for descending. It is not called if no field was
        /// ever selected.
        /// </summary>
        public Action<string, bool> SelectCallback { get; set; }

        /// <summary>
        /// When null, no reset button or outer splitter is built.
        /// </summary>
        public Action ResetCallback { get; set; }

        public SortDialogForm()
        {
            DisposeOnClose = true;
        }

        protected override void Initialize()
        {
            base.Initialize();

            m_form.Caption = Localization.Get("ActivityFilter.Sort");
            m_form.SecondaryCommand = Renvaren.UI.CommandFactory.Create<SortDialogForm>(this, "FilterOK", Localization.Get("Cmd.Done"), f => f.ApplyAndClose());

            // Reads RowFields, AllFields and SelectedField here, so they must be set before the
            // form initializes.
            m_fields = new SortDialogFieldList(RowFields, AllFields, SelectedField);
            m_isDescending = IsDescending;

            GetItemStyles();

            var sorterView = CreateSplitter(Renvaren.UI.SplitterViewMode.UpperDominant);
            sorterView.InsertView(true, CreateHeaderView());
            sorterView.InsertView(false, CreateListView());
            // Without a reset callback the sorter splitter is the form's only view. Otherwise it
            // is nested above the buttons in a lower-dominant splitter.
            if (ResetCallback == null)
            {
                m_form.InsertView(0, sorterView);
                return;
            }

            var buttonsSplitter = CreateSplitter(Renvaren.UI.SplitterViewMode.LowerDominant);
            buttonsSplitter.InsertView(true, sorterView);
            buttonsSplitter.InsertView(false, CreateButtonsView());

            m_form.InsertView(0, buttonsSplitter);
        }

        protected override void Load()
        {
            base.Load();

            // Subscribes only in Load, after Initialize has created m_headerView.
            m_headerView.ItemChanged += OnItemChanged;

            // Passes false because the list is not yet realized at load time, which makes
            // ReloadList defer the selection.
            ReloadList(m_fields.SelectedIndex, false);
        }

        /// <summary>
        /// Detaches handlers and clears the list reference. The deferred selection in ReloadList
        /// checks for that null before touching the list.
        /// </summary>
        protected override void OnFormClosed(object sender, EventArgs e)
        {
            if (m_headerView != null)
                m_headerView.ItemChanged -= OnItemChanged;
            if (m_listView != null)
            {
                m_listView.RowClick -= OnRowClick;
                m_listView.TemplateSelector = null;
                m_listView.DataSource = null;
                m_listView = null;
            }

            base.OnFormClosed(sender, e);
        }

        /// <summary>
        /// A click either expands to all fields or changes the pending key. Nothing is applied
        /// until Done is pressed.
        /// </summary>
        private void OnRowClick(object sender, EventArgs e)
        {
            var value = m_listView.GetItemValue(m_listView.SelectedIndex) as SortDialogItem;
            if (value == null)
                return;

            if (value.IsShowAll)
            {
                ShowAllFields();
                return;
            }

            if (value.Key != null)
                m_fields.SelectedField = value.Key;
        }

        /// <summary>
        /// When nothing was selected, the form still closes but SelectCallback is skipped.
        /// </summary>
        private void ApplyAndClose()
        {
            var selectedField = m_fields.SelectedField;
            if (selectedField != null)
                SelectCallback?.Invoke(selectedField, m_isDescending);
            CloseForm();
        }

        private void OnItemChanged(object sender, Renvaren.UI.DetailViewItemArgs e)
        {
            // The combo's ValueMember is the bool in each pair, so Value carries the direction
            // directly.
            if (e.Item.Name == DirectionItemName && e.Item.Value is bool dir)
                m_isDescending = dir;
        }

        /// <summary>
        /// Shared factory styles are cloned before they are adjusted. The row style is only read,
        /// so it is used as is.
        /// </summary>
        private void GetItemStyles()
        {
            var factory = ControllerFactory.Instance;
            m_rowStyle = factory.SystemSortStyle;
            m_segmentStyle = factory.SystemSegmentedButtonStyle.Clone();
            m_segmentStyle.LabelPosition = Renvaren.UI.LabelPosition.Left;
            m_labelStyle = factory.SystemSpacerStyle.Clone();
            m_labelStyle.LabelFontWeight = Renvaren.UI.FontWeight.SemiBold;
            m_labelStyle.LabelHorizontalAlignment = Renvaren.UI.ContentAlignment.Leading;
            m_buttonStyle = factory.SystemButtonStyle.Clone();
            m_buttonStyle.EditorHorizontalAlignment = Renvaren.UI.ContentAlignment.Leading;
            m_buttonStyle.LabelPosition = Renvaren.UI.LabelPosition.Left;
        }

        private Renvaren.UI.ISplitterView CreateSplitter(Renvaren.UI.SplitterViewMode mode)
        {
            var splitter = (Renvaren.UI.ISplitterView)m_form.CreateView(typeof(Renvaren.UI.ISplitterView), null, null);
            // IsVertical is false, so the first inserted view is placed above the second.
            splitter.IsVertical = false;
            splitter.IsSeparatorVisible = false;
            splitter.Mode = mode;
            return splitter;
        }

        private Renvaren.UI.IView CreateHeaderView()
        {
            m_headerView = (Renvaren.UI.IDetailView)m_form.CreateView(typeof(Renvaren.UI.IDetailView), null, null);
            m_headerView.SetRedraw(false);
            m_headerView.ShowSeparators = false;
            m_headerView.SetBackgroundColor(m_rowStyle.BackgroundColor);

            // Shows each pair's Key text and stores its bool Value: false means ascending and true
            // means descending.
            var directionCombo = m_headerView.CreateItem<Renvaren.UI.IDetailItemComboBox>();
            directionCombo.Name = DirectionItemName;
            directionCombo.DisplayMember = "Key";
            directionCombo.ValueMember = "Value";
            directionCombo.Value = m_isDescending;
            m_headerView.AddItem(directionCombo, m_segmentStyle);
            var comboData = new List<KeyValuePair<string, object>>();
            comboData.Add(new KeyValuePair<string, object>("↑ " + Localization.Get("AdvancedFind.Ascending"), false));
            comboData.Add(new KeyValuePair<string, object>("↓ " + Localization.Get("AdvancedFind.Descending"), true));
            directionCombo.ListDataSource = comboData;

            // A separator item serves as the caption above the field list, using the bold,
            // leading-aligned label style.
            m_headerView.AddItem(typeof(Renvaren.UI.IDetailItemSeparator), null, Localization.Get("ActivityFilter.SelectFieldToSortBy"), false, null, m_labelStyle, false);

            m_headerView.DataSource = new object();

            m_headerView.IsDirty = false;
            m_headerView.SetRedraw(true);
            return m_headerView;
        }

        private Renvaren.UI.IView CreateListView()
        {
            m_listView = (Renvaren.UI.IFilterListView)m_form.CreateView(typeof(Renvaren.UI.IFilterListView), null, null);
            m_listView.IsFilterVisible = false;
            // Returns an empty message, so an empty field list shows no placeholder text.
            m_listView.GetEmptyListText = _ => string.Empty;
            m_listView.RowClick += OnRowClick;

            m_listView.TemplateSelector = SelectTemplate;
            var factory = ControllerFactory.Instance;
            // Registered in this order: the plain row style first, then the link style used for
            // the show-all row.
            AddRowTemplate(factory.SystemListRowStyle);
            AddRowTemplate(factory.SystemListLinkStyle);
            m_listView.TemplateIndex = FieldTemplateIndex;
            // Keeps the selected template in step with the +1 convention used by SelectTemplate.
            m_listView.SelectedTemplateIndex = FieldTemplateIndex + 1;
            return m_listView;
        }

        private Renvaren.UI.IView CreateButtonsView()
        {
            m_buttonsView = (Renvaren.UI.IDetailView)m_form.CreateView(typeof(Renvaren.UI.IDetailView), null, null);
            m_buttonsView.SetRedraw(false);
            m_buttonsView.ShowSeparators = false;
            m_buttonsView.SetBackgroundColor(m_rowStyle.BackgroundColor);

            var resetButton = m_buttonsView.CreateItem<Renvaren.UI.IDetailItemButton>();
            resetButton.Name = "Reset";
            resetButton.Value = Localization.Get("ActivityFilter.Reset");
            // Runs the reset callback and closes without calling SelectCallback, so a pending
            // field or direction is discarded.
            resetButton.Handler = new SimpleLinkItemHandler
            {
                ClickCallback = (value, textClick) =>
                {
                    ResetCallback?.Invoke();
                    CloseForm();
                }
            };

            m_buttonsView.AddItem(resetButton, m_buttonStyle);

            m_buttonsView.SetRedraw(true);
            return m_buttonsView;
        }

        private void AddRowTemplate(Renvaren.UI.ListCellStyle style)
        {
            // The text cell spans the row width minus padding on both sides. If the scaled padding
            // is 16 and the row width is 320, the cell starts at 16 and is 288 wide.
            var rowWidth = ListTemplateManager.RowDesiredWidth;
            var rowHeight = ListTemplateManager.ScaleListCoordidate(RowDesignHeight, RowDesignHeight, false);
            var padding = ListTemplateManager.ScaleListCoordidate(RowDesignPadding, RowDesignWidth, true);
            ListTemplateManager.CellInfo cell = new ListTemplateManager.CellInfo()
            {
                Kind = Renvaren.UI.ListCellKind.Text,
                DataMember = "Label",
                Style = style.Name,
                Anchor = Renvaren.UI.ListCellAnchor.Left | Renvaren.UI.ListCellAnchor.Right | Renvaren.UI.ListCellAnchor.VerticalCenter,
                Bounds = new[] { padding, 0, rowWidth - 2 * padding, rowHeight },
            };
            var template = ListTemplateManager.Create(style.Name, rowWidth, rowHeight, new[] { cell });
            // Both templates take their normal and selected backgrounds from the sort row style,
            // so field rows and the show-all row share the same colors.
            template.Background = (int)m_rowStyle.BackgroundColor;
            template.SelectedBackground = (int)m_rowStyle.EditorSelectedBackgroundColor;
            ListTemplateManager.SetTemplate(m_listView, ControllerFactory.Instance.ListStyles, template, null);
        }

        /// <summary>
        /// Returns the show-all template for the expander row and the field template for all other
        /// rows, plus one when the row is drawn selected.
        /// </summary>
        private int SelectTemplate(object sender, object data, bool selected, IList<Renvaren.UI.ListViewCell> cellStyles)
        {
            if (data is SortDialogItem item && item.IsShowAll)
                return ShowAllTemplateIndex + (selected ? 1 : 0);
            return FieldTemplateIndex + (selected ? 1 : 0);
        }

        /// <summary>
        /// Rebuilds the row objects from the field list's labels and keys by position, so label i
        /// always pairs with key i.
        /// </summary>
        private void ReloadList(int selectedIndex, bool isShown)
        {
            var rows = new List<SortDialogItem>();
            var labels = m_fields.GetLabels();
            for (var i = 0; i < labels.Count; i++)
                rows.Add(new SortDialogItem { Label = labels[i], Key = m_fields.GetKey(i) });
            // The expander row has no Key, so OnRowClick never takes it as a field selection.
            if (m_fields.HasShowAll)
                rows.Add(new SortDialogItem { Label = Localization.Get("ActivityFilter.ShowAllFields"), IsShowAll = true });
            m_listView.DataSource = rows;

            // A negative index (no selection or key not shown) leaves the list unselected.
            if (selectedIndex < 0)
                return;

            if (isShown)
            {
                m_listView.SetSelectedIndex(selectedIndex, true);
            }
            else
            {
                // WORKAROUND: even when loaded - it's still not realized for ListView.SetSelectedIndex (scrollviewer is not loaded and RenderSize is 0)
                m_form.InvokeOnUIThread(_ =>
                {
                    // The form may have closed or been disposed before the delayed call runs.
                    if (!IsDisposed && m_listView != null)
                        m_listView.SetSelectedIndex(selectedIndex, true);
                }, null, 100);
            }
        }

        private void ShowAllFields()
        {
            // The list is already on screen by now, so the selection can be set straight away.
            ReloadList(m_fields.ShowAll(), true);
        }
    }
}

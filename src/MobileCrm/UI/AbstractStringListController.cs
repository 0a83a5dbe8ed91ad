/*
 * Backs a pick list of string options shown in an IListView, keeping the chosen values in the
 * abstract SelectedItems string that subclasses store. Load with true hooks the row-click handler,
 * installs a row template (with a check-image column in multi-select formats) and binds the rows
 * built by LoadDataSource; Load with false unhooks the handler and clears the data source. In
 * multi-select formats SelectedItems holds values joined by semicolons, which GetItemValue splits
 * back into a list, and row clicks and AddSelectionToItem rewrite that string. Subclasses supply
 * options through GetOptions and may override SetSingleSelection.
 */
using MobileCrm.Data;
using Renvaren.UI;
using System.Collections.Generic;
using System.Linq;
using System;
using System.ComponentModel;
using ListCellStyle = Renvaren.UI.ListCellStyle;

namespace MobileCrm.UI
{
    public abstract class AbstractStringListController
    {
        /// <summary>
        /// When true, LoadDataSource sorts rows by label, ignoring case; the constructor sets it to
        /// the inverse of the Salesforce connection setting, so connected sessions keep option
        /// order with extra values appended.
        /// </summary>
        public bool SortDataSource;

        /// <summary>
        /// Row item bound to the list; IsSelected decides which check image SelectedImage returns.
        /// </summary>
        public class StringListItem : INotifyPropertyChanged
        {
            bool m_isSelected;

            public StringListItem(string label, string value)
            {
                this.Value = value;
                this.Label = label;
            }

            public string Value { get; set; }

            public string Label { get; set; }

            public string SelectedImage
            {
                get
                {
                    return m_isSelected ? "Controls.SelectMark.png" : "Controls.CheckMarkEmpty.png";
                }
            }

            public bool IsSelected
            {
                get
                {
                    return m_isSelected;
                }
                set
                {
                    // Notifies only on a real change, and only for SelectedImage, the property the
                    // multi-select template binds to by name.
                    if (m_isSelected != value)
                    {
                        m_isSelected = value;
                        OnPropertyChanged("SelectedImage");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            void OnPropertyChanged(String propertyName)
            {
                // Copying the handler to a local avoids a race if the last subscriber detaches
                // between the null check and the call.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Row template text read by ListTemplateManager.Deserialize; the multi-select variant adds
        /// an image field bound to SelectedImage in front of the label.
        /// </summary>
        const string TemplateConfig = "V1\r\nT;;320;48;320;48\r\nS;Label;0;primary_vert_center;4;4;310;40;13\r\n";
        const string MultiTemplateConfig = "V1\r\nT;;320;48;320;48\r\nI;SelectedImage;0;ImageCellStyle;0;0;32;48;5\r\nS;Label;0;primary_vert_center;48;4;260;40;13\r\n";
        private CrmDisplayFormat m_format;
        public CrmDisplayFormat DisplayFormat => m_format;

        /// <summary>
        /// Free-input formats accept typed text that is not among the options.
        /// </summary>
        protected bool IsMultiSelect { get { return m_format == CrmDisplayFormat.MultiSelect || m_format == CrmDisplayFormat.MultiSelectWithFreeInput; } }
        bool IsFreeInput { get { return m_format == CrmDisplayFormat.SingleSelectWithFreeInput || m_format == CrmDisplayFormat.MultiSelectWithFreeInput; } }


        public AbstractStringListController(CrmDisplayFormat format)
        {
            this.m_format = format;
            this.SortDataSource = !Configuration.Instance.Settings.IsConnectedToSalesforce;
        }

        /// <summary>
        /// Semicolon-joined values in multi-select formats, a single value otherwise; storage is
        /// left to subclasses.
        /// </summary>
        public abstract string SelectedItems { get; set; }

        protected virtual void SetSingleSelection(string itemValue)
        {
            SelectedItems = itemValue;
        }

        /// <summary>
        /// Gets option label associated with value 
        /// </summary>
        /// <returns>Option label. Empty string if the value is null.</returns>
        protected virtual string GetLabelForValue(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Takes the selected row's value or, in free-input formats with no row selected, the typed
        /// text. Multi-select appends it if absent, rewrites SelectedItems and returns true;
        /// single-select calls SetSingleSelection and returns false, as does an empty value.
        /// Example: SelectedItems "a;b", typed "c", no row selected gives "a;b;c".
        /// </summary>
        public bool AddSelectionToItem(IListView listView, global::Renvaren.UI.LinkItemTextChangedArgs e)
        {
            string value = null;

            int selection = listView.SelectedIndex;
            if (selection >= 0)
            {
                var item = listView.GetItemValue(selection) as StringListItem;
                if (item != null)
                    value = item.Value;
            }
            else if (e != null && !String.IsNullOrEmpty(e.Text) && IsFreeInput)
            {
                value = e.Text;
            }

            if (!String.IsNullOrEmpty(value))
            {
                // Typed text is cleared only once a value is taken, so rejected input stays in
                // place.
                if (e != null)
                    e.Text = string.Empty;
                if (IsMultiSelect)
                {
                    var selectedItems = GetItemValue();
                    if (!selectedItems.Contains(value))
                        selectedItems.Add(value);
                    SelectedItems = string.Join(";", selectedItems);

                    return true;
                }
                else
                {
                    SetSingleSelection(value);
                }
            }

            return false;
        }

        public void Load(IListView listView, bool load)
        {
            RegisterEvents(listView, load);
            if (load)
                LoadData(listView, null);
            else
                ClearData(listView);
        }

        void RegisterEvents(IListView listView, bool register)
        {
            if (register)
            {
                LoadTemplates(listView);
                listView.RowClick += new EventHandler(listView_RowClick);
            }
            else
            {
                // A new delegate for the same method and instance removes the one added at
                // registration, because delegates compare by target and method.
                listView.RowClick -= new EventHandler(listView_RowClick);
            }
        }


        void listView_RowClick(object sender, EventArgs e)
        {
            IListView listView = (IListView)sender;
            if (IsMultiSelect)
            {
                StringListItem item = (StringListItem)listView.GetItemValue(listView.SelectedIndex);
                // Toggles the row, then updates the stored list only when it disagrees, so a value
                // already stored is not added twice.
                item.IsSelected = !item.IsSelected;
                string value = item.Value;
                var storedValues = GetItemValue();
                if (item.IsSelected != storedValues.Contains(value))
                {
                    if (item.IsSelected)
                        storedValues.Add(value);
                    else
                        storedValues.Remove(value);
                    SelectedItems = string.Join(";", storedValues);
                }
            }
            else
            {
                // Passing no text means only the clicked row's value is applied.
                AddSelectionToItem(listView, null);
            }
        }

        void LoadTemplates(IListView listView)
        {
            var styles = ControllerFactory.Instance.ListStyles;
            const string defaultVTcentered = "primary_vert_center";
            // The vertically centred style named in the templates is created once, cloned from the
            // shared "primary" style and added to the factory's shared style table.
            if (!styles.ContainsKey(defaultVTcentered))
            {
                var vstyle = styles["primary"].Clone();
                vstyle.Name = defaultVTcentered;
                vstyle.VerticalAlignment = Renvaren.UI.ContentAlignment.Center;
                styles.Add(vstyle.Name, vstyle);
            }

            string config = IsMultiSelect ? MultiTemplateConfig : TemplateConfig;
            var templates = new List<global::MobileCrm.UI.ListTemplateManager.RowInfo>();
            using (var stream = new System.IO.StringReader(config))
            {
                ListTemplateManager.Deserialize(templates, stream, true);
            }

            listView.ClearTemplates();
            string[] args = null;
            // Only the first deserialized row template is applied.
            ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, templates[0], args);
        }

        protected void LoadData(IListView listView, string text)
        {
            listView.DataSource = LoadDataSource(text);
        }

        void ClearData(IListView listView)
        {
            listView.DataSource = null;
        }

        protected virtual KeyValuePair<string, string>[] GetOptions()
        {
            return new KeyValuePair<string, string>[0];
        }

        /// <summary>
        /// Builds rows from GetOptions, filtered by case-insensitive label prefix when searchText
        /// is given. In multi-select, each stored value matching an option is removed from the set
        /// as that row is marked selected; the leftovers, such as free input, are appended as
        /// selected rows labelled with the value itself. Example: stored {x, q} with an option
        /// valued x gives a selected x row, then a row "q".
        /// </summary>
        List<StringListItem> LoadDataSource(string searchText)
        {
            List<StringListItem> source = new List<StringListItem>();

            HashSet<string> itemValues = null;

            if (IsMultiSelect)
            {
                itemValues = new HashSet<string>(GetItemValue());
            }

            foreach (var o in GetOptions())
            {
                var optionValue = o.Key;
                var optionLabel = o.Value;
                var value = DecodeOptionValue(optionValue);

                // Remove both tests and consumes, so a stored value marks only the first option
                // carrying it, even when that option is filtered out.
                bool selected = (itemValues != null && itemValues.Remove(value));
                // During a search, options with a null or empty label are left out.
                if (String.IsNullOrEmpty(searchText) || (!String.IsNullOrEmpty(optionLabel) && optionLabel.StartsWith(searchText, StringComparison.OrdinalIgnoreCase)))
                {
                    source.Add(new StringListItem(optionLabel, value) { IsSelected = selected });
                }
            }

            if (itemValues != null)
            {
                foreach (var text in itemValues)
                {
                    if (String.IsNullOrEmpty(searchText) || text.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                    {
                        source.Add(new StringListItem(text, text) { IsSelected = true });
                    }
                }
            }

            if (SortDataSource)
            {
                source.Sort(delegate(StringListItem a, StringListItem b)
                {
                    return String.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                });
            }

            return source;
        }

        string DecodeOptionValue(string value)
        {
            // Undoes the escapes for '=' and '%'; replacing "%25" last means "%253D" becomes "%3D"
            // rather than "=".
            return value.Replace("%3D", "=").Replace("%25", "%");
        }


        protected List<string> GetItemValue()
        {
            // A null SelectedItems gives an empty list; empty parts from leading, trailing or
            // doubled semicolons are dropped, so "a;;b;" yields [a, b], while duplicates are kept.
            var joined = SelectedItems ?? "";
            return joined.Split(';').Where(x => !String.IsNullOrEmpty(x)).ToList();
        }

    }
}

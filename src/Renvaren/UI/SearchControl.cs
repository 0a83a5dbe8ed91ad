using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renvaren.UI
{
    /// <summary>
    /// FilterItem implements all the properties necessary for <see cref="SearchControl"/> item. Any number of values can be specified for every <see cref="SearchControl"/> item.
    /// </summary>
    public class FilterItem
    {
        private List<KeyValuePair<string, object>> m_values;
        private List<int> m_selectedItems;

		/// <summary>
		/// Device-specific name of an item should correspond to <c>Filter.Name</c> in design file.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Label displayed on display (depends upon the <c>Filter.Appearance</c> value in design file).
		/// </summary>
		public string Label { get; set; }
        /// <summary>
        /// The index of the selected item in the <see cref="Values"/> list.
        /// </summary>
        public int SelectedIndex { get; set; }
        /// <summary>
        /// Stores last scroll position of <see cref="IItemFilter"/>/<see cref="IListEditBox"/> and jumping by one item in <see cref="IListComboBox"/>.
        /// </summary>
        public int ScrollPos { get; set; }

        /// <summary>
        /// Should be called after any change of this FilterItem.
        /// </summary>
        public event EventHandler Changed;


        /// <summary>
        /// Fires the <see cref="Changed"/> event.
        /// </summary>
        public void OnChanged()
        { 
            if(Changed != null)
                Changed(this,EventArgs.Empty);
        }

        /// <summary>
        /// Returns (or sets) selected text from <see cref="Values"/> according to <see cref="SelectedIndex"/>.
        /// </summary>
        public string SelectedText
        {
            get
            {
                if (IsMultiSelect)
                {
					// Multi-select text joins the selected keys with ", " in the order of Values,
					// not in selection order. Indexes outside Values are skipped.
					List<int> items = this.m_selectedItems;
					if (items == null || items.Count <= 0)
					{
						return String.Empty;
					}
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < Values.Count; i++)
					{
						if (items.Contains(i))
						{
							if (sb.Length > 0) sb.Append(", ");
							sb.Append(Values[i].Key);
						}
					}
					return sb.ToString();
                }
                // An out-of-range index or null Values gives an empty key and a null value instead
                // of throwing.
                return Selection.Key;
            }
            set { this.SetSelection(value, false); }
        }

        /// <summary>
        /// Returns (or sets) value of selected item from <see cref="Values"/> according to <see cref="SelectedIndex"/>.
        /// </summary>
        public object SelectedValue
        {
            get{ return Selection.Value;}
            set{ this.SetSelection(value, true);}
        }
        private KeyValuePair<string, object> Selection
        {
            get
            {
                int curindex = this.SelectedIndex;

                if (Values != null && curindex >= 0 && curindex < Values.Count)
                    return Values[curindex];

                return new KeyValuePair<string, object>(string.Empty, null);
            }
        }

        [JSBridgeInvoke(true)]
        public void SetSelection(object value, bool byValue)
        {
            // Only the first match wins. When nothing matches, SelectedIndex is left unchanged and
            // the Changed event is not raised.
            if (Values != null)
            {
                string key = value as string;
                IList<KeyValuePair<string, object>> options = Values;

                for (int i = 0; i < options.Count; i++)
                {
                    // Matching by key uses the value cast to string, so a non-string value never
                    // matches any key.
                    if ((byValue && object.Equals(options[i].Value, value))
                        || (!byValue && options[i].Key == key))
                    {
                        this.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Values stored in <see cref="IListComboBox"/>, text transform in <see cref="IItemFilter"/>/<see cref="IListEditBox"/> and items in <see cref="IListItemList"/>. 
        /// Values are of type <c>KeyValuePair</c>. Key is a string which can be a custom text. It can also be a translated using <c>RUIFormat</c> string containing a translation
        /// key (when design file Filter.Translation is set to true). Value contains additional information of any type (not necessarily text).
        /// </summary>
        public List<KeyValuePair<string, object>> Values
        {
            get { return m_values; }
            set 
            { 
                m_values = value;
                // Replacing Values resets the selection to the first item and clears the
                // multi-selection, even when the new list is empty.
                SelectedIndex = 0; // default selected index is always the first item! 
                m_selectedItems = null;
            }
        }


        /// <summary>
        /// True when multi select<see cref="IListComboBox"/> is used.
        /// </summary>
        public bool IsMultiSelect { get; set; }

        /// <summary>
        /// List of selected rows
        /// </summary>
        public List<int> SelectedItems
        {
            get
            {
                // The list is created lazily on first read and discarded whenever Values is
                // reassigned.
                return m_selectedItems ?? (m_selectedItems = new List<int>());
            }
        }

        /// <summary>
        /// Function that converts filter values to <c>query</c> or any other format.
        /// </summary>
        /// <remarks>
        /// If this function is set to <c>null</c>, value of the filter is used.
        /// </remarks>
        public Func<FilterItem, string, string> Serialize { get; set; }

        /// <summary>
        /// Add filter option
        /// </summary>
        /// <param name="label">filter option label</param>
        /// <param name="value">filter option value</param>
        public void AddOption(string label, object value)
        {
            // Throws NullReferenceException when Values was set to null.
            m_values.Add(new KeyValuePair<string, object>(label, value));
        }

        /// <summary>
        /// Add more filter options
        /// </summary>
        /// <param name="optionPairs">filter option pairs (label, value)</param>
        public void AddOptions(params object[] optionPairs)
        {
            if (optionPairs == null)
            {
                throw new ArgumentNullException("optionsPairs");
            }
            if (optionPairs.Length % 2 != 0)
            {
                throw new ArgumentException("Count must be even.", "optionPairs");
            }
            int i = 0;
            while (i < optionPairs.Length)
            {
                // Pairs are taken as label then value; a non-string label throws
                // InvalidCastException.
                string label = (string) optionPairs[i++];
                object value = optionPairs[i++];
                AddOption(label, value);
            }
        }

		/// <summary>
		/// Constructor
		/// </summary>
		public FilterItem(string name, string label, List<KeyValuePair<string, object>> values)
		{
			this.Name = name;
			this.Label = label;
			this.Values = values;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public FilterItem(string name, string label) : this(name, label, new List<KeyValuePair<string, object>>())
		{
		}
    }

    /// <summary>
    /// FilterGroup implements all the properties necessary for <see cref="IFilterGroup.Filters"/> item. Any number of FilterItems can be specified on single FilterGroup object.
    /// </summary>
    public class FilterGroup
    {
		/// <summary>
		/// Constructor
		/// </summary>
		public FilterGroup()
		{
			this.Filters = new List<FilterItem>();
		}
        /// <summary>
        /// Array of <see cref="FilterItem"/> objects.
        /// </summary>
        public List<FilterItem> Filters { get; private set; }

        /// <summary>
        /// Returned <see cref="FilterItem"/> specified by zero-based <c>index</c>.
        /// </summary>
		public FilterItem this[int index]
		{
			get { return this.Filters[index]; }
		}
        /// <summary>
        /// Returns <see cref="FilterItem"/> specified by <c>name</c>.
        /// </summary>
		public FilterItem this[string name]
		{
			[JSBridgeInvoke(true)]
			get { return this.Filters.First(f => f.Name == name); }
		}

		/// <summary>
		/// Tries to retrieve filter with a specified name
		/// </summary>
		/// <returns><see langword="true"/> on success</returns>
		public bool TryGetValue(string name, out FilterItem filter)
		{
			filter = this.Filters.FirstOrDefault(f => f.Name == name);
			return filter != null;
		}

        /// <summary>
        /// Set filter default value
        /// </summary>
        /// <param name="defaults">dictionary of [filter name, filter value]</param>
        /// <param name="byValue">set by value</param>
        public void SetFilterValues(Dictionary<string, object> defaults, bool byValue)
        {
            foreach (FilterItem filter in Filters)
            {
                object value;
                // Filters missing from the dictionary keep their selection. A null filter name
                // makes TryGetValue throw.
                if (defaults.TryGetValue(filter.Name, out value))
                {
                    filter.SetSelection(value, byValue);
                }
            }
        }
    }
}

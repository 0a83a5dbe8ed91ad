/*
 * Connects a dropdown editor to a list of items, showing each item's display text and storing its
 * value, both read by reflection through DisplayMember and ValueMember. Setting ListDataSource
 * raises the item-source change. Opening the dropdown binds the full list, hooks row clicks and
 * preselects the row that matches Value. Typing in the editor filters the rows, and keystrokes in
 * the open list jump to a row by prefix. Picking a row assigns Value, which refreshes the content
 * and segment selection, while the nested handler formats values through GetFormattedValue.
 * m_menuSearchItems holds whichever rows the list currently shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Data;
using Renvaren.Controls;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRTPoint = Windows.Foundation.Point;
using WinRTRect = Windows.Foundation.Rect;
using WinRTMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode;

namespace Renvaren.UI.WindowsRT
{
	internal class DetailItemComboBox : DetailItemDropdownBase, IDetailItemComboBox
	{
		string _displayMember;
		string _valueMember;
		IList _listDataSource;

		public DetailItemComboBox()
		{
			// The handler is created in the constructor so the base class can ask it to format
			// values, which sends the call back to GetFormattedValue.
			Handler = new ComboBoxHandler(this);
		}

		#region IDetailItemComboBox

		public string DisplayMember { 
			get { return _displayMember; }
			set { 
				if (_displayMember != value) 
				{ 
					_displayMember = value; 
				} 
			} 
		}

		public string ValueMember { 
			get { return _valueMember; }
			set { 
				if (_valueMember != value) 
				{ 
					_valueMember = value; 
				} 
			} 
		}

		public object ListDataSource { 
			get { return _listDataSource; }
			set { 
				if (_listDataSource != value) 
				{ 
					// A source that is not an IList is stored as null, so it acts like no source,
					// yet OnItemSourceChanged still runs with that null.
					_listDataSource = value as IList;
					OnItemSourceChanged(_listDataSource);
				} 
			} 
		}
		#endregion

		#region UI Actions
		void ListView_RowClick(object sender, EventArgs e)
		{
			var list = PopupList;
			// A SelectedIndex of -1 means no row is selected, so the click is ignored.
			if (list != null && list.SelectedIndex >= 0)
			{
				SelectAndApplyItem(list, list.SelectedIndex);
			}
		}
		
		void SelectAndApplyItem(RenvarenListView list, int index)
		{
			list.SelectedIndex = index;
			object val = list.GetItemValue(index);
			if (val != null)
			{
				// Assigning Value runs OnValueChanged. A row whose value is null leaves Value as
				// it was, but the dropdown still closes.
				Value = GetValueFromItem(val);
			}
			CloseDropDown();
		}

		protected override void OnDropdownPopupOpened(object sender, PopupOpenedEventArgs e)
		{
			base.OnDropdownPopupOpened(sender, e);
			if (e.IsOpen && PopupList != null)
			{
				var list = PopupList.AdvancedList;
				if (list != null)
				{
					// Removing the handler before adding it keeps one subscription, however often
					// the popup opens.
					list.KeyDown -= new KeyEventHandler(Box_KeyUp);
					list.KeyDown += new KeyEventHandler(Box_KeyUp);
				}
			}
		}

		// Instance variables for incremental search
		string m_menuSearchText;
		/// <summary>
		/// TickCount of the last keystroke, in milliseconds. Zero means no search is in progress,
		/// which CloseDropDown restores.
		/// </summary>
		int m_menuSearchDate;
		IList m_menuSearchItems;

		// Keyup event
		// Process incremental search after alphanumeric keystroke
		void Box_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			int tick = Environment.TickCount;

			// Reset the search text
			if (m_menuSearchDate == 0 || tick - m_menuSearchDate > 1000) 
            {
				m_menuSearchText = string.Empty; 
			}

			// Determine the character
			int c = 0;
			var key = e.Key;
			if (key >= Windows.System.VirtualKey.A && key <= Windows.System.VirtualKey.Z)
            {
				// Letters map to lowercase characters: C is two keys past A, so 97 + 2 gives 'c'.
				// Digits map to '0' to '9' the same way.
				c = 97 + (ushort) (key - Windows.System.VirtualKey.A);
			}
			else if (key >= Windows.System.VirtualKey.Number0 && key <= Windows.System.VirtualKey.Number9)
            {
				c = 48 + (ushort) (key - Windows.System.VirtualKey.Number0);
			}
			else if(key == Windows.System.VirtualKey.Space)
            {
				c = 32;
			}


			// If Alphanumeric add to search criteria
			if (c != 0)
			{
				m_menuSearchText += (char) c;
				// Only keys that add a character are marked handled, so other keys still reach the
				// list.
				e.Handled = true;
			}

			// Proccess search if criteria
			if (!String.IsNullOrEmpty(m_menuSearchText))
			{
				int index = 0;
				// search first column
				var items = m_menuSearchItems;
				if (PopupList != null && items != null)
				{
					// The scan runs over the rows the list shows, so i lines up with PopupList
					// indices even while a filter is active. The first display text that starts
					// with the typed prefix, ignoring case, wins.
					for (int i = 0; i < items.Count; i++)
					{
						object item = items[i];
                        // Get display text. Note: The "value" member would also be an option here.
                        string col = GetDisplayFromItem(item) ?? string.Empty;

						if (!String.IsNullOrEmpty(col) &&
							col.StartsWith(m_menuSearchText, StringComparison.CurrentCultureIgnoreCase))
						{
							// select row if there is a match
							PopupList.SelectedIndex = i;
							break;
						}
						index += 1;
					}
				}
			}
			// The time is recorded for every key, including keys that add no character, so any key
			// press extends the window.
			m_menuSearchDate = tick;
		}

		protected override void OnSegmentSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SegmentControl segmentControl = (SegmentControl)sender;			
			// The first selected segment becomes Value; an empty selection gives null.
			Value = segmentControl.SelectedValues.FirstOrDefault();
		}

		protected override void ButtonControl_Click(object sender, RoutedEventArgs e)
		{
			// Clicking the button while the dropdown is open closes it instead of reopening it.
			if (IsDropdownOpened)
			{
				CloseDropDown();
				return;
			}

			HandleNonLinkClick(toggle: false, openListOnly: false);
		}

		protected override void HandleNonLinkClick(bool toggle, bool openListOnly = false)
		{
			base.HandleNonLinkClick(toggle, openListOnly);
		}

		protected override void OnValueChanged(object oldValue, object newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			UpdateContent();
			UpdateSegmentSelection(newValue);
		}
		#endregion

		#region Display and value method
		/// <summary>
		/// Strings compare ordinally, ignoring case. Two IConvertible values compare as doubles
		/// within 1e-7, so int 10 matches 10.0 and "10" matches 10. If the conversion throws, as
		/// with "abc" and 5, the code falls back to Equals.
		/// </summary>
		bool CompareValues(object value1, object value2)
		{
			if (value1 == null && value2 == null)
			{
				return true;
			}

			if (value1 == null || value2 == null)
			{
				return false;
			}

			var s1 = value1 as string;
			if (s1 != null)
			{
				var s2 = value2 as string;
				if (s2 != null)
				{
					return s1.Equals(s2, StringComparison.OrdinalIgnoreCase);
				}
			}

			// Try to convert numbers to double if both are IConvertible (which covers int, double, float, decimal)
			// This fixes the issue where (object)10 == (object)10.0 is false
			if (value1 is IConvertible && value2 is IConvertible)
			{
				try
				{
					double d1 = Convert.ToDouble(value1);
					double d2 = Convert.ToDouble(value2);
					return Math.Abs(d1 - d2) < 0.0000001;
				}
				catch
				{
					// Fallback if conversion fails unexpectedly
				}
			}

			return value1.Equals(value2);
		}

		string GetFormattedValue(object value)
		{
			// A null value shows the display text of the first item whose value is null, which
			// lets the list label an empty choice; with no such item the text is empty.
			if (value == null && _listDataSource != null)
			{
				// Fallback to null key in lookup if display not found
				foreach (var item in _listDataSource)
				{
					if (GetValueFromItem(item) == null)
					{
						return GetDisplayFromItem(item) ?? string.Empty;
					}
				}
				return string.Empty;
			}

			if (value == null)
			{
				return string.Empty;
			}

			if (_listDataSource != null)
			{
				foreach (var item in _listDataSource)
				{
					object val = GetValueFromItem(item);
					if(CompareValues(val, value))
					{
						return GetDisplayFromItem(item) ?? string.Empty;
					}
				}
			}

			// A value that matches no item is shown through its own ToString.
			return value.ToString();
		}

		string GetDisplayFromItem(object item)
		{
			if (item == null) return null;

			// Strings display themselves. Otherwise the named property is read. A missing property
			// or a throwing getter falls back to ToString, and a null property value returns null.
			if (!string.IsNullOrEmpty(_displayMember) && !(item is string))
			{
				try
				{
					var prop = item.GetType().GetProperty(_displayMember);
					if (prop != null)
					{
						return prop.GetValue(item)?.ToString(); 
					}
				}
				catch (Exception) { }
			}
			return item.ToString();
		}

		object GetValueFromItem(object item)
		{
			if (item == null) return null;

			// Works like GetDisplayFromItem, but a missing property yields the item itself as its
			// value.
			if (!string.IsNullOrEmpty(_valueMember) && !(item is string))
			{
				try
				{
					var prop = item.GetType().GetProperty(_valueMember);
					if (prop != null)
					{
						return prop.GetValue(item);
					}
				}
				catch (Exception) { }
			}
			return item;
		}
		#endregion

		#region Helper methods
		protected override void UpdateEditorControl()
		{
			var items = _listDataSource;
			UpdateEditorControlBase(items, ItemStyle, IsMultiselect, true);
		}

		
		protected override void OnEditorTextChanged(string text, bool enterPressed)
		{
			var list = PopupList;
			if (list != null)
			{
				var items = _listDataSource;
				if (items != null)
				{
					List<object> filtered = new List<object>();
					foreach(var item in items)
					{
						string display = GetDisplayFromItem(item) ?? string.Empty;
						// Items with empty display text are always kept. Other items are kept when
						// the text appears anywhere in their display text, ignoring case: "an"
						// keeps "Banana" and "Andes". An empty text keeps every item, because
						// IndexOf returns 0.
						if((string.IsNullOrEmpty(display)) || display?.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) != -1)
						{
							filtered.Add(item);
						}
					}
					
					list.DataSource = filtered;
					// Incremental search then scans the filtered rows, so its indices match the
					// list.
					m_menuSearchItems = filtered;
					// Enter selects the row when it is the only one left.
					if (enterPressed && filtered.Count == 1)
					{
						SelectAndApplyItem(list, 0);
					}
				}
			}
		}

		protected override void OpenDropDown()
		{
			base.OpenDropDown();
			var list = PopupList;
			if (list != null)
			{
				// Opening restores the full, unfiltered list for both display and search.
				list.DataSource = _listDataSource;
				m_menuSearchItems = _listDataSource;
				list.RowClick += new EventHandler(ListView_RowClick);
				
				// Select current value
				if (Value != null && _listDataSource != null)
				{
					for (int i = 0; i < _listDataSource.Count; i++)
					{
						var item = _listDataSource[i];
						if (CompareValues(GetValueFromItem(item), Value))
						{
							list.SelectedIndex = i;
							break;
						}
					}
				}
			}
		}

		protected override void CloseDropDown()
		{
			base.CloseDropDown();
			// Reset search state
			m_menuSearchText = string.Empty;
			m_menuSearchDate = 0;
		}

		protected override bool AllowBubbleRemove
		{
			get { return false; }
		}
		#endregion

		#region IDetailViewItemDelegate
		/// <summary>
		/// Reports no link clicks, single selection and no reference; clicks do nothing here, and
		/// formatting goes to the parent.
		/// </summary>
		class ComboBoxHandler : IDetailViewItemDelegate, IDetailViewItemDelegate4
		{
			public ComboBoxHandler(DetailItemComboBox parent)
			{
				Parent = parent;
			}

			public DetailItemComboBox Parent { get; private set; }

			public bool AllowLinkClick { get { return false; } }
			public bool IsMultiselect { get { return false; } }
			public bool IsReference { get { return false; } }

			public string FormatValue(object value)
			{
				return Parent.GetFormattedValue(value);
			}

			public void OnClick(object value, bool textClick)
			{

			}
		}
		#endregion
	}
}

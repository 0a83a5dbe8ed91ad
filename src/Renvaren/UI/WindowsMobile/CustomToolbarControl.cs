/*
 * Lays out a row of tab-like items, giving each an equal share of the width. When more items are
 * visible than fit at a scaled default width, an overflow "More" item takes the last slot.
 * Inserting an item, resizing, or an item's visibility change reruns UpdateLayout, which places
 * the items, records in _moreIndex where the overflow begins and positions the More item.
 * Selection is one item reference: SetSelectedItem switches the IsSelected flags, relabels More
 * when the selection is in the overflow and raises SelectionChanged. Tapping More lists the
 * overflow items in the hosting form's message box.
 */
using Renvaren.Controls.OutlookControls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Renvaren.UI.WindowsMobile
{
	class CustomToolbarControl : Control
	{
		/// <summary>
		/// Minimum width of one item; the control's width divided by this caps how many items fit
		/// before overflow.
		/// </summary>
		private int _defaultItemWidth = BaseForm.ScaleCoord(64);
		private CustomToolbarItem _moreItem;
		private int _moreIndex;
		/// <summary>
		/// Inline-icon flag of the most recently inserted item, copied to the More item when it is
		/// first created.
		/// </summary>
		private bool m_isIconInline;

		public CustomToolbarControl()
		{
			Items = new List<CustomToolbarItem>();
			GetForeColor = GetForeColorDefault;
			TabStop = false;
		}

		public Func<bool, Color> GetForeColor { get; set; }
		private static Color GetForeColorDefault(bool sel)
		{
			return sel ? Platform.AppStyle.TabSelForeground : Platform.AppStyle.TabForeground;
		}

		public void InsertItem(int index, string imgName, string label, bool isIconInline = false)
		{
			CustomToolbarItem item = new CustomToolbarItem(imgName, label, GetForeColor) { IsIconInline = isIconInline };
			m_isIconInline = isIconInline;
			item.Click += Item_Click;
			item.IsVisibleChanged += Item_IsVisibleChanged;

			Items.Insert(index, item);
			Controls.Add(item);

			// The first item inserted is selected at once, so the toolbar has a selection from its
			// first item on.
			if (Items.Count == 1)
				SetSelectedItem(item);

			UpdateLayout();
			Invalidate();
		}

		private void Item_IsVisibleChanged(object sender, EventArgs e)
		{
			UpdateLayout();
		}

		private void Item_Click(object sender, EventArgs e)
		{
			int index = Items.IndexOf((CustomToolbarItem)sender);
			if (index >= 0)
				SelectedIndex = index;
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			UpdateLayout();
		}

		int LogicalVisibleCount
		{
			get
			{
				int count = 0;
				foreach (var item in Items) {
					if (item.IsVisible)
						count++;
				}
				return count;
			}
		}

		private void UpdateLayout()
		{
			int visibleCount = LogicalVisibleCount;
			int width = Width;
			bool hasMore = false;

			// Example: width 320 and item width 64 give 5 slots, so 7 visible items become 4 items
			// plus More in the fifth slot.
			int maxVisibleCount = width / _defaultItemWidth;
			if (visibleCount > maxVisibleCount)
			{
				if (_moreItem == null)
				{
					_moreItem = new CustomToolbarItem(ViewExtensions.MakeImagePath("Tabs", "More"), MoreLabel, GetForeColor);
					_moreItem.IsIconInline = m_isIconInline;
					_moreItem.Click += OnMoreClick;
					Controls.Add(_moreItem);
				}
				_moreItem.Visible = true;
				visibleCount = maxVisibleCount;
				hasMore = true;
			}
			else
			{
				if (_moreItem != null)
					_moreItem.Visible = false;
				hasMore = false;
			}
			if (visibleCount <= 0)
				return;

			int height = Height;
			// The remainder of the integer division is split as a margin to center the row; e.g.
			// width 301 and 3 items give 100 each and x = 0.
			int itemWidth = Width / visibleCount;
			int x = (width - itemWidth * visibleCount) / 2;
			int delta = itemWidth;

			// In right-to-left layouts the row starts at the right edge and steps leftward.
			if (Renvaren.UI.Platform.IsRightToLeft)
			{
				delta = -delta;
				x = Width - x - itemWidth;
			}

			// One slot is held back for More, so one fewer real item is placed.
			if (hasMore)
				visibleCount--;
			int tabIndex = 1;
			_moreIndex = -1;

			// Items whose IsVisible is false take no slot. Once the slots run out, every later
			// item is hidden and the first such index becomes _moreIndex.
			for (int i = 0; i < Items.Count; i++)
			{
				CustomToolbarItem item = Items[i];
				if (visibleCount > 0)
        {
          if (item.IsVisible)
          {
            Rectangle bounds = new Rectangle(x, 0, itemWidth, height);
            item.Bounds = bounds;
            item.TabIndex = tabIndex++;
            x += delta;
            visibleCount--;
          }
          item.Visible = item.IsVisible;
        }
				else
				{
					if (_moreIndex < 0)
						_moreIndex = i;
					item.Visible = false;
				}
			}
			if (hasMore)
			{
				_moreItem.TabIndex = tabIndex;
				_moreItem.Bounds = new Rectangle(x, 0, itemWidth, height);
				UpdateMoreSelection();
			}
		}

		private void OnMoreClick(object sender, EventArgs e)
		{
			// find the form that hosts this toolbar
			BaseForm form = null;
			for (Control parent = Parent; parent != null; parent = parent.Parent)
			{
				form = parent as BaseForm;
				if (form != null)
					break;
			}

			// The overflow items are those from _moreIndex on whose IsVisible is set; the chosen
			// index in the box maps back into that same array.
			if (form != null && _moreIndex >= 0 && _moreIndex < Items.Count)
			{
				var items = Items.Skip(_moreIndex).Where(x => x.IsVisible).ToArray();
				var names = items.Select(x => x.Label).ToArray();
				form.MessageBox(index => SetSelectedItem(items[index]), MoreLabel, false, Platform.GetLocalizedString("Cmd.Cancel"), names);
			}
		}

		private static string MoreLabel
		{
			get { return Platform.GetLocalizedString("Buttons.More"); }
		}

		private void UpdateMoreSelection()
		{
			if (_moreItem != null && _moreItem.Visible)
			{
				// The selection counts as overflow when its index is at or past _moreIndex, and
				// More then shows that item's label; no selection (-1) never counts.
				bool isMoreSelected = SelectedIndex >= _moreIndex;
				_moreItem.IsSelected = isMoreSelected;
				_moreItem.Label = isMoreSelected ? m_selectedItem.Label : MoreLabel;
			}
		}

		#region Properties
		public List<CustomToolbarItem> Items { get; private set; }

		public int SelectedIndex
		{
			get { return (m_selectedItem == null) ? -1 : Items.IndexOf(m_selectedItem); }
			set
			{
				CustomToolbarItem newSel = null;
				// Out-of-range values, including -1, clear the selection.
				if (value >= 0 && value < Items.Count)
					newSel = Items[value];

				SetSelectedItem(newSel);
			}
		}

		CustomToolbarItem m_selectedItem;

		private void SetSelectedItem(CustomToolbarItem newSel)
		{
			// Choosing the already selected item changes nothing and raises no event.
			if (newSel != m_selectedItem)
			{
				if (m_selectedItem != null)
					m_selectedItem.IsSelected = false;
				m_selectedItem = newSel;
				if (m_selectedItem != null)
					m_selectedItem.IsSelected = true;

				UpdateMoreSelection();
				OnSelectionChanged();
			}
		}

		#endregion

		#region Events
		public event EventHandler SelectionChanged;
		private void OnSelectionChanged()
		{
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
		}
		#endregion
	}
}

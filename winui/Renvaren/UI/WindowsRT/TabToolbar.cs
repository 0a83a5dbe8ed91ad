/*
 * A Grid-based tab bar keeps its tabs in Items, and every insert, removal, resize or tab
 * visibility change reruns UpdateItemLayout, which rebuilds the columns from scratch. When the
 * visible tabs don't fit in 64-pixel slots, the last column goes to a "More" item, and tapping it
 * lists the overflow tabs in a message box shown by the nearest BaseForm ancestor. Every selection
 * change goes through SetSelectedItem, which raises SelectionChanged. When IsPushButton is false,
 * it then clears the selection again.
 */
#nullable disable
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	public class TabToolbar : Grid
	{
		public TabToolbar()
		{
			this.Items = new List<TabToolbarItem>();
			this.SizeChanged += TabToolbar_SizeChanged;

			this.Background = (SolidColorBrush)Platform.AppStyle.TabBackground;
			this.Height = 55;
			
			// The first row takes all height left over after the auto-sized second row.
			this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			this.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            this.GetForeColor = GetForeColorDefault;

			this.IsPushButton = true;
		}

		/// <summary>
		/// Created on the first overflow and reused by later layouts.
		/// </summary>
		TabToolbarItem _moreItem;
		/// <summary>
		/// Index in Items of the first tab that got no column, or -1 when every tab was placed.
		/// </summary>
		int _moreIndex;
		bool _isMoreVisible;
		TabToolbarItem m_selectedItem;
		int _defaultItemWidth = 64;

        public Func<bool, AppColor<SolidColorBrush>> GetForeColor { get; set; }
        public bool IsIconInline { get; set; }

        private static AppColor<SolidColorBrush> GetForeColorDefault(bool sel)
        {
            return sel ? Platform.AppStyle.TabSelForeground : Platform.AppStyle.TabForeground;
        }
  
		public void InsertItem(int index, string name, string label)
		{
			var item = new TabToolbarItem(name, label, GetForeColor);
            item.isInline = IsIconInline;
			item.Tapped += item_Tapped;
			item.IsVisibleChanged += Item_IsVisibleChanged;
			this.Items.Insert(index, item);
			// Only in push-button mode is the first inserted tab selected automatically.
			if (this.Items.Count == 1 && this.IsPushButton)
				this.SetSelectedItem(item);
			this.UpdateItemLayout();
		}

		public bool IsPushButton { get; set; }

		public void RemoveItem(int index)
		{
			// The selected tab is not cleared here, so if it is removed, SelectedIndex reports -1
			// while the removed tab is still held.
			this.Items.RemoveAt(index);
			this.UpdateItemLayout();
		}

		void TabToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.UpdateItemLayout();
		}

		void item_Tapped(object sender, TappedRoutedEventArgs e)
		{
			var index = this.Items.IndexOf((TabToolbarItem)sender);
			if (index >= 0)
				this.SelectedIndex = index;
		}

		private void Item_IsVisibleChanged(object sender, EventArgs e)
		{
			this.UpdateItemLayout();
		}

		private int LogicalVisibleCount
		{
			get
			{
				int count = 0;
				foreach (var item in Items)
					if (item.IsVisible)
						count++;
				return count;
			}
		}

		private void UpdateItemLayout()
		{
			// Before the control has a size, nothing is laid out; the later SizeChanged event runs
			// the layout again.
			if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
				return;
			var visibleCount = this.LogicalVisibleCount;
			var width = (int)this.ActualWidth;
			this._isMoreVisible = false;
			// For example, a width of 200 gives floor(200/64) = 3 columns; with 5 visible tabs,
			// visibleCount becomes 3 and More is flagged.
			var count = (int) Math.Floor((decimal)width / _defaultItemWidth);
			if (visibleCount > count)
			{
				if (_moreItem == null)
				{
					_moreItem = new TabToolbarItem(ViewExtensions.MakeImagePath("Tabs", "More"), MoreLabel, GetForeColor);
					_moreItem.Tapped += this.OnMoreClick;
				}
				_moreItem.isInline = IsIconInline;
				visibleCount = count;
				_isMoreVisible = true;
			}
			else
				_isMoreVisible = false;

			// All children are dropped, so tabs that get no position below are no longer shown.
			this.Children.Clear();
			this.ColumnDefinitions.Clear();
			if (visibleCount <= 0)
				return;

			for (int i = 0; i < visibleCount; i++)
				this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

			// In right-to-left mode, columns fill from the rightmost one leftward.
			int pos = 0, inc = 1;
			if (Renvaren.UI.Platform.IsRightToLeft)
			{
				pos = visibleCount - 1; inc = -1;
			}
			// One column is held back for More, so in the 3-column example only 2 regular tabs are
			// placed.
			if (_isMoreVisible)
				visibleCount--;

			this._moreIndex = -1;
			for (int i = 0; i < this.Items.Count; i++)
			{
				var item = this.Items[i];
				if (visibleCount > 0)
				{
					if (item.IsVisible)
					{
						visibleCount--;
						item.SetPosition(this, pos);
						pos += inc;
					}
				}
				else if (_moreIndex < 0)
					_moreIndex = i;
			}
			if (_isMoreVisible)
			{
				_moreItem.SetPosition(this, pos);
				pos += inc;
				this.UpdateMoreSelection();
			}
		}

		private void OnMoreClick(object sender, TappedRoutedEventArgs e)
		{
			BaseForm form = null;
			// Walks up the visual tree to the first BaseForm, which hosts the overflow list.
			for (DependencyObject o = this; o != null; o = VisualTreeHelper.GetParent(o))
			{
				form = o as BaseForm;
				if (form != null)
					break;
			}
			if (form != null && _moreIndex >= 0 && _moreIndex < Items.Count)
			{
				// Hidden tabs are skipped, so the index passed to the callback refers to this
				// filtered array and not to Items.
				var items = this.Items.Skip(_moreIndex).Where(x => x.IsVisible).ToArray();
				var labels = items.Select(x => x.Label).ToArray();
				
				form.MessageBox(index =>
				{
					this.SetSelectedItem(items[index]);
				}, TabToolbar.MoreLabel, false, Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel"), labels);
			}
		}

		static string MoreLabel
		{
			get { return Renvaren.UI.Platform.GetLocalizedString("Buttons.More"); }
		}

		private void UpdateMoreSelection()
		{
			if (_moreItem != null && _isMoreVisible)
			{
				// More shows as selected, with the chosen tab's label, when the selection lies
				// past the placed tabs; for example, _moreIndex 2 with SelectedIndex 3.
				var isSel = this.SelectedIndex >= _moreIndex;
				_moreItem.IsSelected = isSel;
				_moreItem.Label = isSel ? m_selectedItem.Label : MoreLabel;
			}
		}

		public List<TabToolbarItem> Items { get; private set; }

		public int SelectedIndex
		{
			// The index is looked up each time, so it stays right after inserts shift positions.
			get { return (m_selectedItem != null) ? this.Items.IndexOf(m_selectedItem) : -1; }
			set
			{
				TabToolbarItem item = null;
				// An out-of-range value, such as -1, clears the selection.
				if (value >= 0 && value < this.Items.Count)
					item = this.Items[value];
				this.SetSelectedItem(item);
			}
		}
		private void SetSelectedItem(TabToolbarItem newSel)
		{
			// Choosing the tab that is already selected raises no event.
			if ((object)newSel != (object)m_selectedItem)
			{

				if (m_selectedItem != null)
					m_selectedItem.IsSelected = false;
				m_selectedItem = newSel;
				if (m_selectedItem != null)
					m_selectedItem.IsSelected = true;
				this.UpdateMoreSelection();
				this.OnSelectionChanged();

				if(!this.IsPushButton && this.m_selectedItem != null)
				{
					//when the tabs are not push buttons we clear the selection after we invoked the events
					this.m_selectedItem.IsSelected = false;
					this.m_selectedItem = null;
				}
			}
		}

		public event EventHandler SelectionChanged;

		private void OnSelectionChanged()
		{
			var evt = this.SelectionChanged;
			if (evt != null)
				evt(this, EventArgs.Empty);
		}

		public void SetTabVisible(int index, bool visible)
		{
			var items = this.Items;
			items[index].IsVisible = visible;
			// The toolbar's own visibility is recomputed only when this change differs from it,
			// and the toolbar stays shown only while more than one tab is visible.
			if(visible != (this.Visibility == Visibility.Visible))
            {
				var itVis = items.Count(item => item.IsVisible);
				this.Visibility = itVis > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
		}

		public int TabCount { get { return this.Items.Count; } }
	}
}

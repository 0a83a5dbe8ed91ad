using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Renvaren.UI.MonoDroid.UltimateList;

namespace Renvaren.UI.MonoDroid.Forms.Tools
{
	public class TabBar : ScrollView
	{
		#region Fields & Properties

		List<TabBarItem> _items;
		TabBarItem _moreItem;
		int _defaultItemWidth;
		TabBarPopup _morePopup;
		Color _backgroundColor;

		public List<TabBarItem> Items
		{
			get
			{
				return _items;
			}
		}

		int _selectedIndex;

		public int SelectedIndex
		{
			get
			{
				return _selectedIndex;
			}
			set
			{
				// Tracks whether the newly selected tab is currently hidden behind More, so More
				// can show as selected instead.
				bool moreItemSelected = false;
				_selectedIndex = value;

				for (int i = 0; i < _items.Count; i++)
				{
					_items[i].Selected = i == value;
					if (_items[i].Selected && _items[i].Visibility == ViewStates.Gone)
					{
						moreItemSelected = true;
					}
				}

				// More only mirrors the selection when it is shown; value must be a valid index
				// into _items or the lookup below throws.
				if (_moreItem != null && _moreItem.Visibility != ViewStates.Gone)
				{
					_moreItem.Selected = moreItemSelected;
					if (_items[value].Visibility == ViewStates.Gone)
					{
						_moreItem.Title = _items[value].Title;
					}
					else
					{
						_moreItem.Title = Platform.GetLocalizedString("Buttons.More");
					}
				}
			}
		}

		public Color ForeColor { get; set; }

		public Color SelectedForeColor { get; set; }

		#endregion

		#region Events

		public event EventHandler ItemSelected;

		#endregion

		public TabBar(Context context) : this(context, false)
		{ }

		public TabBar(Context context, bool vertical) : base(context)
		{
			ScrollEnabled = false;
			HorizontalScrollBarVisible = false;
			VerticalScrollBarVisible = false;
			_defaultItemWidth = Platform.Scale(64);
			_items = new List<TabBarItem>();
			SetBackgroundColor(Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabBackground);
			ForeColor = Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabForeground;
			SelectedForeColor = Design.AppColors.TabSelForeground;
		}

		protected TabBar(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
		{ }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				ClearTabs();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Remembered so items created later (InsertTab, the More tab) get the same background and
		/// a selection shade 5% lighter or darker.
		/// </summary>
		public override void SetBackgroundColor(Color color)
		{
			_backgroundColor = color;
			base.SetBackgroundColor(color);
			var bgcolor = color;
			var selColor = color.LightenOrDarken(0.05f);
			foreach (var item in _items)
			{
				item.SetFocusableBackground(bgcolor, selColor);
			}

			if (_moreItem != null)
			{
				_moreItem.SetFocusableBackground(bgcolor, selColor);
			}
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// This method should not really return the "measured" dimensions of the tab bar but rather return the dimensions of the space surrounding its parent view (recommended minimum dimensions).
			// See remark in the comment in last lines of this method.
			int recommendedWidth = Android.Views.View.MeasureSpec.GetSize(widthMeasureSpec);
			int recommendedHeight = Android.Views.View.MeasureSpec.GetSize(heightMeasureSpec);
			int enabledItemsCount = EnabledItemsCount;
			if (enabledItemsCount > 0)
			{
				recommendedWidth -= (PaddingLeft + PaddingRight);
				recommendedHeight -= (PaddingTop + PaddingBottom);
				// With scrolling the content may be wider than the parent, so it is widened to
				// give every enabled tab its default width and nothing overflows into More.
				if (ScrollEnabled)
				{
					int totalWidth = enabledItemsCount * _defaultItemWidth;
					if (recommendedWidth < totalWidth)
					{
						recommendedWidth = totalWidth;
					}
				}

				// Number of default-width slots that fit; if fewer than the enabled tabs, the
				// overflow goes behind the More tab.
				int maxVisibleItemsCount = Math.Max(1, recommendedWidth / _defaultItemWidth);
				if (enabledItemsCount > maxVisibleItemsCount)
				{
					// The More tab is created lazily on first overflow and added as the last child
					// without forcing a new layout pass, since this runs during measure.
					if (_moreItem == null)
					{
						_moreItem = new TabBarItem(Context, true);
						_moreItem.SetColors(ForeColor, SelectedForeColor);
						_moreItem.TabImage = "More";
						_moreItem.Click += OnMoreClick;
						_moreItem.SetFocusableBackground(_backgroundColor, _backgroundColor.LightenOrDarken(0.05f));
						AddViewInLayout(_moreItem, ChildCount, new LayoutParams(0, 0), true);
					}
					_moreItem.Visibility = ViewStates.Visible;
					enabledItemsCount = maxVisibleItemsCount;
				}
				else if (_moreItem != null)
				{
					_moreItem.Visibility = ViewStates.Gone;
				}

				MeasureSpecMode wSpecMode = Android.Views.View.MeasureSpec.GetMode(widthMeasureSpec);
				int wSpecSize = Android.Views.View.MeasureSpec.GetSize(widthMeasureSpec);

				if (_moreItem != null)
				{
					// The selected tab counts as sitting behind "More" whenever it is not Visible,
					// so the More tab takes its title and highlight; SelectedIndex must be within
					// _items here, so an empty list or a stale index after RemoveTab throws.
					bool moreItemSelected = _items[SelectedIndex].Visibility != ViewStates.Visible;
					_moreItem.Selected = moreItemSelected;
					if (moreItemSelected)
						_moreItem.Title = _items[SelectedIndex].Title;
					else
						_moreItem.Title = Platform.GetLocalizedString("Buttons.More");
				}

				// Every tab gets the same width. Example: 360 px available with 64 px tabs gives
				// maxVisibleItemsCount 5; if 7 tabs are enabled, five slots are used, one of them
				// by More, so each item is 72 px wide.
				var itemWidth = recommendedWidth / enabledItemsCount;
				int childWidthSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(itemWidth, MeasureSpecMode.Exactly);
				int childHeightSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(recommendedHeight, MeasureSpecMode.AtMost);
				if (_moreItem != null && _moreItem.Visibility != ViewStates.Gone)
				{
					_moreItem.Measure(childWidthSpec, childHeightSpec);
				}

				// Height starts from the More tab so the bar is at least as tall as it when the
				// real tabs are shorter.
				int actualHeight = (_moreItem != null && _moreItem.Visibility != ViewStates.Gone) ? _moreItem.MeasuredHeight : 0;

				foreach (TabBarItem tabBarItem in _items)
				{
					// Let all tab bar items be measured regardless of their 'Visibility' state.
					// We need to know their height (after potential re-measure with 'Enabled' set) even when one of them has to be hidden.

					/*
					Android measure contract:
    				Parent asks the child View to measure itself. The child does the measuring based on the MeasureSpec value we give to Measure().
					The MeasureSpecs are merely suggestions; the child may choose whatever dimensions it wants, so you must always honor the dimension negotiation.
					As a convention, the measure is itself a negotiation process between the parent and the child. The parent asks for measurement using a MeasureSpec,
					the child overrides with preferred dimensions that are as close to the MeasureSpec as possible.
					Every child View must then provide its measured dimensions to 3 methods: View.MeasuredHeight, View.MeasuredWidth and View.MeasuredState.
    				Key takeaways:
    				Behaviours are relative to the widthMode or heightMode.
    				Dimensions are square-bracketed away from their mode before arriving at Measure().
    				Implies that Measure is always given a width AND height, although they may be different bracketed modes.
					Honour the mode by honouring the limits the measured dimension must not exceed.
					*/
					tabBarItem.Measure(childWidthSpec, childHeightSpec);
					if (tabBarItem.MeasuredHeight > actualHeight)
						actualHeight = tabBarItem.MeasuredHeight;
				}

				// Re-measure all views that have a height smaller than the actual height with the 'MeasureSpecMode.Exactly' flag.
				recommendedHeight = actualHeight;
				// Second pass: every shown item is re-measured to the tallest height with Exactly,
				// so all tabs in the row share one height.
				childHeightSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(recommendedHeight, MeasureSpecMode.Exactly);

				// Do not re-measure hidden views (potentially no need to do so).
				if (_moreItem != null && _moreItem.Visibility != ViewStates.Gone)
				{
					_moreItem.Measure(childWidthSpec, childHeightSpec);
					// The More tab takes one of the slots counted above, so one fewer real tab is
					// shown when the bar overflows.
					enabledItemsCount--;
				}

				// Enabled tabs are shown in list order until the slots run out; later enabled tabs
				// and all disabled tabs become Gone and are reachable only through the More popup
				// (disabled ones never).
				foreach (TabBarItem tabBarItem in _items)
				{
					if (tabBarItem.Enabled)
					{
						if (enabledItemsCount > 0)
						{
							tabBarItem.Visibility = ViewStates.Visible;
							tabBarItem.Measure(childWidthSpec, childHeightSpec);
							enabledItemsCount--;
						}
						else
						{
							tabBarItem.Visibility = ViewStates.Gone;
						}
					}
					else
					{
						tabBarItem.Visibility = ViewStates.Gone;
					}
				}

				// It is the size (width and height) that the parent layout asks us to respect, when it measures the view.
				ContentSize = ScrollEnabled ? new System.Drawing.Size(recommendedWidth, recommendedHeight): System.Drawing.Size.Empty;
				recommendedWidth += (PaddingLeft + PaddingRight);
				recommendedHeight += (PaddingTop + PaddingBottom);

				// Make sure we are at least as big as our parent.
				// Non-MeasureSpecMode.Exactly view claims a certain width and hopes the parent Layout will grant it.
				// It is asking the permission but is not guaranteed the permission.
				if (wSpecMode == MeasureSpecMode.Exactly)
				{
					// In this case, the view must be exactly as big as the size specified by wSpecSize size specification.
					recommendedWidth = wSpecSize;
				}
				else if (wSpecMode == MeasureSpecMode.AtMost)
				{
					// In this case, the view must match (fill) the parent but not exceed its size.
					recommendedWidth = Math.Min(recommendedWidth, wSpecSize);
				}
			}
			else
			{
				// Show Tab has no enabled (potentially visible) tab items.
				recommendedHeight = 0;
			}

			// We should not exactly measure the view wit the dimensions we just computed but rather respect the recommended dimensions computed in last lines of this method
			// The parent layout that is giving the recommended dimensions might actually not honor them as we expect.
			SetMeasuredDimension(recommendedWidth, recommendedHeight);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			var count = VisibleItemsCount;
			var extra = (_moreItem != null && _moreItem.Visibility != ViewStates.Gone) ? 1 : 0;
			count += extra;
			if (count > 0)
			{
				var availableWidth = r - l - (PaddingLeft + PaddingRight);
				var left = PaddingLeft;
				var top = PaddingTop;
				// Total width uses the first item's width; this holds because every shown item,
				// including More, was measured to the same itemWidth.
				var totalWidth = count * _items[0].MeasuredWidth;
				// Without scrolling, or when the row is narrower than the space, the row is
				// centred by shifting its start by half the slack.
				if (!ScrollEnabled || totalWidth < availableWidth)
				{
					left += (availableWidth - totalWidth) / 2;
				}
				foreach (TabBarItem item in _items)
				{
					if (item.Visibility != ViewStates.Gone)
					{
						var width = item.MeasuredWidth;
						item.Layout(left, top, left + width, top + item.MeasuredHeight);
						left += width;
					}
				}

				// More is laid out last, after the visible tabs, so it always sits at the right
				// end of the row.
				if (_moreItem != null && _moreItem.Visibility != ViewStates.Gone)
				{
					_moreItem.Layout(left, top, left + _moreItem.MeasuredWidth, top + _moreItem.MeasuredHeight);
				}
			}
		}

		public int EnabledItemsCount
		{
			get
			{
				int count = 0;
				foreach (TabBarItem item in _items)
				{
					if (item.Enabled)
						count++;
				}
				return count;
			}
		}

		int VisibleItemsCount
		{
			get
			{
				int count = 0;
				foreach (TabBarItem item in _items)
				{
					if (item.Visibility != ViewStates.Gone)
						count++;
				}
				return count;
			}
		}

		#region methods

		public void SetColors()
		{
			SetBackgroundColor(Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabBackground);
			ForeColor = Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabForeground;
			SelectedForeColor = Design.AppColors.TabSelForeground;
			var bgcolor = Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabBackground;
			var selColor = bgcolor.LightenOrDarken(0.05f);
			foreach (var item in _items)
			{
				item.SetColors(Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabForeground, Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabSelForeground);
				item.SetFocusableBackground(bgcolor, selColor);
			}
			if (_moreItem != null)
			{
				_moreItem.SetColors(Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabForeground, Renvaren.UI.MonoDroid.Forms.Design.AppColors.TabSelForeground);
				_moreItem.SetFocusableBackground(bgcolor, selColor);
			}
		}

		public TabBarItem InsertTab(int index, string title, string imageName)
		{
			TabBarItem item = new TabBarItem(Context, false);
			item.Title = title;
			item.SetColors(ForeColor, SelectedForeColor);
			item.TabImage = imageName;
			item.Clickable = true;
			item.Click += OnTabClick;
			item.EnableStateChanged += OnTabEnableStateChanged;
			item.SetFocusableBackground(_backgroundColor, _backgroundColor.LightenOrDarken(0.05f));
			// A negative index means append at the end.
			if (index < 0)
				index = _items.Count;

			// The child view and _items are inserted at the same index so child order matches tab
			// order; More is added after all tabs.
			AddView(item, index);
			_items.Insert(index, item);
			// The first tab added becomes selected by default; _selectedIndex already defaults to
			// 0, matching it.
			if (_items.Count == 1)
				item.Selected = true;

			return item;
		}

		public TabBarItem AddTab(string title, string imageName)
		{
			return InsertTab(-1, title, imageName);
		}

		public TabBarItem AddTab(string title)
		{
			return AddTab(title, null);
		}

		public void RemoveTab(int index)
		{
			if (index >= 0 && index < _items.Count)
			{
				TabBarItem item = _items[index];
				_items.RemoveAt(index);
				if (index < _selectedIndex || (_selectedIndex >= _items.Count && _selectedIndex > 0))
					_selectedIndex--;
				item.Click -= OnTabClick;
				item.EnableStateChanged -= OnTabEnableStateChanged;
				RemoveView(item);
				item.Dispose();
			}
		}

		/// <summary>
		/// Also runs from Dispose; afterwards _items is empty, so the bar can take new tabs and be
		/// measured again.
		/// </summary>
		public void ClearTabs()
		{
			// Views are detached first, then handlers are unhooked before each item is disposed so
			// no click reaches a disposed bar.
			RemoveAllViews();
			if (_items != null)
			{
				foreach (TabBarItem item in _items)
				{
					item.Click -= OnTabClick;
					item.EnableStateChanged -= OnTabEnableStateChanged;
					item.Dispose();
				}
				_items.Clear();
				_selectedIndex = 0;
			}

			if (_moreItem != null)
			{
				_moreItem.Click -= OnMoreClick;
				RemoveViewInLayout(_moreItem);
				_moreItem.Dispose();
				_moreItem = null;
			}

			if (_morePopup != null)
			{
				_morePopup.Selected -= OnPopupTabSelected;
				_morePopup.Dispose();
				_morePopup = null;
			}
		}

		#endregion

		#region private methods

		private void OnTabClick(object sender, EventArgs e)
		{
			object selItem = null;

			// Only the clicked item is marked selected; if sender is not one of the tabs, all are
			// deselected and IndexOf returns -1.
			for (int i = 0; i < _items.Count; i++)
			{
				TabBarItem item = _items[i];
				if (item == sender)
					selItem = item;
				item.Selected = item == sender;
			}

			SelectedIndex = _items.IndexOf((TabBarItem)selItem);
			// ItemSelected is raised only when the sender is one of this bar's tabs, and is raised
			// even when the same tab is clicked again.
			if (selItem != null && selItem == sender)
			{
				if (ItemSelected != null)
					ItemSelected(this, EventArgs.Empty);

				// With keyboard or D-pad navigation, focus follows the selection; in touch mode
				// focus is left alone.
				if (!IsInTouchMode)
				{
					((TabBarItem)selItem).RequestFocus();
				}
			}

		}

		/// <summary>
		/// The whole bar is hidden unless at least two tabs are enabled, since a single tab offers
		/// no choice; the loop stops at the second.
		/// </summary>
		private void OnTabEnableStateChanged(object sender, EventArgs e)
		{
			int count = 0;
			foreach (TabBarItem item in _items)
			{
				if (item.Enabled)
				{
					count++;
					if (count > 1)
						break;
				}
			}
			Visibility = count > 1 ? ViewStates.Visible : ViewStates.Gone;
			RequestLayout();
		}

		private void OnMoreClick(object sender, EventArgs e)
		{
			// The popup lists only enabled tabs that the last measure put out of view; with none,
			// a click on More does nothing.
			TabBarItem[] items = _items.Where((item) => item.Enabled && item.Visibility == ViewStates.Gone).ToArray();
			if (items.Length > 0)
			{
				// One popup is created on first use and reused, refreshing its list each time.
				if (_morePopup == null)
				{
					_morePopup = new TabBarPopup(Context);
					_morePopup.Selected += OnPopupTabSelected;
				}
				_morePopup.SetList(items);
				_morePopup.Show((View)sender);
			}
		}

		void OnPopupTabSelected(object sender, TabBarPopup.SelectedEventArgs e)
		{
			TabBarItem item;
			// Picking the tab that is already selected changes nothing and raises no event, but
			// the popup still closes.
			if (e.Item is TabBarItem && _items[SelectedIndex] != (item = (TabBarItem)e.Item))
			{
				// More shows the title of the hidden tab now in use.
				_moreItem.Title = item.Title;
				SelectedIndex = _items.IndexOf(item);
				if (ItemSelected != null)
				{
					ItemSelected(this, EventArgs.Empty);
				}
			}
			if (sender is TabBarPopup)
				((TabBarPopup)sender).Dismiss();
		}

		#endregion

		#region TabBarPopup

		class TabBarPopup : BaseWindow
		{
			FrameLayout _mainLayout;
			UltimateList.UltimateList _list;
			View _anchorView;

			public event EventHandler<SelectedEventArgs> Selected;

			public class SelectedEventArgs : EventArgs
			{
				public object Item
				{
					set;
					get;
				}
			}

			public TabBarPopup(Context context) : base(context)
			{
				SetCanceledOnTouchOutside(true);
				SetOuterBackgroundColor(Design.Dropdown.OuterBackgroundColor);

				int rowHeight = Platform.Scale(48);
				int fontSize = Platform.Scale(18);
				int columnWidth = context.Resources.DisplayMetrics.WidthPixels;
				int imgWidth = Platform.Scale(50);
				int margin = Platform.Scale(5);

				_list = new Renvaren.UI.MonoDroid.UltimateList.UltimateList(context);
				_list.RowClick += OnRowClick;
				int norm = _list.AddTemplatePrescaled("normal", -1, columnWidth, rowHeight, (int)Design.AppColors.ListBackground);
				_list.TemplateIndex = norm;
				var style = new ListCellStyle() { ForeColor = (int)Design.AppColors.ListForeground, FontSize = fontSize, VerticalAlignment = ContentAlignment.MiddleCenter };
				// The title cell starts after the image and its two margins and stretches with the
				// row width.
				_list.AddCellPrescaled(norm, ListCellKind.Label, null, false, "Title", new int[] { 2 * margin + imgWidth, 0,
					 columnWidth - 3 * margin - imgWidth, rowHeight }, ListCellAnchor.Left | ListCellAnchor.Right, style);

				var imgCell = new ImageCell();
				imgCell.Anchor = ListCellAnchor.Left | ListCellAnchor.Top | ListCellAnchor.Bottom;
				imgCell.DesignFrame = new System.Drawing.RectangleF(margin, 0, imgWidth, rowHeight);
				imgCell.CellSource.Name = "Image";
				style.HorizontalAlignment = ContentAlignment.MiddleCenter;
				imgCell.Style = style;
				_list.RowTemplates[norm].Cells.Add(imgCell);

				// The selected row template is derived from the normal one; cell 1 is the image
				// cell added above, switched to the selected image.
				var selr = _list.SelectedTemplateIndex = _list.AddTemplatePrescaled("selected", norm, columnWidth, rowHeight, (int)Design.AppColors.ListSelBackground);
				_list.RowTemplates[selr].Cells[1].CellSource.Name = "SelectedImage";
				foreach (Cell cs in _list.RowTemplates[selr].Cells)
				{
					cs.Style.ForeColor = (int)Design.AppColors.ListSelForeground;
				}

				// Opening animation grows the popup from its bottom edge while sliding up and
				// fading in over 250 ms.
				var set = new Android.Views.Animations.AnimationSet(false) { Duration = 250 };
				set.AddAnimation(new Android.Views.Animations.ScaleAnimation(1f, 1f, 0f, 1f));
				set.AddAnimation(new Android.Views.Animations.TranslateAnimation(Android.Views.Animations.Dimension.RelativeToSelf, 0f, Android.Views.Animations.Dimension.RelativeToSelf, 0f
					, Android.Views.Animations.Dimension.RelativeToSelf, 1f, Android.Views.Animations.Dimension.RelativeToSelf, 0f));
				set.AddAnimation(new Android.Views.Animations.AlphaAnimation(0f, 1f));
				InAnimation = set;

				var setOut = new Android.Views.Animations.AnimationSet(false);
				setOut.AddAnimation(new Android.Views.Animations.ScaleAnimation(1f, 1f, 1f, 0f) { Duration = 300 });
				setOut.AddAnimation(new Android.Views.Animations.TranslateAnimation(Android.Views.Animations.Dimension.RelativeToSelf, 0f, Android.Views.Animations.Dimension.RelativeToSelf, 0f
					, Android.Views.Animations.Dimension.RelativeToSelf, 0f, Android.Views.Animations.Dimension.RelativeToSelf, 1f) { Duration = 300 });
				setOut.AddAnimation(new Android.Views.Animations.AlphaAnimation(1f, 0f) { Duration = 250 });
				OutAnimation = setOut;

				_mainLayout = new FrameLayout(context);
				var bg = Design.Dropdown.BackgroundDrawable;
				if (bg != null) _mainLayout.SetBackgroundDrawable(bg);
				var pad = Design.Dropdown.BackgroundPadding;
				if (pad != null) _mainLayout.SetPadding(pad.Left, pad.Top, pad.Right, pad.Bottom);
				_mainLayout.AddView(_list);
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (_list != null)
					{
						_list.RowClick -= OnRowClick;
						RemoveViewFromParent(_list);
						_list.Dispose();
						_list = null;
					}
					if (_mainLayout != null)
					{
						RemoveViewFromParent(_mainLayout);
						_mainLayout.Dispose();
						_mainLayout = null;
					}
				}
				base.Dispose(disposing);
			}

			private void RemoveViewFromParent(View view)
			{
				var parent = view.Parent as ViewGroup;
				if (parent != null)
				{
					parent.RemoveView(view);
				}
			}

			public override void Show()
			{
				_list.ClearAnimation();
				var rparams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.WrapContent);
				if (_anchorView != null)
				{
					int[] loc = new int[2];
					GetViewLocation(_anchorView, loc);
					rparams.LeftMargin = loc[0];
					// The popup is at most 300 sp wide and is shifted left when that width would
					// run past the right screen edge.
					int maxWidth = Scale(300, Android.Util.ComplexUnitType.Sp);
					int diff = loc[0] + maxWidth - Context.Resources.DisplayMetrics.WidthPixels;
					if (diff > 0)
						rparams.LeftMargin -= diff;
					int wspec = Android.Views.View.MeasureSpec.MakeMeasureSpec(maxWidth, MeasureSpecMode.AtMost);
					// Height is capped at the anchor's top, since the popup opens above the
					// anchor.
					int hspec = Android.Views.View.MeasureSpec.MakeMeasureSpec(loc[1], MeasureSpecMode.AtMost);
					_mainLayout.Measure(wspec, hspec);
					// The popup is placed so its bottom sits just above the anchor view.
					rparams.TopMargin = loc[1] - _mainLayout.MeasuredHeight;
					rparams.BottomMargin = _anchorView.Height;
					rparams.AddRule(LayoutRules.AlignParentBottom);
				}
				else
				{
					rparams.AddRule(LayoutRules.CenterInParent);
				}
				Show(_mainLayout, rparams, WindowManagerFlags.LayoutInScreen);
			}

			public void Show(View anchorView)
			{
				_anchorView = anchorView;
				Show();
			}

			public void SetList(System.Collections.IEnumerable data)
			{
				_list.DataSource = data;
			}

			void OnRowClick(object sender, EventArgs e)
			{
				var list = sender as UltimateList.UltimateList;
				var handler = Selected;
				if (handler != null && list != null)
				{
					var selectedIdx = list.SelectedIndex;
					if (selectedIdx >= 0)
					{
						var ev = new SelectedEventArgs();
						ev.Item = list.GetItemValue(selectedIdx);
						handler(this, ev);
					}
				}
			}

			public bool DispatchKeyEventToList(Android.Views.KeyEvent e)
			{
				// Tab and left/right D-pad keys are not taken by the list, so they can still move
				// between tabs; returns false when the list is not attached.
				if (_list != null && _list.IsAttachedToWindow && e.KeyCode != Keycode.Tab && e.KeyCode != Keycode.DpadLeft && e.KeyCode != Keycode.DpadRight)
				{
					e.Dispatch(_list, null, _list);
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		#endregion

	}
}

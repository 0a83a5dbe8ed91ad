/*
 * Arranges wrapped child views either in a fixed grid, where each cell covers whole fractions of
 * the viewport, or in a flexible masonry layout, where each visible cell drops into the currently
 * shortest column and the content scrolls. Every inserted view is wrapped in a GridCellView held
 * in cells. InsertAt keeps the tab bar items at the same indices, and voiceFocusIndex points into
 * that same list. In flexible mode OnMeasure picks each cell's column and writes it into
 * CellBounds.X, and OnLayout reads it back, so a layout pass depends on the measure before it. A
 * tab bar slides in from the top while scrolling: its open height is ContentInset.Top, changed by
 * the drag and fling overrides and animated through a Scroller in ComputeScroll. Voice focus is
 * passed down to one cell at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Renvaren.UI.MonoDroid;
using Renvaren.UI.MonoDroid.Forms.Tools;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;


namespace Renvaren.UI.MonoDroid
{
	public class GridView : ScrollView, IFlexiGridView, IGridView, IView, IFlexiGridView2, IVoiceControlContainer, IVoiceControlFocus, IVoiceControlFocusPropagation
	{
		/// <summary>
		/// Used only by the fixed grid, where both are divisors in OnMeasure and OnLayout, so they
		/// must be positive before a fixed layout pass.
		/// </summary>
		int columns;
		int rows;
		/// <summary>
		/// Wrappers in insertion order; the tab bar handlers and voice focus code treat a cell's
		/// index here as its tab index.
		/// </summary>
		List<GridCellView> cells;
		/// <summary>
		/// Gap between flexible cells and to the left and right edges, in scaled pixels; dropped
		/// entirely when only one cell is visible.
		/// </summary>
		int viewMargin = Platform.Scale(20);
		bool fillHeight = false;
		/// <summary>
		/// Held as a float but read and compared through the truncated int MinColumnWidth property.
		/// </summary>
		float minColumnWidth = Platform.Scale(320);
		int maxColumns = 2;
		bool isFlexible = false;
		/// <summary>
		/// While non-null, the cell wrapping this view is measured and laid out to cover the whole
		/// viewport.
		/// </summary>
		IView fullScreenView = null; 
		/// <summary>
		/// Flexible OnLayout repositions cells only while this is set; otherwise a layout pass only
		/// moves the tab bar.
		/// </summary>
		bool needsFlexibleLayout = false;
		int backgroundColor;
		TabBarContainer tabBarContainer;

		/// <summary>
		/// Animates the tab bar's inset rather than the content: CurrY is read back as
		/// ContentInset.Top in ComputeScroll.
		/// </summary>
		Scroller animator;
		/// <summary>
		/// Set by ExpandView when a cell's state really changes; the next flexible OnMeasure reads
		/// it to keep the top cell in view, then clears it.
		/// </summary>
		bool isExpandingCollapsing = false;

		public GridView(Context context) : base(context)
		{
			Initialize();
		}

		/// <summary>
		/// Runtime wrapping constructor; Initialize is not run, so cells and the tab bar stay null.
		/// </summary>
		protected GridView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}
	
		/// <summary>
		/// The tab bar is added first and stays the last child because InsertView and InsertAt
		/// insert cells before it, so it is drawn above them.
		/// </summary>
		void Initialize()
		{
			cells = new List<GridCellView>();
			SetBackgroundColor(Design.AppColors.GridBackground);
			this.Focusable = true;
			this.FocusableInTouchMode = true;
			// BeforeDescendants lets the grid itself take focus before any cell is offered it.
			this.DescendantFocusability = DescendantFocusability.BeforeDescendants;
			this.ScrollToFocusedChildWhenSizeChanged = true;
			this.ViewBorderColor = (int)Design.AppColors.GridBorder;
			tabBarContainer = new TabBarContainer(Context);
			tabBarContainer.TabBar.ItemSelected += OnTabBarItemSelected;
			AddView(tabBarContainer);
			animator = new Scroller(Context);

			voiceFocusIndex = 0;
			voiceFocusPropagationEnabled = true;
		}

		#region Android specific code
		private IForm form;

		/// <summary>
		/// Detaches every handler this grid subscribed before disposing each cell, then nulls
		/// cells, so any member that walks cells afterwards would throw.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (cells != null)
				{
					foreach (GridCellView cell in cells)
					{
						if (cell != null)
						{
							cell.HeaderClick -= OnHeaderClicked;
							cell.ExpandClick -= OnExpandClicked;
							cell.VisibilityChanged -= OnCellVisibilityChanged;
							cell.VoiceFocusGainedExternally -= OnVoiceFocusGainedExternally;
							RemoveViewInLayout(cell);
							cell.Dispose();
						}
					}
					cells.Clear();
					cells = null;
				}
				if (tabBarContainer != null)
				{
					tabBarContainer.TabBar.ItemSelected -= OnTabBarItemSelected;
					base.RemoveView(tabBarContainer);
					tabBarContainer.Dispose();
					tabBarContainer = null;
				}
				if (animator != null)
				{
					animator.Dispose();
					animator = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Records the color as an int so BackgroundColor reports it and later cells take it.
		/// </summary>
		public override void SetBackgroundColor(Color color)
		{
			base.SetBackgroundColor(color);
			backgroundColor = (int)color;
		}

		protected override void OnAttachedToWindow()
		{
			base.OnAttachedToWindow();
			// A tab bar with one or no enabled tabs has nothing to switch between, so it is
			// collapsed, as it is when it cannot show at all.
			if (!CanShowTabBar || 1 >= tabBarContainer.TabBar.EnabledItemsCount)
				HideTabBar();
			// Re-applies the grid's voice focus to the resolved cell, since the flag may have been
			// set before the cell existed.
			if (voiceFocusPropagationEnabled && ((IVoiceControlFocus)this).HasVoiceFocus)
			{
				IVoiceControlContainer cell = GetVoiceFocusedCell();
				if (cell != null)
					((IVoiceControlFocus)cell).HasVoiceFocus = true;
			}
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			if (w != oldw || h != oldh)
				needsFlexibleLayout = IsFlexible;
			// If the content now fits or the view is too short while the bar is still open, the
			// bar is closed.
			if (!CanShowTabBar && ContentInset.Top > 0)
				HideTabBar();
			base.OnSizeChanged(w, h, oldw, oldh);
		}

		/// <summary>
		/// Any layout request in flexible mode marks cells for repositioning in the next OnLayout.
		/// </summary>
		public override void RequestLayout()
		{
			needsFlexibleLayout = IsFlexible;
			base.RequestLayout();
		}

		public override void ForceLayout()
		{
			needsFlexibleLayout = IsFlexible;
			base.ForceLayout();
		}

		/// <summary>
		/// Measures children for the three modes: maximized view, flexible columns and fixed grid.
		/// The view always reports the full spec size; the scrollable extent is kept in ContentSize
		/// instead.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var viewWidth = MeasureSpec.GetSize(widthMeasureSpec);
			var viewHeight = MeasureSpec.GetSize(heightMeasureSpec);
			if (CanShowTabBar)
				tabBarContainer.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(viewHeight, MeasureSpecMode.AtMost));

			if (fullScreenView != null)
				((View)(fullScreenView as View).Parent).Measure(MeasureSpec.MakeMeasureSpec(viewWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(viewHeight, MeasureSpecMode.Exactly));
			else if (IsFlexible)
			{
				// First visible cell whose top is at or below the scroll position; in
				// single-column mode its header is kept on screen while cells above it change
				// height.
				GridCellView firstTopView = null;
				int scrollY = ScrollY;
				int visibleCount = 0;
				cells.ForEach(cell =>
				{
					if (cell.Visibility != Android.Views.ViewStates.Gone)
					{
						++visibleCount;
						if (firstTopView == null && cell.Top >= scrollY)
							firstTopView = cell;
					}
				});
				// Column count example: width 1000, margin 20 gives windowWidth 980; 980/320 = 3
				// columns, capped to maxColumns 2, so colWidth is 490. The count never exceeds the
				// visible cells and is at least 1.
				var margin = (visibleCount > 1) ? ViewMargin : 0;
				var windowWidth = viewWidth - margin; // maximum width that might be required
				int columns = windowWidth / MinColumnWidth;
				if (columns > visibleCount)
					columns = visibleCount;
				if (columns <= 0)
					columns = 1;
				else if (columns > maxColumns)
					columns = maxColumns;
				var colWidth = windowWidth / columns;
				var colHeights = new int[columns];
				var colStretchableHeights = new int[columns];
				foreach (var cell in cells)
				{
					if (cell.Visibility != Android.Views.ViewStates.Gone)
					{
						var cellBounds = cell.CellBounds;
						// Despite the names, this picks the shortest column and its height; the
						// strict comparison sends ties to the lowest index.
						int maxIndex = 0;
						int maxHeight = colHeights[0];
						for (int cCnt = 0; cCnt < colHeights.Length; cCnt++)
						{
							if (maxHeight > colHeights[cCnt])
							{
								maxIndex = cCnt;
								maxHeight = colHeights[cCnt];
							}
						}
						var width = colWidth;
						var colSpan = cellBounds.Width > 1;
						// A spanning cell (width over 1) lifts every column to the tallest one and
						// sits in column 0 across the full width.
						if (colSpan)
						{
							var heightMax = maxHeight = colHeights.Max();
							maxIndex = 0;
							for (int cCnt = 0; cCnt < colHeights.Length; cCnt++)
								colHeights[cCnt] = heightMax;
							width = colWidth * columns;
						}
						// Height cap is the larger of the column width and half the viewport,
						// limited to the viewport minus two margins, plus the header: colWidth
						// 490, viewHeight 800, margin 20 gives min(max(490,400),760)+header =
						// 490+header. Width is colWidth minus margin, 470.
						var size = new Size(width - margin, Math.Min(Math.Max(colWidth, viewHeight / 2), viewHeight - 2 * margin) + cell.HeaderHeight);
						// NewDetailView is measured with unspecified height so it reports its
						// whole content height instead of being capped.
						if (cell.View is Renvaren.UI.MonoDroid.NewDetailView.NewDetailView)
							cell.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(viewHeight, MeasureSpecMode.Unspecified));
						else
							cell.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.AtMost));

						int height = cell.MeasuredHeight;

						// A single visible cell shorter than the viewport is grown to the viewport
						// height and measured again exactly below.
						var stretch = (visibleCount == 1 && height < viewHeight);
						if (stretch)
							height = viewHeight;
						size.Height = height;

						if (colSpan)
						{
							for (int cCnt = 0; cCnt < colHeights.Length; cCnt++)
								colHeights[cCnt] += size.Height + margin;
						}
						else
							colHeights[maxIndex] += size.Height + margin;

						// Per-column total of stretchable cells plus margins, used by FillHeight;
						// spanning cells count only toward column 0.
						if (cell.CanStretchView)
							colStretchableHeights[maxIndex] += size.Height + margin;

						if (stretch)
							cell.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.Exactly));

						// Stores the chosen column as X and row 0; OnLayout uses this X as the
						// cell's column.
						cell.CellBounds = new GridRectangle(maxIndex, 0, cell.CellBounds.Width, cell.CellBounds.Height);

						// maxHeight is the cell's new top. Keeping the old offset from the
						// viewport top: old top 1200 with scrollY 1100 gives diff 100; a new top
						// of 900 scrolls to 800, never below MinScrollY.
						if (columns == 1 && cell == firstTopView)
						{
							var newTop = cell.Top;
							if (newTop != maxHeight && isExpandingCollapsing)
							{
								int diff = newTop - scrollY;
								ScrollTo(ScrollX, Math.Max(MinScrollY, maxHeight - diff), false); // to be sure, that header of the cell is visible
							}
						}
					}
				}

				isExpandingCollapsing = false;

				// Spreads spare height over stretchable cells in proportion to their size.
				// Example: bottom 780, column height 600, stretchable total 300, cell 280 tall:
				// remains 480, height (288*480/300)-8 = 460-8 = 452.
				if (FillHeight)
				{
					int bottom = Math.Max(viewHeight - ViewMargin, colHeights.Max());
					foreach (var cell in cells)
					{
						if (cell.Visibility != Android.Views.ViewStates.Gone && cell.CanStretchView)
						{
							int maxHeight = cell.CellBounds.X;
							int remains = bottom - colHeights[maxHeight] + colStretchableHeights[maxHeight];
							int childHeight = ((cell.MeasuredHeight + 8) * remains / colStretchableHeights[maxHeight]) - 8;
							cell.Measure(MeasureSpec.MakeMeasureSpec(cell.MeasuredWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(childHeight, MeasureSpecMode.Exactly));
						}
					}
				}
				// Content is at least one viewport tall, so short content still fills the scroll
				// view.
				ContentSize = new Size(viewWidth, Math.Max(viewHeight, colHeights.Max()));
			}
			else
			{
				// Fixed grid: each cell spans whole column and row units, one pixel short to leave
				// a line between cells. Cells reaching the last column or row stretch to the edge
				// and absorb the division remainder: width 1001 with 2 columns gives colWidth 500,
				// and the second column gets 501.
				var colWidth = viewWidth / Columns;
				var rowHeight = viewHeight / Rows;
				foreach (var cell in cells)
				{
					Rectangle rect = new Rectangle();
					rect.X = cell.CellBounds.X * colWidth;
					rect.Y = cell.CellBounds.Y * rowHeight;
					rect.Width = cell.CellBounds.Width * colWidth - 1;
					rect.Height = cell.CellBounds.Height.Value * rowHeight - 1;
					if (cell.CellBounds.X + cell.CellBounds.Width >= Columns)
						rect.Width = viewWidth - rect.X;
					if (cell.CellBounds.Y + cell.CellBounds.Height.Value >= Rows)
						rect.Height = viewHeight - rect.Y;
					cell.Measure(MeasureSpec.MakeMeasureSpec(rect.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(rect.Height, MeasureSpecMode.Exactly));
				}
			}
			base.SetMeasuredDimension(viewWidth, viewHeight);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			// A zero-sized pass is skipped, which also keeps the flexible reposition flag pending.
			var containerBounds = new Rectangle(0, 0, r - l, b - t);
			if (containerBounds.Width <= 0 || containerBounds.Height <= 0)
				return;
			if (fullScreenView != null)
			{
				// Offset by the scroll position so the maximized cell covers whatever part of the
				// content is currently shown.
				containerBounds.Offset(ScrollX, ScrollY);
				var child = (fullScreenView as View).Parent as View;
				child.Layout(containerBounds.Left, containerBounds.Top, containerBounds.Right, containerBounds.Bottom);
				child.BringToFront();
			}
			else if (IsFlexible)
			{
				// Recomputes the column count exactly as OnMeasure does; both must agree, or the
				// stored CellBounds.X could fall outside colHeights.
				if (needsFlexibleLayout)
				{
					int visibleCount = 0;
					cells.ForEach(cell => { if (cell.Visibility != Android.Views.ViewStates.Gone) ++visibleCount; });
					var margin = (visibleCount > 1) ? ViewMargin : 0;
					var windowWidth = containerBounds.Width - margin; // maximum width that might be required
					int columns = windowWidth / MinColumnWidth;
					if (columns > visibleCount)
						columns = visibleCount;
					if (columns <= 0)
						columns = 1;
					else if (columns > maxColumns)
						columns = maxColumns;
					var colWidth = windowWidth / columns;
					var colHeights = new int[columns];

					foreach (var cell in cells)
					{
						if (cell.Visibility != Android.Views.ViewStates.Gone)
						{
							var cellBounds = cell.CellBounds;
							int idx = cellBounds.X;
							var colSpan = cellBounds.Width > 1;
							if (colSpan)
							{
								var heightMax = colHeights.Max();
								for (int cCnt = 0; cCnt < colHeights.Length; cCnt++)
									colHeights[cCnt] = heightMax;
							}
							var size = new Size(colWidth * (colSpan ? columns : 1) - margin, cell.MeasuredHeight);
							// Left edges start one margin in: with colWidth 490 and margin 20,
							// column 0 spans 20 to 490 and column 1 spans 510 to 980. Columns
							// start at y 0 with no top margin.
							int left = idx * colWidth + margin;
							cell.Layout(left, colHeights[idx], left + size.Width, colHeights[idx] + size.Height);

							colHeights[idx] += size.Height + margin;
							// A spanning cell sits in column 0 and, after placing it, sets every
							// column to column 0's new height.
							if (colSpan)
							{
								while (idx < colHeights.Length)
									colHeights[idx++] = colHeights[0];
							}
						}
					}

					ContentSize = new Size(r - l, Math.Max(b - t, colHeights.Max()));
					needsFlexibleLayout = false;
				}

				// The open tab bar is pinned at the current scroll offset so it stays at the top
				// of the viewport; a closed one is collapsed to zero height.
				int inset = ContentInset.Top;
				if (CanShowTabBar && inset > 0)
				{
					int scrollY = ScrollY;
					tabBarContainer.Layout(0, scrollY, r - l, scrollY + inset);
				}
				if (inset == 0 && tabBarContainer.Height > 0)
					tabBarContainer.Layout(0, 0, r - l, 0);
			}
			else
			{
				var colWidth = containerBounds.Width / Columns;
				var rowHeight = containerBounds.Height / Rows;
				foreach (var cell in cells)
				{
					var rect = new Rectangle();
					rect.X = cell.CellBounds.X * colWidth;
					rect.Y = cell.CellBounds.Y * rowHeight;
					rect.Width = cell.CellBounds.Width * colWidth - 1;
					rect.Height = cell.CellBounds.Height.Value * rowHeight - 1;
					if (cell.CellBounds.X + cell.CellBounds.Width >= Columns)
						rect.Width = containerBounds.Width - rect.X;
					if (cell.CellBounds.Y + cell.CellBounds.Height.Value >= Rows)
						rect.Height = containerBounds.Height - rect.Y;
					cell.Layout(rect.Left, rect.Top, rect.Right, rect.Bottom);
				}
			}
		}

		#region  tabBar

		/// <summary>
		/// Starts the overscroll glow below the revealed tab bar.
		/// </summary>
		protected override int EdgeGlowTopOffset
		{
			get
			{
				return ContentInset.Top;
			}
		}

		/// <summary>
		/// While dragging, scrolling up (negative deltaY) widens the inset and scrolling down
		/// narrows it, clamped between 0 and the bar's measured height: inset 30 with deltaY 10
		/// becomes 20. During a fling only a partly open bar follows. A running snap animation is
		/// stopped first so the finger wins.
		/// </summary>
		protected override bool OverScrollBy(int deltaX, int deltaY, int scrollX, int scrollY, int scrollRangeX, int scrollRangeY, int maxOverScrollX, int maxOverScrollY, bool isTouchEvent)
		{
			if (CanShowTabBar && Dragging && 1 < tabBarContainer.TabBar.EnabledItemsCount)
			{
				if (!animator.IsFinished)
					animator.AbortAnimation();
				var maxCommandBarHeight = tabBarContainer.MeasuredHeight;
				var inset = ContentInset;
				if (!IsFlinging || ((inset.Top > 0) && (inset.Top < maxCommandBarHeight)))
				{
					inset.Top -= deltaY;
					if (inset.Top > maxCommandBarHeight)
						inset.Top = maxCommandBarHeight;
					if (inset.Top < 0)
						inset.Top = 0;
					if (ContentInset.Top != inset.Top)
						ContentInset = inset;
				}
			}
			return base.OverScrollBy(deltaX, deltaY, scrollX, scrollY, scrollRangeX, scrollRangeY, maxOverScrollX, maxOverScrollY, isTouchEvent);
		}

		/// <summary>
		/// During a fling a partly open bar keeps following the scroll delta t - oldt, with the
		/// same clamping as OverScrollBy.
		/// </summary>
		protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
		{
			if (CanShowTabBar && IsFlinging && 1 < tabBarContainer.TabBar.EnabledItemsCount)
			{
				var maxCommandBarHeight = tabBarContainer.MeasuredHeight;
				var inset = ContentInset;
				if (inset.Top > 0 && inset.Top < maxCommandBarHeight)
				{
					inset.Top -= (t - oldt);
					if (inset.Top > maxCommandBarHeight)
						inset.Top = maxCommandBarHeight;
					if (inset.Top < 0)
						inset.Top = 0;
					if (ContentInset.Top != inset.Top)
						ContentInset = inset;
				}
			}
			base.OnScrollChanged(l, t, oldl, oldt);
		}

		/// <summary>
		/// The bar's measured height is the largest inset, so it is measured here while closed
		/// before drags start changing the inset.
		/// </summary>
		protected override void OnBeginDragging()
		{
			if (CanShowTabBar && ContentInset.Top == 0)
				tabBarContainer.Measure(MeasureSpec.MakeMeasureSpec(Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(Height, MeasureSpecMode.AtMost));
		}

		/// <summary>
		/// Snaps a partly open bar only when the drag ends with no fling; otherwise
		/// OnEndDecelerating does it.
		/// </summary>
		protected override void OnEndDragging(bool willDecelerate)
		{
			if (CanShowTabBar && !willDecelerate)
				AdjustTabBar();
		}

		protected override void OnEndDecelerating()
		{
			if (CanShowTabBar && tabBarContainer != null)
				AdjustTabBar();
		}

		/// <summary>
		/// Each frame applies the animated inset, keeps a negative scroll offset equal to minus the
		/// inset, and calls OnLayout directly to move the tab bar without moving cells. Returning
		/// early skips the base scrolling while the bar animates.
		/// </summary>
		public override void ComputeScroll()
		{
			if (CanShowTabBar && !animator.IsFinished)
			{
				animator.ComputeScrollOffset();
				var inset = ContentInset;
				inset.Top = animator.CurrY;
				ContentInset = inset;
				int scrollY = ScrollY;
				if (scrollY < 0 && -scrollY != inset.Top)
					ScrollTo(0, -inset.Top);
				if (!animator.IsFinished)
					PostInvalidateOnAnimation();
				else if (inset.Top == 0)
					tabBarContainer.Layout(0, 0, Width, 0);
				OnLayout(false, Left, Top, Right, Bottom);
				return;
			}
			base.ComputeScroll();
		}

		private void OnExpandClicked(object sender, HeaderClickEventArgs e)
		{
			ExpandView(e.View, IsViewExpanded(e.View) == false);
		}

		/// <summary>
		/// Forwards a cell's header click with the grid as sender.
		/// </summary>
		private void OnHeaderClicked(object sender, HeaderClickEventArgs e)
		{
			var handler = HeaderClick;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Enables or disables the tab at the cell's index. A maximized view whose cell is no
		/// longer fully visible is restored.
		/// </summary>
		void OnCellVisibilityChanged(object sender, EventArgs e)
		{
			if (sender is GridCellView)
			{
				var sc = sender as GridCellView;
				if (this.tabBarContainer != null)
				{
					int j = cells.IndexOf(sc);
					if (j >= 0 && j < tabBarContainer.TabBar.Items.Count)
						tabBarContainer.TabBar.Items[j].Enabled = !(sc.Visibility == Android.Views.ViewStates.Gone);
				}
				if (sc.View == MaximizedView && sc.Visibility != Android.Views.ViewStates.Visible)
					this.MaximizedView = null;
			}
		}

		/// <summary>
		/// Hides the soft keyboard and clears focus, then scrolls so the chosen cell's top lands
		/// just under the open bar: top 1500 with inset 56 scrolls to 1444. The tab index is used
		/// directly as a cell index.
		/// </summary>
		private void OnTabBarItemSelected(object sender, EventArgs e)
		{
			var focused = this.FindFocus();
			if (focused != null)
			{
				var imm = (InputMethodManager)focused.Context.GetSystemService(Context.InputMethodService);
				imm.HideSoftInputFromWindow(focused.WindowToken, HideSoftInputFlags.None);
				focused.ClearFocus();
			}
			int itemIdx = tabBarContainer.TabBar.SelectedIndex;
			var cell = cells[itemIdx];
			var rect = new Rectangle(cell.Left, cell.Top, cell.Width, cell.Height);
			rect.Offset(0, -ContentInset.Top);
			if (rect.Top != ScrollY)
				ScrollTo(ScrollX, rect.Top, true);
		}

		#endregion tabBar

		/// <summary>
		/// No animation happens here; it only requests a layout.
		/// </summary>
		public void LayoutAnimated()
		{
			RequestLayout();
		}

		/// <summary>
		/// Opens a closed bar fully or closes an open one; a full travel lasts 300 ms and partial
		/// ones scale down: inset 20 of 60 closes in 100 ms.
		/// </summary>
		public void ToggleTabBarVisibility()
		{
			if (CanShowTabBar && 1 < tabBarContainer.TabBar.EnabledItemsCount)
			{
				int inset = ContentInset.Top;
				int maxInset = tabBarContainer.MeasuredHeight;
				if (maxInset == 0)
				{
					tabBarContainer.Measure(MeasureSpec.MakeMeasureSpec(Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(Height, MeasureSpecMode.AtMost));
					maxInset = tabBarContainer.MeasuredHeight;
				}
				int dir = (inset == 0) ? maxInset : -inset;
				int duration = (300 * Math.Abs(dir)) / maxInset;
				animator.StartScroll(0, inset, 0, dir, duration);
				PostInvalidateOnAnimation();
			}
		}

		/// <summary>
		/// Only in flexible mode on a single-panel platform, when the view is taller than half the
		/// screen and the content is taller than the available height.
		/// </summary>
		bool CanShowTabBar
		{
			get
			{
				return IsFlexible && !Renvaren.UI.Platform.Instance.IsMultiPanel
					&& Height > Context.Resources.DisplayMetrics.HeightPixels / 2
					&& this.ContentSize.Height > this.AvailableHeight;
			}
		}

		/// <summary>
		/// Snaps a partly open bar: below half it closes, otherwise it opens. With maximum 60,
		/// inset 25 moves -25 over 125 ms and inset 40 moves 20 over 100 ms.
		/// </summary>
		void AdjustTabBar()
		{
			var inset = ContentInset.Top;
			var maxInset = tabBarContainer.MeasuredHeight;
			if (inset > 0 && inset < maxInset)
			{
				var half = maxInset / 2;
				int dir = maxInset - inset;
				if (inset < half)
					dir = -inset;
				int duration = (300 * Math.Abs(dir)) / maxInset;
				animator.StartScroll(0, inset, 0, dir, duration);
				PostInvalidateOnAnimation();
			}
		}

		/// <summary>
		/// Also resets a negative scroll offset left over from an open bar.
		/// </summary>
		void HideTabBar()
		{
			EdgeInsets inset = ContentInset;
			if (inset.Top > 0)
			{
				inset.Top = 0;
				ContentInset = inset;
				tabBarContainer.Layout(0, 0, Width, 0);
			}
			if (ScrollY < 0)
				ScrollTo(0, 0);
		}

		/// <summary>
		/// Linear search by the wrapped view; returns null when the view is not in this grid.
		/// </summary>
		GridCellView FindCell(IView view)
		{
			foreach (var cell in cells)
			{
				if (cell != null && cell.View == view)
					return cell;
			}
			return null;
		}

		public int Columns
		{
			get
			{
				return columns;
			}
			set
			{
				if (value != columns)
				{
					columns = value;
					RequestLayout();
				}
			}
		}
		public int Rows
		{
			get
			{
				return rows;
			}
			set
			{
				if (value != rows)
				{
					rows = value;
					RequestLayout();
				}
			}
		}

		/// <summary>
		/// Appends a cell for the view. Flexible header styling is applied only in flexible mode,
		/// and in that mode the column given here is replaced during measuring. It adds no tab and
		/// does not subscribe VisibilityChanged.
		/// </summary>
		public void InsertView(int column, int row, int colSpan, int rowSpan, object view)
		{
			var cell = new GridCellView(Context);
			if (IsFlexible)
			{
				cell.HeaderBackgroundColor = new Color(BackgroundColor);
				cell.HeaderForegroundColor = new Color(63, 64, 68);
				cell.SetHeaderIcon("Tabs." + Renvaren.UI.MonoDroid.Forms.Tools.TabBarItem.GetImageName("Tabs", ((IViewEx)view).Name) + ".png");
				cell.HeaderTitleAlignment = Paint.Align.Left;
				cell.ViewShadowColor = new Color(ViewBorderColor);
			}
			cell.SetBackgroundColor(new Color(BackgroundColor));
			cell.View = (View)view;
			cell.CellBounds = new GridRectangle(column, row, colSpan, GridUnit.Logical(rowSpan));
			cell.HeaderClick += OnHeaderClicked;
			cell.ExpandClick += OnExpandClicked;
			cell.VoiceFocusGainedExternally += OnVoiceFocusGainedExternally;
			cells.Add(cell);
			AddView(cell, ChildCount - ((tabBarContainer == null) ? 0 : 1)); // tab bar should be the last child

			// If the grid holds voice focus and the pointer already points at this new last index,
			// the new cell receives it.
			if (voiceFocusPropagationEnabled && ((IVoiceControlFocus)this).HasVoiceFocus && voiceFocusIndex == cells.Count - 1)
			{
				IVoiceControlFocus newFocusCell = cell;
				if (newFocusCell.IsVoiceFocusable)
					newFocusCell.HasVoiceFocus = true;
			}
		}

		/// <summary>
		/// IsHeaderVisible is an int flag, set to 1 or 0 here.
		/// </summary>
		public void ShowHeader(IView view, bool show)
		{
			var cell = FindCell(view);
			if (cell != null)
				cell.IsHeaderVisible = show ? 1 : 0;
		}

		public event EventHandler<HeaderClickEventArgs> HeaderClick;

		#endregion Android

		#region IFlexiGridView members


		public IForm Form
		{
			get { return form; }
			set { form = value; }
		}
		public bool IsFlexible
		{
			get
			{
				return isFlexible;
			}
			set
			{
				if (isFlexible != value)
				{
					isFlexible = value;
					RequestLayout();
				}
			}
		}
		public int MaxColumns
		{
			get { return maxColumns; }
			set
			{
				if (maxColumns != value)
				{
					maxColumns = value;
					RequestLayout();
				}
			}
		}
		/// <summary>
		/// The setter compares truncated values, so fractional changes never trigger a layout.
		/// </summary>
		public int MinColumnWidth
		{
			get { return (int)minColumnWidth; }
			set
			{
				if ((int)minColumnWidth != value)
				{
					minColumnWidth = value;
					RequestLayout();
				}
			}
		}

		public bool FillHeight
		{
			get { return fillHeight; }
			set
			{
				if (fillHeight != value)
				{
					fillHeight = value;
					RequestLayout();
				}
			}
		}

		#endregion flexiGridView members

		/// <summary>
		/// Flexible only. A logical height is scaled to pixels, and columnSpan sets width 2, which
		/// makes the cell span all columns. A negative index appends; the cell's row keeps the
		/// value passed in.
		/// </summary>
		public void InsertAt(int index, IView view, int showHeader, bool columnSpan, GridUnit height)
		{
			if (!IsFlexible)
				throw new InvalidOperationException("InsertAt not available for static grid");
			if (height.Kind == GridUnitKind.Logical)
				height.Value = Platform.Scale(height.Value);
			var cell = new GridCellView(Context);
			cell.SetBackgroundColor(new Color(BackgroundColor));
			cell.HeaderBackgroundColor = new Color(BackgroundColor);
			cell.HeaderForegroundColor = new Color(63, 64, 68);
			cell.SetHeaderIcon("Tabs." + Renvaren.UI.MonoDroid.Forms.Tools.TabBarItem.GetImageName("Tabs", ((IViewEx)view).Name) + ".png");
			cell.HeaderTitleAlignment = Paint.Align.Left;
			cell.ViewShadowColor = new Color(ViewBorderColor);

			cell.IsHeaderVisible = showHeader;
			cell.View = (View)view;
			cell.CellBounds = new GridRectangle(0, index, columnSpan ? 2 : 1, height);
			cell.HeaderClick += OnHeaderClicked;
			cell.ExpandClick += OnExpandClicked;
			cell.VisibilityChanged += OnCellVisibilityChanged;
			cell.VoiceFocusGainedExternally += OnVoiceFocusGainedExternally;

			if (index < 0)
				index = cells.Count;

			cells.Insert(index, cell);
			AddView(cell, ChildCount - ((tabBarContainer == null) ? 0 : 1)); // tab bar should be the last child
			// The tab is inserted at the same index as the cell and enabled when the view is
			// visible.
			tabBarContainer.TabBar.InsertTab(index, ((IViewEx)view).Label, ((IViewEx)view).Name).Enabled = view.IsVisible;
			// Keeps the pointer on the same cell: pointer 2 with an insert at 1 becomes 3. For the
			// first cell the pointer stays at its index.
			if (index <= voiceFocusIndex && cells.Count > 1)
				++voiceFocusIndex;

			if (voiceFocusPropagationEnabled && ((IVoiceControlFocus)this).HasVoiceFocus)
			{
				index = Math.Min(index, cells.Count - 1);
				if (voiceFocusIndex == index)
				{
					IVoiceControlFocus newFocusCell = cell;
					if (newFocusCell.IsVoiceFocusable)
						newFocusCell.HasVoiceFocus = true;
				}
			}
		}

		/// <summary>
		/// Restores a maximized view first, then removes the tab at the cell's index and detaches
		/// handlers before disposing. If the removed cell was the focused one, the pointer now
		/// names the cell after it, which later resolution accepts.
		/// </summary>
		public void RemoveView(IView view)
		{
			if (view == MaximizedView)
				this.MaximizedView = null;
			GridCellView cell = FindCell(view);
			if (cell != null)
			{
				var idx = cells.IndexOf(cell);
				tabBarContainer.TabBar.RemoveTab(idx);
				cell.HeaderClick -= OnHeaderClicked;
				cell.ExpandClick -= OnExpandClicked;
				cell.VisibilityChanged -= OnCellVisibilityChanged;
				cell.VoiceFocusGainedExternally -= OnVoiceFocusGainedExternally;
				cells.Remove(cell);
				if (idx < voiceFocusIndex)
					--voiceFocusIndex;
				base.RemoveView(cell);
				cell.ClearView();
				cell.Dispose();
				if (tabBarContainer.TabBar.EnabledItemsCount == 0)
					HideTabBar();
			}

		}

		/// <summary>
		/// Views are wrapped in a GridCellView, so membership is checked on the grandparent.
		/// </summary>
		public bool IsParentOf(IView view)
		{
			var checkView = (View)view;
			return (checkView.Parent != null && checkView.Parent.Parent == this);
		}

		/// <summary>
		/// Maximizing hides the bar and disables scrolling; restoring brings the bar back to the
		/// front. Setting one non-null view directly over another takes the restore branch: the old
		/// cell's expand button returns and the new cell is neither expanded nor stripped of it.
		/// </summary>
		public IView MaximizedView
		{
			get { return fullScreenView; }
			set
			{
				if (fullScreenView != value)
				{
					if (fullScreenView == null)
					{
						// maximize is called (so fullScreenView value is set from null to something)
						fullScreenView = value;
						var cell = FindCell(fullScreenView);
						if (cell != null)
						{
							cell.IsExpanded = true;
							cell.IsHeaderExpandVisible = false;
						}
					}
					else
					{
						// restore is called (maximized view is set to null)
						var cell = FindCell(fullScreenView);
						if (cell != null)
							cell.IsHeaderExpandVisible = true;
						fullScreenView = value;
					}
					var hideLayouts = (fullScreenView != null);
					if (CanShowTabBar)
					{
						if (hideLayouts)
							HideTabBar();
						else
							tabBarContainer.BringToFront();
					}
					ScrollEnabled = !hideLayouts;
					LayoutAnimated();
				}
			}
		}

		/// <summary>
		/// Casts the view's parent to GridCellView, so the view must already be in a cell.
		/// </summary>
		public void UpdateCommands(IView view, ICommand primary, ICommand secondary)
		{
			GridCellView cell = (GridCellView)((View)view).Parent;
			cell.SetHeaderCommands(primary, secondary);
			RequestLayout();
		}

		/// <summary>
		/// The setter recolors the grid and every cell background, but not existing header colors.
		/// </summary>
		public int BackgroundColor
		{
			get
			{
				return backgroundColor;
			}
			set
			{
				var color = new Color(value);
				SetBackgroundColor(color);
				foreach (var cell in cells)
					cell.SetBackgroundColor(color);
			}
		}

		/// <summary>
		/// Read only when a cell is created, as its shadow color.
		/// </summary>
		public int ViewBorderColor { get; set; }

		public int ViewMargin
		{
			get
			{
				return viewMargin;
			}
			set
			{
				if (viewMargin != value)
				{
					viewMargin = value;
					RequestLayout();
				}
			}
		}

		public void SetVerticalScrollPosition(int offset)
		{
			ScrollTo(ScrollX, offset);
		}

		/// <summary>
		/// Collapsing the voice-focused cell moves focus to the next focusable cell, or else the
		/// previous one. Expanding another cell while the focused one is collapsed moves focus to
		/// the expanded cell. ViewExpanded is raised even when nothing changed.
		/// </summary>
		public void ExpandView(IView view, bool expand)
		{
			GridCellView cell = FindCell(view);
			if (cell != null)
			{
				isExpandingCollapsing |= (cell.IsExpanded != expand); // vertical scroll position will be adjusted at next OnMeasure or OnLayout
				cell.IsExpanded = expand;

				if ((this as IVoiceControlFocus).HasVoiceFocus)
				{
					if (!expand && (cell as IVoiceControlFocus).HasVoiceFocus)
					{
						var index = voiceFocusIndex;
						var newFocusCell = GetNextCell(ref index);
						if (newFocusCell == null)
						{
							index = voiceFocusIndex;
							newFocusCell = GetPrevCell(ref index);
						}
						if (newFocusCell != null)
						{
							SetCellVoiceFocus(voiceFocusIndex, false);
							SetCellVoiceFocus(index, true);
							voiceFocusIndex = index;
						}
					}
					else if (expand && voiceFocusIndex >= 0 && voiceFocusIndex < cells.Count)
					{
						var focused = cells[voiceFocusIndex];
						if (focused != cell && !focused.IsExpanded && (focused as IVoiceControlFocus).HasVoiceFocus)
						{
							int newFocusIndex = cells.IndexOf(cell);
							SetCellVoiceFocus(voiceFocusIndex, false);
							SetCellVoiceFocus(newFocusIndex, true);
							voiceFocusIndex = newFocusIndex;
						}
					}
				}

				OnExpandView(view, expand);
			}
		}

		public bool CanExpandView(IView view)
		{
			return true;
		}

		private void OnExpandView(IView view, bool Expand)
		{
			EventHandler<ViewExpandedEventArgs> handler = ViewExpanded;
			if (handler != null)
				handler(this, new ViewExpandedEventArgs { IsExpanded = Expand, View = view });
		}

		public bool IsViewExpanded(IView view)
		{
			GridCellView cell = FindCell(view);
			return cell != null && cell.IsExpanded;
		}

		public void SetViewHeaderImage(IView view, string image)
		{
			GridCellView cell = FindCell(view);
			if (cell != null)
				cell.SetHeaderIcon(image);
		}

		/// <summary>
		/// Returns 0 for views not in this grid.
		/// </summary>
		public int IsViewHeaderVisible(IView view)
		{
			GridCellView cell = FindCell(view);
			if (cell == null)
				return 0;
			return cell.IsHeaderVisible;
		}

		public void ShowViewHeader(IView view, int visible)
		{
			GridCellView cell = FindCell(view);
			if (cell != null)
				cell.IsHeaderVisible = visible;
		}

		public event EventHandler<ViewExpandedEventArgs> ViewExpanded;

		#region voice control

		bool hasVoiceFocus;
		/// <summary>
		/// May point past either end of cells; GetVoiceFocusedCell resolves it to an existing
		/// focusable cell when needed.
		/// </summary>
		int voiceFocusIndex;
		bool voiceFocusPropagationEnabled;

		/// <summary>
		/// Each change is passed on to the resolved cell through RefreshVoiceFocus.
		/// </summary>
		bool IVoiceControlFocus.HasVoiceFocus
		{
			get { return hasVoiceFocus; }
			set
			{
				if (hasVoiceFocus != value)
				{
					hasVoiceFocus = value;
					RefreshVoiceFocus();
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get { return true; }
		}

		public event EventHandler VoiceFocusGainedExternally;

		/// <summary>
		/// Shifts the focused cell's rectangle by its position minus the scroll offset into the
		/// grid's visible coordinates.
		/// </summary>
		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			if (voiceFocusIndex >= 0 && voiceFocusIndex < cells.Count)
			{
				var focused = cells[voiceFocusIndex];
				var rect = (focused as IVoiceControlFocus).GetVoiceFocusedRect();
				if (rect != null)
				{
					rect.Top += focused.Top - ScrollY;
					rect.Left += focused.Left - ScrollX;
					return rect;
				}
			}
			return null;
		}

		void IVoiceControlFocusPropagation.EnableVoiceFocusPropagation(bool enable)
		{
			voiceFocusPropagationEnabled = enable;
			if (voiceFocusPropagationEnabled && ((IVoiceControlFocus)this).HasVoiceFocus)
				RefreshVoiceFocus();
		}

		/// <summary>
		/// An item is returned only when some focusable cell is expanded; resolving the pointer may
		/// move it, so the focus flag is moved with it.
		/// </summary>
		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				if (cells.Count > 0)
				{
					bool hasExpandedView = false;
                    foreach (GridCellView v in cells)
                    {
                        if (v.IsExpanded && (v as IVoiceControlFocus).IsVoiceFocusable)
                        {
                            hasExpandedView = true;
                            break;
                        }
                    }
                    if (hasExpandedView) // initial focus to expanded view
                    {
                        int prevFocusIndex = voiceFocusIndex;
                        var primary = GetVoiceFocusedCell();
                        if (prevFocusIndex != voiceFocusIndex)
                        {
                            SetCellVoiceFocus(prevFocusIndex, false);
                            SetCellVoiceFocus(voiceFocusIndex, (this as IVoiceControlFocus).HasVoiceFocus);
                        }
                        if (primary != null)
                            return primary.VoiceFocusedItem;
                    }
				}
				return null;
			}
		}

		/// <summary>
		/// The current cell moves first; once it runs out, the pointer steps to the next or
		/// previous focusable cell, focus is transferred, and that cell restarts. When no cell
		/// remains, the pointer ends at cells.Count or -1. After a move the rectangle is turned
		/// into content coordinates and scrolled into view, lifted by the bar height if it would
		/// sit under the bar.
		/// </summary>
		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			if (cells.Count > 0)
			{
				var primary = GetVoiceFocusedCell();
				if (primary != null)
				{
					bool moved = primary.MoveVoiceFocus(forward, restart);
					if (!moved)
					{
						var currentFocus = voiceFocusIndex;
						primary = forward ? GetNextCell(ref voiceFocusIndex) : GetPrevCell(ref voiceFocusIndex);
						if (voiceFocusIndex != currentFocus && primary != null) // another child is focused
						{
							SetCellVoiceFocus(currentFocus, false);
							SetCellVoiceFocus(voiceFocusIndex, (this as IVoiceControlFocus).HasVoiceFocus);
							restart = true;
						}
						if (primary != null)
							moved = primary.MoveVoiceFocus(forward, restart);
					}
					if (moved)
					{
						var focusRect = (primary as IVoiceControlFocus).GetVoiceFocusedRect();
						if (focusRect != null)
						{
							focusRect.Left += (primary as View).Left;
							focusRect.Top += (primary as View).Top;

							if (CanShowTabBar && tabBarContainer != null)
							{
								var menuHeight = tabBarContainer.Height;
								if (focusRect.Top < ScrollY + this.PaddingTop + menuHeight)
									focusRect.Top -= menuHeight;
							}

							ScrollRectToVisible(new Rectangle((int)focusRect.Left, (int)focusRect.Top, (int)focusRect.Width, (int)focusRect.Height), true);
						}
					}
					return moved;
				}
			}
			return false;
		}

		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			if (voiceFocusIndex >= 0 && voiceFocusIndex < cells.Count)
			{
				var focused = cells[voiceFocusIndex];
				if (focused != null)
					return (focused as IVoiceControlContainer).OpenVoiceFocusItem(item);
			}
			return false;
		}

		/// <summary>
		/// This grid has no form, commands or search of its own, so these members return false or
		/// null.
		/// </summary>
		bool IVoiceControlContainer.CloseCurrentVoiceForm()
		{
			return false;
		}

		string[] IVoiceControlContainer.CurrentVoiceFormCommands
		{
			get { return null; }
		}

		bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
		{
			return false;
		}

		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			return false;
		}

		/// <summary>
		/// An in-range pointer resolves to the first focusable cell at or after it; a pointer past
		/// the end resolves to the last focusable cell. With 3 cells and pointer 5, indexes 4 and 3
		/// are skipped and 2 is checked. The pointer changes only on success.
		/// </summary>
		IVoiceControlContainer GetVoiceFocusedCell()
		{
			IVoiceControlContainer focused = null;
			int index = voiceFocusIndex;
			if (index >= cells.Count)
				focused = GetPrevCell(ref index);
			else
			{
				--index;
				focused = GetNextCell(ref index);
			}
			if (focused != null)
				voiceFocusIndex = index;
			return focused;
		}

		/// <summary>
		/// Pre-increments, skips negative indexes, and leaves index equal to cells.Count when
		/// nothing matches.
		/// </summary>
		IVoiceControlContainer GetNextCell(ref int index, Predicate<GridCellView> predicate)
		{
			for (; ++index < cells.Count; )
			{
				if (index >= 0)
				{
					var cell = cells[index];
					if (predicate(cell))
						return cell;
				}
			}
			return null;
		}

		IVoiceControlContainer GetNextCell(ref int index)
		{
			return GetNextCell(ref index, c => c != null && (c as IVoiceControlFocus).IsVoiceFocusable);
		}

		/// <summary>
		/// Pre-decrements, skips indexes past the end, and leaves index at -1 when nothing matches
		/// in a non-empty list.
		/// </summary>
		IVoiceControlContainer GetPrevCell(ref int index, Predicate<GridCellView> predicate)
		{
			if (cells.Count > 0)
			{
				for (; --index >= 0; )
				{
					if (index < cells.Count)
					{
						var cell = cells[index];
						if (predicate(cell))
							return cell;
					}
				}
			}
			return null;
		}

		IVoiceControlContainer GetPrevCell(ref int index)
		{
			return GetPrevCell(ref index, c => c != null && (c as IVoiceControlFocus).IsVoiceFocusable);
		}

		/// <summary>
		/// Out-of-range indexes are ignored, so callers can pass a stale pointer.
		/// </summary>
		void SetCellVoiceFocus(int index, bool focus)
		{
			if (index >= 0 && index < cells.Count)
			{
				var focusedCell = cells[index];
				if (focusedCell != null)
					(focusedCell as IVoiceControlFocus).HasVoiceFocus = focus;
			}
		}

		/// <summary>
		/// If resolution moved the pointer, the old cell loses its flag before the new one takes
		/// the grid's state.
		/// </summary>
		void RefreshVoiceFocus()
		{
			int index = voiceFocusIndex;
			var focused = GetVoiceFocusedCell();
			if (index != voiceFocusIndex)
				SetCellVoiceFocus(index, false);
			if (focused != null)
				SetCellVoiceFocus(voiceFocusIndex, hasVoiceFocus);
		}

		/// <summary>
		/// When the grid already holds focus, the pointer and cell flags move to the cell that
		/// grabbed it. Otherwise only the pointer moves and the grid raises its own event for its
		/// container.
		/// </summary>
		void OnVoiceFocusGainedExternally(object sender, EventArgs e)
		{
			var focusedCell = sender as GridCellView;
			if (focusedCell == null || !(focusedCell as IVoiceControlFocus).IsVoiceFocusable)
				return;
			var index = cells.IndexOf(focusedCell);
			if (index >= 0)
			{
				bool hadVoiceFocus = (this as IVoiceControlFocus).HasVoiceFocus;
				if ((index != voiceFocusIndex) || !hadVoiceFocus)
				{
					int prevFocusIndex = voiceFocusIndex;
					voiceFocusIndex = index;
					if (hadVoiceFocus)
					{
						SetCellVoiceFocus(prevFocusIndex, false);
						SetCellVoiceFocus(voiceFocusIndex, (this as IVoiceControlFocus).HasVoiceFocus);
					}
					else
					{
						var handler = VoiceFocusGainedExternally;
						if (handler != null)
							handler(this, EventArgs.Empty);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Hosts the tab bar and a bottom shadow, and shrinks and fades the bar as its own height
		/// tracks the grid's inset.
		/// </summary>
		class TabBarContainer : ViewGroup
		{
			Renvaren.UI.MonoDroid.Forms.Tools.TabBar tabBar;
			Android.Graphics.Drawables.GradientDrawable shadow;

			public TabBarContainer(Context context)
				: base(context)
			{
				this.SetBackgroundColor(Design.AppColors.TitleBackground);
				tabBar = new Renvaren.UI.MonoDroid.Forms.Tools.TabBar(context);
				tabBar.SetBackgroundColor(Design.AppColors.TitleBackground);
				tabBar.ForeColor = Design.AppColors.TitleForeground;
				tabBar.SelectedForeColor = Design.AppColors.TitleForeground;
				tabBar.SetPadding(0, 0, 0, Platform.Scale(5));
				tabBar.ScrollEnabled = true;
				AddView(tabBar);

				shadow = new Android.Graphics.Drawables.GradientDrawable(Android.Graphics.Drawables.GradientDrawable.Orientation.TopBottom, new int[] { 0x202020, 0x40202020 });
			}

			protected TabBarContainer(IntPtr javaReference, JniHandleOwnership transfer)
				: base(javaReference, transfer)
			{
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (tabBar != null)
					{
						RemoveView(tabBar);
						tabBar.Dispose();
						tabBar = null;
					}
					if (shadow != null)
					{
						shadow.Dispose();
						shadow = null;
					}
				}
				base.Dispose(disposing);
			}

			public Renvaren.UI.MonoDroid.Forms.Tools.TabBar TabBar
			{
				get { return tabBar; }
			}

			/// <summary>
			/// Takes the tab bar's size, so its MeasuredHeight is the fully open inset.
			/// </summary>
			protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
				tabBar.Measure(widthMeasureSpec, heightMeasureSpec);
				SetMeasuredDimension(tabBar.MeasuredWidth, tabBar.MeasuredHeight);
			}

			/// <summary>
			/// Centers the bar vertically in the current, possibly partial, height and puts the
			/// shadow in the bottom five scaled pixels.
			/// </summary>
			protected override void OnLayout(bool changed, int l, int t, int r, int b)
			{
				var h = b - t;
				var tabBarH = tabBar.MeasuredHeight;
				int tabBarY = (h - tabBarH) / 2;
				tabBar.Layout(0, tabBarY, r - l, tabBarY + tabBarH);
				var shadowH = Platform.Scale(5);
				shadow.SetBounds(0, h - shadowH, r - l, h);
			}

			/// <summary>
			/// Scale and alpha follow the ratio of current to full height: half open gives 0.5 for
			/// both, closed gives 0.
			/// </summary>
			protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
			{
				base.OnSizeChanged(w, h, oldw, oldh);
				var scale = (float)h / tabBar.MeasuredHeight;
				tabBar.ScaleX = scale;
				tabBar.ScaleY = scale;
				tabBar.Alpha = scale;
			}

			/// <summary>
			/// The shadow is drawn after the children so it lies on top of the tab bar.
			/// </summary>
			public override void Draw(Canvas canvas)
			{
				base.Draw(canvas);
				if (shadow != null)
					shadow.Draw(canvas);
			}
		}
	}
}

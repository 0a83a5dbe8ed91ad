/*
 * Arranges child views as cards inside a scrolling panel, where each card is a panel holding the
 * view at Controls[0] and a TitleControl header at Controls[1]; every lookup by view goes through
 * _items and relies on that order. In flexible mode cards are packed into columns, shortest column
 * first or round-robin, and can stretch to fill the height; otherwise each item fills a
 * Columns×Rows cell span. Resizes, property changes, expand clicks, inserts and removals all call
 * RequestLayout, which queues one deferred UpdateLayout on the UI thread no matter how many
 * requests arrive first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	class GridView : Panel, IFlexiGridView, IGridView, IView, INotifyChildVisibilityChanged, IFlexiGridView2
	{
		/// <summary>
		/// Size seen by the last OnResize, so a resize event that leaves the size unchanged does
		/// not queue a layout.
		/// </summary>
		private int _lastWidth;
		private int _lastHeight;
		private int _Columns;
		private int _Rows;
		private List<GridViewItem> _items;

		private bool m_isVisible = true;

		/// <summary>
		/// 0 when no layout is pending, 1 once RequestLayout has queued DoUpdateLayout; it is
		/// cleared when that runs.
		/// </summary>
		private int m_requestId;

		/// <summary>
		/// Unscaled height; CreatePanel scales it with BaseForm.ScaleCoord for the header's own
		/// bounds.
		/// </summary>
		private const int HeaderHeight = 48;
		/// <summary>
		/// When non-null, IsViewVisible hides all other views in flexible layout.
		/// </summary>
		private IView m_maximizedView;
		private int _maxColumns = 2;
		/// <summary>
		/// Unscaled; UpdateLayout scales it before dividing the available width by it.
		/// </summary>
		private int _minColumnWidth = 400;
		private int _viewMargin = 10;
		private int _minViewHeight = 100;

		private bool _isFlexible;
		private bool _fillHeight;
		private bool _layoutStrict;
		private bool _singleCardExpand;
		private bool _disableSingleCardAutoHeight;

		public GridView()
		{
			this._Rows = 1;
			this._Columns = 1;
			this._items = new List<GridViewItem>();

			this.BackColor = (Color)Platform.AppStyle.GridBackground;
			this.ViewBorderColor = (int)Platform.AppStyle.GridBorder;
			this.AutoScroll = true;
			this.AllowTabBar = true;
		}

		public int BackgroundColor
		{
			get
			{
				return this.BackColor.ToArgb();
			}
			set
			{
				this.BackColor = Color.FromArgb(value);
			}
		}

		public int ViewBorderColor { get; set; }

		public void ChildVisibilityChanged(IView view)
		{
			this.RequestLayout();
		}

		protected override void OnResize(EventArgs eventargs)
		{
			int width = this.Width;
			int height = this.Height;
			if (this._lastWidth != width || this._lastHeight != height)
			{
				this._lastWidth = width;
				this._lastHeight = height;
				this.RequestLayout();
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			if (this.Visible && this._isFlexible)
			{
				this.RequestLayout();
			}
		}

		/// <summary>
		/// This and the other header setters below do nothing when the view is not in this grid,
		/// since FindHeader then returns null.
		/// </summary>
		public void ShowHeader(IView view, bool show)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.Visible = show;
			}
		}

		public void ShowExpandButton(IView view, bool visible)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.IsExpandVisible = visible;
			}
		}

		public void SetViewHeaderTitle(IView view, string title)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.Text = title;
			}
		}

		public void SetViewHeaderWrapTitle(IView view, bool wrap)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.SetHeaderWrapTitle(wrap);
			}
		}

		public void SetViewFlat(IView view)
		{
			Control panel = this.FindPanel(view);
			if (panel == null)
			{
				return;
			}

			panel.BackColor = (Color)Platform.AppStyle.FormBackground;
			Controls.TitleControl header = GetGridHeader(panel);
			// The brush is disposed before the reference is cleared, so the header draws without a
			// bottom separator.
			header.BottomSeparatorBrush?.Dispose();
			header.BottomSeparatorBrush = null;

			if (view is DetailViewEx detailView)
			{
				detailView.BackColor = panel.BackColor;
			}
		}

		public void SetViewHeaderSubtitle(IView view, string subtitle)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				// An empty subtitle is passed on as null.
				header.SetSubtitleBelowTitle(string.IsNullOrEmpty(subtitle) ? null : subtitle);
			}
		}

		public void ExpandView(IView view, bool expand)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.IsExpanded = expand;
				OnExpandView(header, view, expand);
			}
		}

		/// <summary>
		/// The event is copied to a local first, so a handler removed between the null check and
		/// the call cannot cause a null dereference.
		/// </summary>
		private void OnExpandView(Controls.TitleControl header, IView view, bool expand)
		{
			RequestLayout();
			EventHandler<ViewExpandedEventArgs> viewExpanded = this.ViewExpanded;
			if (viewExpanded != null)
			{
				viewExpanded(this, new ViewExpandedEventArgs {IsExpanded = expand, View = view});
			}
		}

		public bool IsViewExpanded(IView view)
		{
			Controls.TitleControl header = this.FindHeader(view);
			return header != null && header.IsExpanded;
		}

		public event EventHandler<ViewExpandedEventArgs> ViewExpanded;

		public void SetViewHeaderImage(IView view, string image)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.ImageName = image;
			}
		}

		/// <summary>
		/// Returns 0 when the header is missing or hidden, 1 when shown with its icon and 2 when
		/// shown without it; ShowViewHeader and InsertAt take the same codes.
		/// </summary>
		public int IsViewHeaderVisible(IView view)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null && header.Visible)
			{
				return header.IconVisible ? 1 : 2;
			}
			return 0;
		}

		public void ShowViewHeader(IView view, int visible)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header != null)
			{
				header.Visible = visible > 0;
				header.IconVisible = visible == 1;
			}
		}

		public Controls.TitleControl FindHeader(IView view)
		{
			Control panel = this.FindPanel(view);
			if (panel == null)
			{
				return null;
			}
			return GetGridHeader(panel);
		}

		/// <summary>
		/// Linear search that returns the first panel whose Controls[0] is the view.
		/// </summary>
		Control FindPanel(IView view)
		{
			foreach (GridViewItem item in _items)
			{
				Control panel = item.Control;
				if (GetGridView(panel) == view)
				{
					return panel;
				}
			}
			return null;
		}

		public int Columns
		{
			get
			{
				return this._Columns;
			}
			set
			{
				SetPropetyValue(ref this._Columns, value);
			}
		}

		public int Rows
		{
			get
			{
				return this._Rows;
			}
			set
			{
				SetPropetyValue(ref this._Rows, value);
			}
		}

		/// <summary>
		/// The id is cleared before laying out, so requests raised during UpdateLayout queue a
		/// further pass; the check skips a pass that arrives after disposal.
		/// </summary>
		void DoUpdateLayout(object param)
		{
			this.m_requestId = 0;
			if (!this.IsDisposed)
			{
				this.UpdateLayout();
			}
		}

		/// <summary>
		/// Form must already be assigned, because any resize or property change reaches this line
		/// and dereferences it.
		/// </summary>
		void RequestLayout()
		{
			if (this.m_requestId == 0)
			{
				this.m_requestId = 1;
				this.Form.InvokeOnUIThread(new Action<object>(DoUpdateLayout), null);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Page Down and Page Up scroll by SmallChange, clamped to the scrollbar's range.
			if (e.KeyCode == Keys.Next)
			{
				this.VerticalScroll.Value = Math.Min(this.VerticalScroll.Maximum, this.VerticalScroll.Value + this.VerticalScroll.SmallChange);
			}
			else if (e.KeyCode == Keys.Prior)
			{
				this.VerticalScroll.Value = Math.Max(this.VerticalScroll.Minimum, this.VerticalScroll.Value - this.VerticalScroll.SmallChange);
			}
			base.OnKeyDown(e);
		}

		bool IsViewVisible(IView view)
		{
			return (m_maximizedView == null || m_maximizedView == view) && view.IsVisible;
		}

		/// <summary>
		/// Redraw is turned off for the whole pass and turned back on in finally, even when layout
		/// throws.
		/// </summary>
		void UpdateLayout()
		{
			try
			{
				Win32.SetRedraw(this, false);
				if (this._isFlexible)
				{

					// The scroll position is taken before the cards move so that MakeFocusVisible
					// can restore it afterwards.
					int yOffset = this.VerticalScroll.Value;

					int visibleViewsCount = 0;
					foreach (GridViewItem item in _items)
					{
						bool visible = this.IsViewVisible(this.GetGridView(item.Control));
						item.Control.Visible = visible;
						if (visible)
						{
							visibleViewsCount++;
						}
					}

					this.AutoScroll = false;
					this.SuspendLayout();

					// The extra _viewMargin gives the rightmost card a right margin, since each
					// card only indents itself on the left.
					int availableWidth = this.Width - BaseForm.ScaleCoord(20) - _viewMargin;
					int availableHeight = this.Height - _viewMargin;

					// Example at scale 1: width 900 minus 20 and margin 10 leaves 870; 870 / 400
					// gives 2 columns of 435.
					int maximumColumns = availableWidth / BaseForm.ScaleCoord(this.MinColumnWidth);
					// Below ConfigVersion 9, or with a maximized or single view, the count is
					// capped at the number of visible views so a lone card takes the full width;
					// otherwise empty columns can remain.
					int columns = ConfigVersion < 9 || m_maximizedView != null || visibleViewsCount == 1 ? Math.Min(maximumColumns, visibleViewsCount) : maximumColumns;
					// At least one column, which also keeps the next division defined when the
					// width is below MinColumnWidth or no view is visible.
					columns = Math.Max(1, Math.Min(columns, this._maxColumns));
					int columnWidth = availableWidth / columns;

					// columnHeight is the running bottom of each column; viewsHeight sums the
					// expanded stretchable cards per column for FillHeight.
					int[] columnHeight = new int[columns];
					int[] viewsHeight = new int[columns];

					int viewMargin = _viewMargin;
					int columnSpan = 0;

					foreach (GridViewItem item in _items)
					{
						IView view = this.GetGridView(item.Control);
						if (IsViewVisible(view))
						{
							Controls.TitleControl header = GetGridHeader(item.Control);

							int col = 0;
							int minY = columnHeight[0];
							int viewWidth = columnWidth;
							// A width above 1 means the card spans all columns; InsertAt sets 2
							// for that.
							bool colSpanAll = item.Bounds.Width > 1;

							if (!IsLayoutStrict)
							{
								// Picks the shortest column, the lowest index winning ties because
								// the comparison is strict.
								for (int i = 1; i < columnHeight.Length; ++i)
								{
									if (minY > columnHeight[i])
									{
										col = i;
										minY = columnHeight[i];
									}
								}
							}
							else
							{
								// Strict layout deals cards to columns round-robin; a spanning
								// card restarts the cycle at column 0 and does not advance it.
								if (colSpanAll)
								{
									columnSpan = 0;
								}
								col = columnSpan;
								minY = columnHeight[columnSpan];
								if (!colSpanAll)
								{
									columnSpan = columnSpan < columns - 1 ? columnSpan + 1 : 0;
								}
							}


							// try to fit view to one column
							GridUnit viewHeight = item.Height;

							if (colSpanAll)
							{
								// A spanning card starts below the tallest column, and every
								// column is levelled to that height first.
								minY = columnHeight.Max();
								col = 0;

								for (int cc = 0; cc < columnHeight.Length; cc++)
								{
									columnHeight[cc] = minY;
								}
								// With col fixed at 0, the X computed below stays 0 for a spanning
								// card.
								viewWidth = columnWidth * columns;
							} // end of if(colSpanAll)

							int headerHeight = header.Visible ? header.Height : 0;

							Rectangle viewLoc = new Rectangle();
							viewLoc.X = col * viewWidth;
							viewLoc.Width = viewWidth;

							int viewHeightInPixels = GetViewDesiredHeight(view, viewWidth, viewHeight) + headerHeight;

							// A collapsed card keeps only its header plus one margin.
							if (!header.IsExpanded)
							{
								viewHeightInPixels = headerHeight + viewMargin;
							}
							else if (visibleViewsCount == 1)    // one view only
							{
								// A single expanded card grows to availableHeight when shorter
								// unless DisableSingleCardAutoHeight is set, and shrinks to it
								// when taller only for a relative height of 2.
								if ((!DisableSingleCardAutoHeight && viewHeightInPixels < availableHeight) || (viewHeightInPixels > availableHeight && viewHeight.Kind == GridUnitKind.RelativeSize && viewHeight.Value == 2.0))
									viewHeightInPixels = availableHeight;
							}

							viewLoc.Height = viewHeightInPixels + 0;


						if (colSpanAll)
						{
							for (int cc = 0; cc < columnHeight.Length; cc++)
							{
								columnHeight[cc] += viewLoc.Height;
							}
						}
						else
						{
							columnHeight[col] += viewLoc.Height;
						}

						// Only expanded lists and flip views count toward the height FillHeight
						// may redistribute.
						if (header.IsExpanded && this.CanViewStretch(view))
						{
							viewsHeight[col] += viewLoc.Height;
						}

						viewLoc.Y = minY;

							// include view margin
							viewLoc.X += viewMargin;
							// Example: column 1 of width 435 with margin 10 gives X 445 and width
							// 425.
							viewLoc.Width -= viewMargin;
							viewLoc.Y += viewMargin;
							viewLoc.Height -= viewMargin;

							item.Control.Bounds = viewLoc;
							// X now holds the column index that FillHeight reads; Y is reset to 0.
							item.Bounds = new Rectangle(col, 0, item.Bounds.Width, item.Bounds.Height);
						}
					}

if (FillHeight)
		{
			// The target height is the viewport or the tallest column, whichever is larger.
			int availableV = Math.Max(availableHeight, columnHeight.Max());
			foreach (GridViewItem item in _items)
			{
				IView view = GetGridView(item.Control);

				if (IsViewVisible(view) && CanViewStretch(view) && GetGridHeader(item.Control).IsExpanded)
				{
					int col = item.Bounds.X;
					// Free space left in the column plus the current height of its stretchable
					// cards.
					int addedHeight = (availableV - columnHeight[col]) + viewsHeight[col];
					int h = item.Control.Height;
					// Scales this card by its share of the stretchable height; for example
					// availableV 600, column 400 and viewsHeight 200 give 400, so h 190 becomes
					// 198*400/200-8 = 388.
					int newHeight = (((h + 8) * addedHeight) / viewsHeight[col]) - 8;
					item.Control.Height = newHeight;

					// Cards lower in the same column move down by this card's growth.
					foreach (GridViewItem it in _items)
					{
						if (it == item || !GetGridView(it.Control).IsVisible)
						{
							continue;
						}

						if (it.Bounds.X == col && it.Control.Top > item.Control.Top)
						{
							it.Control.Top += newHeight - h;
						}
					}
				}
			}
		}

						// Scrolling is switched on only when some column is taller than the grid.
						this.AutoScroll = columnHeight.Any(hh => hh > this.Height);
						this.MakeFocusVisible(yOffset);
						this.ResumeLayout(true);
				}
				else
				{
					// Integer cell sizes; cards touching the last column or row take the
					// remainder, so width 301 with 3 columns gives 100, 100 and 101.
					int columnWidth = this.Width / Columns;
					int rowHeight = this.Height / Rows;

					foreach (GridViewItem item in _items)
					{
						item.Control.Visible = this.GetGridView(item.Control).IsVisible;

						Rectangle itemLoc = new Rectangle();
						itemLoc.X = item.Bounds.X * columnWidth;
						itemLoc.Y = item.Bounds.Y * rowHeight;
						// One pixel is left as a gap between adjacent cells.
						itemLoc.Width = item.Bounds.Width * columnWidth - 1;
						itemLoc.Height = item.Bounds.Height * rowHeight - 1;
						if (item.Bounds.X + item.Bounds.Width >= Columns)
						{
							itemLoc.Width = this.Width - itemLoc.X;
						}
						if (item.Bounds.Y + item.Bounds.Height >= Rows)
						{
							itemLoc.Height = this.Height - itemLoc.Y;
						}

						item.Control.Bounds = itemLoc;
						var child = (Control)GetGridView(item.Control);
						// The view fills the cell below its current Top, which leaves the header
						// area above it.
						child.Bounds = new Rectangle(0, child.Top, itemLoc.Width, itemLoc.Height - child.Top);
					}
				}
			}
			finally
			{
				Win32.SetRedraw(this, true);
				this.Invalidate(true);
			}
		}

		protected override Point ScrollToControl(Control activeControl)
		{
			// Returning the current location stops focus changes from scrolling the grid;
			// MakeFocusVisible handles scrolling instead.
			return DisplayRectangle.Location;
		}

		/// <summary>
		/// Takes the first expanded, visible DetailViewEx that reports a focused rectangle and
		/// moves the offset just enough to bring that rectangle into the LargeChange-high viewport,
		/// then clamps to the scrollbar range.
		/// </summary>
		private void MakeFocusVisible(int yOffset)
		{
			VScrollProperties vsp = this.VerticalScroll;
			if (!vsp.Enabled)
			{
				return;
			}

			if (yOffset > vsp.Maximum)
			{
				yOffset = vsp.Maximum;
			}

			foreach (GridViewItem item in this._items)
			{
				var panel = item.Control;
				IView view = this.GetGridView(panel);
				if (!view.IsVisible || !GetGridHeader(panel).IsExpanded)
				{
					continue;
				}

				DetailViewEx dvx = view as DetailViewEx;
				if (dvx == null)
				{
					continue;
				}

				Rectangle? loc = dvx.FocusedScrollPosition;
				if (loc == null)
				{
					continue;
				}

				Trace.WriteLine(dvx.Name + ":" + loc.ToString());
				Point pSc = dvx.PointToScreen(Point.Empty);
				pSc = this.PointToClient(pSc);
				Rectangle lc = loc.Value;
				lc.X += pSc.X;
				lc.Y += pSc.Y;
				// A positive distTop means the rectangle starts above the viewport; a positive
				// distBottom means it ends below.
				int distTop = yOffset - lc.Top;
				int distBottom = lc.Bottom - (yOffset + vsp.LargeChange);
				if (distTop <= 0 && distBottom <= 0)
				{
					break;
				}
				// When the rectangle overflows both edges, the smaller move wins: offset 100,
				// viewport 200 and rectangle 50..400 give 50 against 100, so it scrolls up 50.
				if (distTop > 0 && distBottom > 0 && distTop > distBottom)
				{
					distTop = -1;
				}
				if (distTop > 0)
				{
					Trace.WriteLine("ScrollTop:" + distTop);
					yOffset -= distTop;
					break;
				}
				Trace.WriteLine("ScrollBottom:" + distBottom);
				yOffset += distBottom;
				break;

			}
			if (yOffset > vsp.Maximum)
			{
				yOffset = vsp.Maximum;
			}

			if (yOffset < vsp.Minimum)
			{
				yOffset = vsp.Minimum;
			}
			vsp.Value = yOffset;
		}

		bool CanViewStretch(IView view)
		{
			return view is IListView || view is IFlipView;
		}

		Control CreatePanel(Control child)
		{
			// The view is added before the header, which creates the Controls[0]/Controls[1] order
			// that GetGridView and GetGridHeader cast by.
			var panel = new GridPanel();
			panel.TabStop = false;
			panel.Bounds = new Rectangle(0, 0, 100, 100);
			panel.BackColor = (Color)Platform.AppStyle.CardBackground;

			child.Bounds = new Rectangle(0, HeaderHeight + 1, 100, 50);
			child.TabIndex = 1;
			panel.Controls.Add(child);

			var header = new Controls.TitleControl
			{
				Text = child.Text,
				EnableRoundedCorners = false,
				BackColor = (Color)Platform.AppStyle.CardBackground,
				ForeColor = (Color)Platform.AppStyle.CardForeground,
				Font = BaseForm.CreateFont(14, FontStyle.Regular),
				Dock = DockStyle.Top,
				Bounds = new Rectangle(0, 0, 98, BaseForm.ScaleCoord(HeaderHeight)),
				FilterView = child as IInternalFilterView,
				TabIndex = 0,
				IsExpanded = true
			};

			if (this._isFlexible)
			{
				header.ImageName = child is IView ? ViewExtensions.GetTabImagePath((IView)child, '.', false) : "Tabs." + ViewExtensions.GetTabImageName("Tabs", child.Name) + ".png";
				// With single-card expand, PreExpandClicked collapses the other cards before the
				// click itself is handled.
				if (this.IsSingleCardExpand)
				{
					header.PreExpandClicked += this.Header_PreExpandClicked;
				}
				header.ExpandClicked += this.Header_ExpandClicked;
				header.IsExpandVisible = true;
				header.InteractiveColor = Platform.AppStyle.CardInteractiveForeground;

				if (!Platform.AppStyle.CardBorder.IsTransparent)
				{
					header.BottomSeparatorBrush = new SolidBrush((Color)Platform.AppStyle.CardBorder);
					if (child is DetailViewEx)
					{
						child.BackColor = (Color)Platform.AppStyle.CardBackground;
					}
				}

			}

			header.DoubleClick += this.header_DoubleClick;
			panel.Controls.Add(header);
			this.Controls.Add(panel);
			return panel;
		}

		/// <summary>
		/// Collapses each visible header in every GridView found among the panels under this grid's
		/// grandparent, or in this grid alone when there is none, and queues layout in each.
		/// </summary>
		private void Header_PreExpandClicked(object sender, EventArgs e)
		{
			var panels = new List<object>();
			var parent = this.Parent.Parent;
			if (parent != null && parent.Controls.Count > 0)
			{
				panels.AddRange(parent.Controls.Cast<object>());
			}
			else
			{
				panels.Add(this);
			}

			foreach (var panel in panels.OfType<Panel>())
			{
				foreach (var grid in panel.Controls.OfType<GridView>())
				{
					foreach (var gridPanel in grid.Controls.OfType<GridPanel>())
					{
						var header = gridPanel.Controls[1] as Controls.TitleControl;
						if (header != null && header.Visible)
						{
							header.IsExpanded = false;
						}
					}
					grid.RequestLayout();
				}
			}
		}

		void Header_ExpandClicked(object sender, EventArgs e)
		{
			var header = (Controls.TitleControl)sender;
			var view = this.GetGridView(header.Parent);
			// Passes the header's current IsExpanded, so the event reports the state after the
			// click.
			OnExpandView(header, view, header.IsExpanded);
		}

		Panel GetGridCell(IView view)
		{
			return (Panel)((Control)view).Parent;
		}

		IView GetGridView(Control panel)
		{
			return (IView)panel.Controls[0];
		}

		Controls.TitleControl GetGridHeader(Control panel)
		{
			return (Controls.TitleControl)panel.Controls[1];
		}

		/// <summary>
		/// A fixed height is used as given plus a margin; any other height acts as a multiplier of
		/// at least 1 against the view's own measure.
		/// </summary>
		int GetViewDesiredHeight(IView view, int width, GridUnit viewHeight)
		{
			if (viewHeight.Kind == GridUnitKind.FixedSize)
			{
				return viewHeight.Value + _viewMargin;
			}
			else
			{
				int paddedHeight = viewHeight.Value;
				if (paddedHeight < 1)
				{
					paddedHeight = 1;
				}
				if (view is DetailViewEx)
				{
					// Detail views size to their document, ignoring the multiplier.
					return ((DetailViewEx)view).DocumentSize + 2 + _viewMargin;
				}
				if (view is FlipView)
				{
					FlipView flip = (FlipView)view;
					if (flip.Controls.Count > 0)
					{
						// A flip view is measured by its first page.
						view = (IView)flip.Controls[0];
					}
				}
				if (view is ListView)
				{
					ListView list = (ListView)view;
					if (list.AdvancedList.Templates.Count > 0)
					{
						// Example: rows 40 high with a multiplier of 3 give 120, plus the search
						// panel when it is shown.
						int listViewportHeight = list.AdvancedList.Templates[0].Height;
						listViewportHeight *= paddedHeight;
						if (list.IsFilterVisible)
						{
							UISearchPanel searchPanel = list.AdvancedList.SearchPanel;
							listViewportHeight += searchPanel.Height + searchPanel.Margin.Top + searchPanel.Margin.Bottom;
						}
						return listViewportHeight + _viewMargin + 1;
					}
				}

				if (view is AppointmentView)
				{
					int desiredHeight = ((width * paddedHeight) / 2);
					int maxHeight = ((AppointmentView)view).MaximumHeight + _viewMargin + 1;
					if (desiredHeight > maxHeight)
					{
						desiredHeight = maxHeight;
					}
					return desiredHeight;
				}
				// Fallback: half the width per unit, so width 435 with value 1 gives 217.
				return ((width * paddedHeight) / 2);
			}
		}

		public void UpdateCommands(IView view, ICommand primary, ICommand secondary)
		{
			Controls.TitleControl header = this.FindHeader(view);
			if (header == null)
			{
				return;
			}

			header.PrimaryCommand = primary;
			header.SecondaryCommand = secondary;
		}

		void header_DoubleClick(object sender, EventArgs e)
		{
			var panel = ((Panel)((Control)sender).Parent);
			// v is null when the panel holds no IView.
			IView v = panel.Controls.OfType<IView>().FirstOrDefault();
			EventHandler<HeaderClickEventArgs> headerClick = this.HeaderClick;
			if (headerClick != null)
			{
				headerClick(this, new HeaderClickEventArgs {View = v});
			}
		}


		public IView MaximizedView
		{
			get
			{
				return m_maximizedView;
			}
			set
			{
				this.SetPropetyValue(ref m_maximizedView, value);
			}
		}

		/// <summary>
		/// Used for the static grid; Bounds are in cell units and the item's Height stays at its
		/// default.
		/// </summary>
		public void InsertView(int column, int row, int colSpan, int rowSpan, object view)
		{
			GridViewItem item = new GridViewItem();
			item.Control = this.CreatePanel((Control)view);
			item.Bounds = new Rectangle(column, row, colSpan, rowSpan);

			this._items.Add(item);
			this.RegisterSizeChanged(view, true);
			RequestLayout();
		}

		public void InsertAt(int index, IView view, int showHeader, bool columnSpan, GridUnit height)
		{
			// Fixed heights are scaled here once, so GetViewDesiredHeight uses them as pixels.
			if (height.Kind == GridUnitKind.FixedSize)
			{
				height.Value = BaseForm.ScaleCoord(height.Value);
			}

			if (!this.IsFlexible)
			{
				// Only flexible grids accept this call.
				throw new InvalidOperationException("InsertAt not available for static grid");
			}

			Control vc = (Control)view;
			bool isAnchored = vc.Anchor == (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

			var newGridItem = new GridViewItem();
			newGridItem.Control = this.CreatePanel(vc);
			newGridItem.Height = height;
			// X is a placeholder that UpdateLayout overwrites with the column; a spanning card
			// gets width 2.
			newGridItem.Bounds = new Rectangle(0, index, columnSpan ? 2 : 1, 1);

			bool noDetailView = !(view is IDetailView);
			var header = GetGridHeader(newGridItem.Control);
			Control control = (Control)view;
			header.IconVisible = showHeader == 1;
			header.Visible = showHeader != 0;
			Rectangle bounds = control.Bounds;
			bounds.Y = showHeader != 0 ? HeaderHeight : 1;
			bounds.Height = newGridItem.Control.Height - bounds.Top - 1;

			if (!noDetailView)
			{
				// Detail views are widened by 1 pixel on each side and moved down 1.
				bounds.Inflate(1, 1);
				bounds.Y += 1;
			}

			if (isAnchored)
			{
				bounds.X = BaseForm.ScaleCoord(bounds.X);
				bounds.Y = BaseForm.ScaleCoord(bounds.Y);
			}

			control.Bounds = bounds;

			// A negative index appends at the end.
			if (index < 0)
			{
				index = this._items.Count;
			}
			this._items.Insert(index, newGridItem);
			this.RegisterSizeChanged(view, true);
			this.RequestLayout();
		}

		public void RemoveView(IView view)
		{
			GridViewItem item = null;
			foreach (GridViewItem i in this._items)
			{
				if (GetGridView(i.Control) != view)
				{
					continue;
				}
				item = i;
				break;
			}
			if (item != null)
			{
				// A removed maximized view is cleared so the rest of the grid shows again.
				if (m_maximizedView == GetGridView(item.Control))
				{
					m_maximizedView = null;
				}
				this.RegisterSizeChanged(view, false);
				this.GetGridHeader(item.Control).FilterView = null;
				this._items.Remove(item);
				this.Controls.Remove(item.Control);
				// The view is detached before the panel is disposed, since disposing a Control
				// also disposes its children.
				item.Control.Controls.Remove((Control)view);
				item.Control.Dispose();
				RequestLayout();
			}
		}

		private void RegisterSizeChanged(object view, bool register)
		{
			// SizeToFit is set on both register and unregister; only the handler changes.
			if (view is DetailViewEx dvx)
			{
				dvx.SizeToFit = true;
				if (register)
				{
					dvx.DocumentSizeChanged += this.DetailViewEx_DocumentSizeChanged;
				}
				else
				{
					dvx.DocumentSizeChanged -= this.DetailViewEx_DocumentSizeChanged;
				}
			}
		}

		private void DetailViewEx_DocumentSizeChanged(object sender, EventArgs e)
		{
			// A change in document size changes the card's desired height.
			RequestLayout();
		}

		public bool IsParentOf(IView view)
		{
			Control control = (Control)view;
			// A view belongs to this grid when its card panel is a direct child.
			return control.Parent != null && control.Parent.Parent == this;
		}

		public event EventHandler<HeaderClickEventArgs> HeaderClick;

		public IForm Form { get; set; }

		public bool IsVisible
		{
			get
			{
				return this.m_isVisible;
			}
			set
			{
				// Stores the logical flag and shows or hides the control together, then notifies
				// BaseForm.
				this.Visible = (this.m_isVisible = value);
				BaseForm.NotifyChildVisibleChanged(this);
			}
		}

		public void SetVerticalScrollPosition(int offset)
		{
			var vp = this.VerticalScroll;
			if (vp != null)
			{
				vp.Value = offset;
				this.PerformLayout();
			}
		}

		public bool IsFlexible
		{
			get
			{
				return this._isFlexible;
			}
			set
			{
				SetPropetyValue(ref this._isFlexible, value);
			}
		}

		public bool AllowTabBar { get; set; }

		public int MaxColumns
		{
			get
			{
				return this._maxColumns;
			}
			set
			{
				SetPropetyValue(ref this._maxColumns, value);
			}
		}

		public int MinColumnWidth
		{
			get
			{
				return this._minColumnWidth;
			}
			set
			{
				SetPropetyValue(ref this._minColumnWidth, value);
			}
		}

		public bool FillHeight
		{
			get
			{
				return this._fillHeight;
			}
			set
			{
				SetPropetyValue(ref this._fillHeight, value);
			}
		}

		public int ViewMargin
		{
			get
			{
				return this._viewMargin;
			}
			set
			{
				SetPropetyValue(ref this._viewMargin, value);
			}
		}

		public int MinViewHeight
		{
			get
			{
				return this._minViewHeight;
			}
			set
			{
				SetPropetyValue(ref this._minViewHeight, value);
			}
		}

		public bool IsLayoutStrict
		{
			get
			{
				return this._layoutStrict;
			}
			set
			{
				SetPropetyValue(ref this._layoutStrict, value);
			}
		}

		public bool IsSingleCardExpand
		{
			get
			{
				return this._singleCardExpand;
			}
			set
			{
				SetPropetyValue(ref this._singleCardExpand, value);
			}
		}

		public bool DisableSingleCardAutoHeight
		{
			get
			{
				return this._disableSingleCardAutoHeight;
			}
			set
			{
				SetPropetyValue(ref this._disableSingleCardAutoHeight, value);
			}
		}

		public int ConfigVersion { get; set; }

		private void SetPropetyValue<T>(ref T property, T value)
		{
			// object.Equals compares views by reference; an unchanged value queues no layout.
			if (!object.Equals(property, value))
			{
				property = value;
				RequestLayout();
			}
		}

		string IView.Name
		{
			get
			{
				return this.Name;
			}
		}

		private class GridPanel : Panel, Controls.ITitlePanel
		{
			public GridPanel()
			{
				this.ResizeRedraw = true;
			}

			/// <summary>
			/// Sets the header at Controls[1] to the required height and moves the view below it,
			/// growing the panel to match; it does nothing with fewer than two children or an
			/// unchanged height.
			/// </summary>
			public void ResizeHeader(int requiredHeight)
			{
				if (Controls.Count < 2)
				{
					return;
				}

				var t = Controls[1];
				if (t.Height != requiredHeight)
				{
					t.Height = requiredHeight;

					Control c = Controls[0];
					Height = requiredHeight + c.Height;
					c.Top = requiredHeight;
					Invalidate();
				}
			}
		}
	}
}

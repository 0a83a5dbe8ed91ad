/*
 * Lays out card-like views as tiles, either in flexible mode as a masonry of columns on a
 * vertically scrolling canvas, or in fixed mode on a Grid with explicit rows and columns. In
 * flexible mode each view is wrapped in a GridViewItem on m_panel, and a tab with the same index
 * is added to m_tabs; code such as SetViewHeaderImage and UpdateView relies on the two lists
 * staying in step. Property setters, size changes, child visibility changes and content size
 * changes all go through RequestLayout, which queues a single UpdateView on the UI thread.
 * UpdateView works out the column count from the width, places each visible tile, sizes the canvas
 * and turns on scrolling only when the content is taller than the viewport. When content scrolls,
 * a fading tab bar over the top lets the user jump to a card.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Renvaren.Controls;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media.Animation;

namespace Renvaren.UI.WindowsRT
{
	public class FlexiGridView : UserControl, Renvaren.UI.IFlexiGridView, IGridView, IView, IFlexiGridView2 
	{
		/// <summary>
		/// When true, showing the tab bar runs a 3.3 second storyboard, and its completion starts a
		/// fade-out, so the bar hides itself again.
		/// </summary>
		bool AutoHideTabs = false;
		public delegate void GridViewItemClickedEventHandler (object sender, GridViewClickEventArgs e);
		public event GridViewItemClickedEventHandler ItemClicked;
		
		/// <summary>
		/// Upper bound on the column count; UpdateView clamps to the range 1..MaxColumns.
		/// </summary>
		private int m_maxColumns = 2;
		/// <summary>
		/// Minimum pixel width of a column; the usable width divided by this, truncated, gives how
		/// many columns fit.
		/// </summary>
		private int m_minColumnWidth = 400;
		/// <summary>
		/// Used as each tile's left inset; the vertical gap rowH is twice this value.
		/// </summary>
		private int m_viewMargin = 8;
		
		bool m_isFlexible = false;
		bool m_allowTabBar = true;
		/// <summary>
		/// Coalesces RequestLayout calls so that only one UpdateView is queued; UpdateView clears
		/// it first thing.
		/// </summary>
		bool m_updatePending = false;
		bool m_isVisible = true;
		
		/// <summary>
		/// View to scroll back to after the next layout; the MaximizedView setter fills it and
		/// UpdateView always clears it.
		/// </summary>
		IView m_scrollToView;
		/// <summary>
		/// While non-null, IsViewVisible hides every other view.
		/// </summary>
		IView m_maximizedView;		
		ScrollViewer m_scroll;
		/// <summary>
		/// Canvas inside m_scroll that holds the tiles in flexible mode; in fixed mode tiles go
		/// straight into m_grid.
		/// </summary>
		Canvas m_panel;
		Grid m_grid;
		TabToolbar m_tabs;

		public FlexiGridView (bool isFlexible)
		{
			m_scroll = new ScrollViewer ();
			m_panel = new Canvas ();
			
			// Overlays the top of m_grid above the scroll viewer and stays collapsed until
			// ToggleTabs shows it.
			m_tabs = new TabToolbar {
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Height = 60,
				Background = (SolidColorBrush) Platform.AppStyle.TitleBackground,
				GetForeColor = (bool sel) => Platform.AppStyle.TitleForeground,
				Visibility = Visibility.Collapsed
			};

			m_tabs.SelectionChanged += OnTabClicked;
			m_tabs.IsPushButton = false;
			m_allowTabBar = true;
			m_scroll.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.System;
			m_scroll.VerticalAlignment = VerticalAlignment.Stretch;
			m_scroll.HorizontalAlignment = HorizontalAlignment.Stretch;
			m_scroll.Content = m_panel;
			m_scroll.VerticalScrollMode = ScrollMode.Auto;
			m_scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
			m_scroll.HorizontalScrollMode = ScrollMode.Disabled;
			m_scroll.ZoomMode = ZoomMode.Disabled;
			m_scroll.RequestedTheme = Platform.AppStyle.FormBackground.IsDark ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light;

			m_grid = new Grid {
				VerticalAlignment = VerticalAlignment.Stretch,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Margin = new Thickness (0),
			};
			
			// The IsFlexible setter fills and attaches m_grid, so it must run after m_scroll,
			// m_tabs and m_grid are created.
			this.IsFlexible = isFlexible;
			
			this.SizeChanged += this.FlexiGridView_SizeChanged;
		}

		/// <summary>
		/// Tab index i matches canvas child i, so the tab's card top is that child's Canvas top.
		/// Resetting SelectedIndex to -1 leaves no tab selected; if that reset raises
		/// SelectionChanged again, the &gt;= 0 guard ignores it.
		/// </summary>
		void OnTabClicked (object sender, EventArgs args)
		{
			if (m_tabs.SelectedIndex >= 0) {
				var top = Canvas.GetTop (m_panel.Children [m_tabs.SelectedIndex]);
				m_scroll.ChangeView (null, top, null, false);
				m_tabs.SelectedIndex = -1;

				if (m_tabs.Visibility == Visibility.Visible) {
					ToggleTabs ();

					var form = Form;
					if (form != null) {
						var splitter = form [0] as ISplitterView;
						if (splitter != null) {
							// A splitter has panes 0 and 1, so 1 - i is the other pane; for
							// example, if this view is pane 1, the bar of pane 0 is hidden too.
							for (int i = 0; i < 2; i++) {
								if (splitter [i] == this) {
									TryToggleTabs (splitter [1 - i], false);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A null show inverts the current state, so a collapsed bar becomes shown. Nothing happens
		/// unless the bar is allowed, the view is flexible, there are tabs and vertical scrolling
		/// is on; UpdateView switches scrolling off when content fits. The requested value is
		/// returned either way, which may be null.
		/// </summary>
		bool? ToggleTabs (bool? show = null)
		{
			if (AllowTabBar && IsFlexible && m_tabs != null && m_tabs.Items.Count > 0 && m_scroll.VerticalScrollMode != ScrollMode.Disabled) {
				show = show ?? m_tabs.Visibility == Visibility.Collapsed;

				AnimateShowControl (m_tabs, show.Value);
			}
			return show;
		}

		/// <summary>
		/// Returns null when the control is not a FlexiGridView.
		/// </summary>
		public static bool? TryToggleTabs (object control, bool? show = null)
		{
			var fgv = control as FlexiGridView;
			if (fgv != null) {
				return fgv.ToggleTabs (show);
			}
			return null;
		}


		/// <summary>
		/// One Storyboard is kept in control.Tag and reused. A run still in progress is finished
		/// through TabAnimationCompleted first, so a pending collapse is not lost, and then it is
		/// stopped and emptied.
		/// </summary>
		void AnimateShowControl (FrameworkElement control, bool show)
		{
			Storyboard story = (Storyboard)control.Tag;
			if (story == null) {
				story = new Storyboard ();
			}
			if (story.GetCurrentState () == ClockState.Active) {
				TabAnimationCompleted (story, null);
			}

			story.Stop ();
			story.Children.Clear ();

		    if (show) {
				// The bar must be visible at opacity 0 before the fade-in starts, or the fade
				// would run on a collapsed element.
				control.Opacity = 0;
				control.Visibility = Visibility.Visible;
		    }

		    // Attached on every run and detached in TabAnimationCompleted, so each Begin gets
		    // exactly one completion call.
		    story.Completed += TabAnimationCompleted;
			story.FillBehavior = FillBehavior.HoldEnd;
			// The fade itself always takes 0.3 s; with auto-hide the longer storyboard keeps the
			// bar shown for about 3 more seconds before Completed fires.
			story.Duration = TimeSpan.FromSeconds (show && AutoHideTabs ? 3.3 : 0.3);

		    var opacity = new DoubleAnimation { From = !show ? 1 : 0, To = show ? 1 : 0, Duration = TimeSpan.FromSeconds (0.3), EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseInOut } };
			Storyboard.SetTarget (opacity, control);
			Storyboard.SetTargetProperty (opacity, "Opacity");
			story.Children.Add (opacity);

			story.Begin ();

		    control.Tag = story;
		}

		/// <summary>
		/// Despite its name, animatedToCollapse is true for a fade-in (From 0). A fade-out
		/// collapses the bar; a finished fade-in starts a fade-out only when AutoHideTabs is set.
		/// </summary>
		void TabAnimationCompleted (object sender, object args)
		{
			Storyboard storyboard = (Storyboard)sender;
			var tabs = m_tabs;

			var animatedToCollapse = storyboard.Children.OfType<DoubleAnimation>().Any (anim => anim.From == 0);
			storyboard.Completed -= TabAnimationCompleted;

			if (!animatedToCollapse) {
				tabs.Visibility = Visibility.Collapsed;
				return;
			}

			if (AutoHideTabs && storyboard.GetCurrentState() != ClockState.Active) {
				AnimateShowControl (tabs, false);
			}
		}
		
		/// <summary>
		/// A maximized view that becomes hidden is dropped, so the other views are shown again.
		/// </summary>
		public void ChildVisibilityChanged(object child)
		{
			if (m_maximizedView != null && !m_maximizedView.IsVisible) {
				this.MaximizedView = null;
			}
			
			this.RequestLayout();
		}

		void FlexiGridView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.RequestLayout();
		}

		/// <summary>
		/// The count check adds m_scroll and m_tabs only once, however often the mode is switched.
		/// </summary>
		public bool IsFlexible
		{
			get {
				return m_isFlexible;
			}
			set {
				m_isFlexible = value;
				if (m_isFlexible) {
					if (m_grid.Children.Count == 0) {
						m_grid.Children.Add (m_scroll);
						m_grid.Children.Add (m_tabs);
					}
					this.Content = m_grid;
				} else {
					this.Content = m_grid;
				}
			}
		}

		public bool AllowTabBar
		{
			get {
				return m_allowTabBar;
			}
			set {
				SetPropetyValue (ref m_allowTabBar, value);
			}
		}

		public int MaxColumns
		{
			get {
				return m_maxColumns;
			}
			set {
				SetPropetyValue (ref m_maxColumns, value);
			}
		}

		public int MinColumnWidth
		{
			get {
				return m_minColumnWidth;
			}
			set {
				SetPropetyValue (ref m_minColumnWidth, value);
			}
		}

		public bool FillHeight { get; set; }
		
		/// <summary>
		/// Layout is requested only when Object.Equals reports a real change, so assigning the same
		/// value costs nothing.
		/// </summary>
		void SetPropetyValue<T> (ref T property, T value)
		{
			if (!Object.Equals (property, value)) {
				property = value;
				RequestLayout ();
			}
		}

		/// <summary>
		/// With a maximized view set, every other view counts as hidden; the maximized view still
		/// follows its own IsVisible.
		/// </summary>
		bool IsViewVisible (IView view) => m_maximizedView == null || m_maximizedView == view ? view.IsVisible : false;
		
		void UpdateView ()
		{
			m_updatePending = false;
			// Returns before measuring. The pending flag is already cleared, so the next
			// SizeChanged can queue a new pass.
			if (ActualWidth <= 0 || ActualHeight <= 0) {
				return;
			}

			int visible = 0, tab = 0;
			
			foreach (GridViewItem item in m_panel.Children) {
				var isVisible = IsViewVisible (item.View);
				item.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

				if (isVisible) {
					visible++;
				}
					
				m_tabs.Items [tab].IsVisible = isVisible;
				tab++;
			}

			// Example: margin 8 gives rowH 16; with ActualWidth 1000, w is 992.
			int margin = this.ViewMargin;
			int rowH = ViewMargin * 2;
			double w = ActualWidth - margin;
			
			//Update columns
			int maxCols = (int)(w / MinColumnWidth);
			// 992 / 400 gives maxCols 2. When ConfigVersion is below 9, or a view is maximized,
			// there are never more columns than visible cards, so one card gets the full width;
			// otherwise empty columns may remain.
			int cols = (ConfigVersion < 9 || m_maximizedView != null) ? Math.Min (maxCols, visible) : maxCols;
			// A width below MinColumnWidth gives 0, which is raised to 1; for example, w 992 with
			// 2 columns gives columnWidth 496.
			cols = Math.Clamp (cols, 1, MaxColumns);
			double columnWidth = w / cols;

			// Holds each column's running bottom edge, starting below the first gap.
			var columns = Enumerable.Repeat ((double)rowH, cols).ToArray ();
            
			int lastColumnIndex = 0;

			foreach (GridViewItem gvItem in m_panel.Children) {
				IView item = gvItem.View;
				
				if (IsViewVisible (item)) {
					int column = 0;
					double colHeight = columns [0];
					int colWidth = (int)columnWidth;
					var colSpan = gvItem.ColSpan;
				
					// Masonry: the tile goes to the shortest column; a tie keeps the lower index
					// because the comparison is strict.
					if (!IsLayoutStrict) {
						for (int i = 1; i < columns.Length; i++) {
							if (colHeight > columns [i]) {
								column = i;
								colHeight = columns [i];
							}
						}
					} else {
						// Strict layout fills columns round-robin; with 2 columns, A goes to 0, B
						// to 1 and C to 0. A spanning tile resets to 0 and does not advance, so
						// the next tile also starts at column 0.
						if (colSpan) {
							lastColumnIndex = 0;
						}
						column = lastColumnIndex;
						colHeight = columns [lastColumnIndex];

						if (!colSpan) {
							lastColumnIndex = lastColumnIndex < (cols -1) ? ++lastColumnIndex : 0;
						}
					}

					// A spanning tile starts below the tallest column, levels all columns to that
					// height and takes the full row width.
					if (colSpan) {
						colHeight = columns.Max();
						column = 0;

						for (int i = 0; i < columns.Length; i++) {
							columns [i] = colHeight;
						}
						colWidth = (int)Math.Round (columnWidth * cols);
					}

					Rect chbRect = new Rect ();
					chbRect.X = column * colWidth;
					chbRect.Width = colWidth;

					bool isSingle = false;
					var detailViewEx = item as DetailViewEx;
					if (detailViewEx != null) {
						// A DetailViewEx scrolls internally only when it is the sole visible card.
						// Any other lone expanded card is stretched to the viewport, and the view
						// is scrolled to the top.
						detailViewEx.IsScrollEnabled = !DisableSingleCardAutoHeight && visible == 1;
					} else if (visible == 1 && gvItem.IsExpanded) {
						isSingle = true;
						m_scroll.ChangeView (0, 0, null, true);
					}

					// The returned height is treated as including the rowH gap, which is taken off
					// when the tile's Height is set.
					chbRect.Height = gvItem.UpdateCellView (colWidth, rowH, out _);
					if (isSingle) {
						chbRect.Height = ActualHeight - rowH;
					}
					
					if (colSpan) {
						for (int i = 0; i < columns.Length; i++) {
							columns [i] += chbRect.Height; 
						}
					} else {
						columns [column] += (double)chbRect.Height;
					}

					// X is column * colWidth plus the margin inset, and Width removes that margin
					// again, leaving a gap of one margin between columns. Top is the column's
					// bottom before this tile was added.
					Canvas.SetLeft (gvItem, chbRect.Left + margin);
					Canvas.SetTop (gvItem, colHeight);
					
					gvItem.Width = Math.Max (0, chbRect.Width - margin);
					gvItem.Height = Math.Max (0, chbRect.Height - rowH);
					
					gvItem.InvalidateArrange ();
				}
			}
			
			// The canvas is at least the viewport's height, so tiles never sit on a shorter
			// surface.
			double panelHeight = Math.Max (ActualHeight, columns.Max());

			m_panel.Height = panelHeight;
			m_panel.Width = ActualWidth;
			
			var extended = panelHeight > ActualHeight;
			// With scrolling disabled ToggleTabs does nothing, so the bar is also collapsed here.
			m_scroll.VerticalScrollMode = extended ? ScrollMode.Auto : ScrollMode.Disabled;
			if (!extended) {
				m_tabs.Visibility = Visibility.Collapsed;
			}
			
			// After un-maximizing, this scrolls back to the previously maximized card, rowH above
			// its top so the gap stays in view.
			if (m_scrollToView != null && this.IsViewVisible(m_scrollToView)) {
				var tileView = GridViewItem.ItemFromView (m_panel, m_scrollToView);
				if (tileView != null) {
					var top = Canvas.GetTop (tileView) - rowH;
					m_scroll.ChangeView (null, top, null, true);
				}
			}
			m_scrollToView = null;
		}

		/// <summary>
		/// Acts on this view's siblings when its parent is a non-empty Panel, and on itself
		/// otherwise. Only tiles with a header are collapsed, and each FlexiGridView is then laid
		/// out again.
		/// </summary>
		public void CollapseAndRefreshAllGridViews()
		{
			var allGridViews = new List<object>();
			
			var parent = Parent as Panel;
			if (parent != null && parent.Children.Count > 0) {
				allGridViews.AddRange (parent.Children);
			} else {
				allGridViews.Add (this);
			}

			foreach (var item in allGridViews) {
				var gridView = item as FlexiGridView;
				if (gridView != null) {
					foreach (UIElement child in gridView.Panel.Children) {
						var tileView = child as GridViewItem;
						if (tileView != null && tileView.ShowHeader != 0) {
							tileView.IsExpanded = false;
						}
					}
					
					gridView.RequestLayout();
				}
			}
		}
		
		/// <summary>
		/// Does nothing in fixed mode, where m_grid arranges its own children.
		/// </summary>
		public void RequestLayout()
		{
			if (!m_updatePending && m_isFlexible) {
				m_updatePending = true;
				BaseApplication.RunOnUIThread (this.UpdateView);
			}
		}
		
		/// <summary>
		/// A negative index appends. The tab is inserted at the same index so tab i keeps matching
		/// child i.
		/// </summary>
		public void InsertAt(int index, IView view, int showHeader, bool columnSpan, GridUnit height)
		{
			var tileView = new GridViewItem (this, view, showHeader, columnSpan, height, true);
			
			if (index < 0) {
				index = m_panel.Children.Count;
			}
			m_panel.Children.Insert (index, tileView);
			RegisterSizeChanged (view, true);
			
			tileView.Header.IsExpandVisible = true;
			RequestLayout();
			m_tabs.InsertItem (index, tileView.IconName, tileView.Label);
		}
		
		/// <summary>
		/// The view is removed from its wrapper so it no longer has a XAML parent and can be placed
		/// elsewhere. The tab is removed only in flexible mode.
		/// </summary>
		public void RemoveView (IView view)
		{
			if (m_maximizedView == view) {
				m_maximizedView = null;
			}
			
			var panel = this.Panel;
			for (int i = 0; i < panel.Children.Count; i++) {
				var gridViewItem = (GridViewItem) panel.Children[i];
				if (gridViewItem.View == view) {
					RegisterSizeChanged (view, false);
					gridViewItem.Children.Remove (((FrameworkElement) view));
					panel.Children.RemoveAt (i);
					this.RequestLayout();
					if (m_isFlexible) {
						m_tabs.RemoveItem(i);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Content size changes of a DetailViewEx re-trigger layout; an HtmlMapView is told with
		/// !register whether it is leaving its parent.
		/// </summary>
		void RegisterSizeChanged (object view, bool register)
		{
			var detailControl = view as DetailViewEx;
			if (detailControl != null) {
				if (register) {
					detailControl.ViewSizeChanged += DetailViewEx_DocumentSizeChanged;
				} else {
					detailControl.ViewSizeChanged -= DetailViewEx_DocumentSizeChanged;
				}
			}
			
			var htmlMapView = view as HtmlMapView;
			if (htmlMapView != null) {
				htmlMapView.OnParentChanged (!register);
			}
		}

		void DetailViewEx_DocumentSizeChanged (object sender, EventArgs e)
		{
			RequestLayout ();
		}

		public bool IsParentOf (IView view)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			return tileView != null ? tileView.Parent == this : false;
		}
			
		public void OnItemHeaderDoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
		{
			var view = (IView)sender;

			var headerClick = HeaderClick;
			if (headerClick != null) {
				headerClick (this, new HeaderClickEventArgs { View = view });
			}
		}

		/// <summary>
		/// The old maximized view is remembered first so UpdateView can scroll back to it.
		/// </summary>
		public IView MaximizedView
		{
			get {
				return m_maximizedView;
			}
			set {
				m_scrollToView = m_maximizedView;
				SetPropetyValue (ref m_maximizedView, value);
			}
		}

		public void UpdateCommands (IView view, ICommand primary, ICommand secondary)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			tileView?.UpdateCommands (primary, secondary);
		}
		
		public int BackgroundColor {
			get {
				return ((SolidColorBrush) m_scroll.Background).Color.ToInt();
			}
			set {
				m_scroll.Background = Platform.GetColorBrush( value );
			}
		}

		public int ViewBorderColor
		{
			get;
			set;
		}
		
		public int ViewMargin {
			get {
				return m_viewMargin;
			}
			set {
				SetPropetyValue (ref m_viewMargin, value);
			}
		}
		
		/// <summary>
		/// Adds or removes trailing star columns until the count equals value, so all columns share
		/// the width equally.
		/// </summary>
		public int Columns 
		{
			get {
				return m_grid.ColumnDefinitions.Count;
			}
			set {
				while (m_grid.ColumnDefinitions.Count > value) {
					m_grid.ColumnDefinitions.RemoveAt (m_grid.ColumnDefinitions.Count - 1);
				}
				
				while (m_grid.ColumnDefinitions.Count < value) {
					m_grid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				}
			}
		}

		public int Rows
		{
			get{
				return m_grid.RowDefinitions.Count;
			}
			set {				
				while (m_grid.RowDefinitions.Count > value) {
					m_grid.RowDefinitions.RemoveAt(m_grid.RowDefinitions.Count - 1);
				}
				
				while (m_grid.RowDefinitions.Count < value) {
					m_grid.RowDefinitions.Add (new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
				}
			}
		}

		/// <summary>
		/// Fixed-mode placement on m_grid by cell and span, with header mode 2 and no column
		/// spanning.
		/// </summary>
		public void InsertView (int column, int row, int colSpan, int rowSpan, object view)
		{
			var tileView = new GridViewItem (this, (IView)view, 2, false, GridUnit.Logical (1), this.IsFlexible);
			m_grid.Children.Add (tileView);
			Grid.SetColumn (tileView, column);
			Grid.SetColumnSpan (tileView, colSpan);
			Grid.SetRow (tileView, row);
			Grid.SetRowSpan (tileView, rowSpan);
		}
					
		public event EventHandler<HeaderClickEventArgs> HeaderClick;
		
		public void ShowHeader (IView view, bool show)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {
				tileView.IsHeaderVisible = show;
			}
		}

		public void ExpandView (IView view, bool expand)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {
				tileView.IsExpanded = expand;
				RequestLayout();
				
				var viewExpanded = ViewExpanded;
				if (viewExpanded != null) {
					viewExpanded (this, new ViewExpandedEventArgs { IsExpanded = expand, View = view });
				}
			}
		}
		
		public event EventHandler<ViewExpandedEventArgs> ViewExpanded;

		public bool IsViewExpanded (IView view)
		{
			var tileView = GridViewItem.ItemFromView (Panel, view);
			return tileView != null ? tileView.IsExpanded : false;
		}
		
		/// <summary>
		/// Updates the tab at the same index, which relies on tabs and tiles staying aligned.
		/// </summary>
		public void SetViewHeaderImage (IView view, string image)
		{
			var panel = this.Panel;
			for (int i = 0; i < panel.Children.Count; i++) {
				var gridViewItem = panel.Children[i] as GridViewItem;
				if (gridViewItem?.View == view) {
					gridViewItem.IconName = image;
					m_tabs.Items [i].ImageName = image;
					break;
				}
			}
		}
		
		/// <summary>
		/// Returns 0 for no header, 1 for a header with icon and 2 for a header without;
		/// ShowViewHeader takes the same encoding.
		/// </summary>
		public int IsViewHeaderVisible (IView view)
		{
			var tileView = GridViewItem.ItemFromView (Panel, view);
			if (tileView != null && tileView.IsHeaderVisible) {
				return tileView.IsIconVisible ? 1 : 2;
			}
			return 0;
		}
		
		public void ShowExpandButton (IView view, bool visible)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null && tileView.IsHeaderVisible) {
				tileView.Header.IsExpandVisible = visible;
			}
		}
		
		public void SetViewHeaderTitle (IView view, string title)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {
				tileView.Label = title;
			}
		}
		
		public void SetViewHeaderWrapTitle (IView view, bool wrap)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {
				tileView.SetHeaderWrapTitle (wrap);
			}
		}
		
		public void SetViewHeaderSubtitle (IView view, string subtitle)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {
				tileView.Header.SetSubtitle (subtitle);
			}
		}

		/// <summary>
		/// Shows the card without its card look: on the form background, without the header's border.
		/// </summary>
		public void SetViewFlat (IView view)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView == null) {
				return;
			}
			tileView.Background = Platform.AppStyle.FormBackground;
			tileView.Header.Background = tileView.Background;
			tileView.Header.BorderBrush = null;
			(view as IDetailView)?.SetBackgroundColor (Platform.AppStyle.FormBackground);
		}

		public void ShowViewHeader (IView view, int visible)
		{
			var tileView = GridViewItem.ItemFromView (this.Panel, view);
			if (tileView != null) {			
				tileView.IsHeaderVisible = visible > 0;
				tileView.IsIconVisible = (visible == 1);
			}
		}

		public void SetVerticalScrollPosition (int offset)
		{
			if (m_scroll != null) {
				m_scroll.ChangeView (null, offset, null);
			}
		}

		public IForm Form {
			get;
			set;
		}

		public string Name
		{
			get {
				return BaseForm.GetName (this);
			}
		}

		public bool IsVisible
		{
			get  {
				return m_isVisible;
			}
			set {
				m_isVisible = value;
				((BaseForm)Form).NotifyChildVisibleChanged (this, value);
			}
		}

		/// <summary>
		/// The container that holds the tiles: the canvas in flexible mode, the grid otherwise.
		/// </summary>
		Panel Panel 
		{
			get {
				return IsFlexible ? (Panel)m_panel : m_grid;
			}
		}

		bool _layoutStrict;
		public bool IsLayoutStrict
		{
			get => _layoutStrict;
			set => SetPropetyValue (ref _layoutStrict, value);
		}

		bool _singleCardExpand;
		public bool IsSingleCardExpand
		{
			get => _singleCardExpand;
			set => SetPropetyValue (ref _singleCardExpand, value);
		}

		bool _disableSingleCardAutoHeight;
		public bool DisableSingleCardAutoHeight
		{
			get => _disableSingleCardAutoHeight;
			set => SetPropetyValue (ref _disableSingleCardAutoHeight, value);
		}

		/// <summary>
		/// Values below 9 select the column rule that limits columns to the number of visible
		/// cards.
		/// </summary>
		public int ConfigVersion { get; set;}
	}
}

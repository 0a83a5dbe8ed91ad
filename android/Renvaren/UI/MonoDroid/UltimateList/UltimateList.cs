using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.Accessibility;
using Android.Views.InputMethods;
using Android.Widget;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.SmartGrid;
using Renvaren.UI;
using Renvaren.UI.MonoDroid;
using Renvaren.UI.MonoDroid.UltimateList;
using Renvaren.UI.MonoDroid.UltimateList.Cells;
using Renvaren.UI.DalveRo;
using Action = System.Action;
using AccessibilityAction = Android.Views.Accessibility.Action;
using Color = Android.Graphics.Color;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Platform = Renvaren.UI.MonoDroid.Platform;

namespace Renvaren.UI.MonoDroid.UltimateList
{
	public class UltimateList : ScrollView, IFilterListView, IListView, IView, IListSearchButtons, IWSListView, IFilterView, IViewEx, IPullToRefresh, IFilterGroupView, IVoiceControlContainer, IVoiceControlFocus
	{
		/// <summary>
		/// Raises RowClick only when Caption is exactly "Work Crew Employee"; for every caption it
		/// then scrolls the current selection into view without animation.
		/// </summary>
		public void OnRowEntered()
		{
			if (this.Caption == "Work Crew Employee")
				if (this.RowClick != null)
					this.RowClick(this, EventArgs.Empty);
			ScrollToRow(SelectedIndex, false);
		}

		public bool UseBarcodeButton 
		{ 
			get{ return _useBarcodeButton; } 
			// The flag is stored in every case and forwarded to the search bar only when a search
			// row with a bar currently exists.
			set
			{ 
				_useBarcodeButton = value; 
				if(_searchRowView != null && _searchRowView.SearchBar != null) 
					_searchRowView.SearchBar.UseBarcodeButton = _useBarcodeButton; 
			} 
		}
		private bool _useBarcodeButton;

		/// <summary>
		/// Raised at the end of the DataSource setter with a null sender and null arguments, after
		/// the list has already been reset for the new source.
		/// </summary>
		public event EventHandler<EventArgs> DataSourceRefreshEvent;

		public UltimateList(Android.Content.Context context)
			: base(context)
		{
			Initialize();
		}

		/// <summary>
		/// Used when the runtime wraps an existing Java object; this path does not run Initialize,
		/// so the collections, paint and default indices set up there are not created here.
		/// </summary>
		protected UltimateList(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Sets up the defaults that the layout code relies on: -1 marks "none" for selection,
		/// edited row, edited cell, and header and footer templates, and one item per line is the
		/// starting line limit.
		/// </summary>
		private void Initialize()
		{
			this.SetBackgroundColor(Design.AppColors.ListBackground);
			CanClearFocus = true;
			// A fresh object serves as a sentinel: IsLoadingRow compares item data to it by
			// reference, so a data item equal to this object is drawn as a loading row.
			LoadingIndicator = new object();
			EnableLongPress = true;

			// This paint is used only by OnDraw for the text shown when the list has no rows.
			_paint = new Paint();
			_paint.TextSize = Platform.Scale(14f);
			_paint.SetTypeface(FontFactory.Default);
			_paint.AntiAlias = true;
			_paint.SubpixelText = true;
			_paint.Color = Color.LightGray;

			_cachedRows = new Dictionary<Type, List<RowView>>();
			_visibleRows = new List<RowView>();
			_rowTemplates = new List<RowTemplate>();
			_maxColumns = 1;
			_maxRows = 1;
			_selectedIndex = -1;
			_rowInEdit = -1;
			_cellInEdit = -1;
			_headerTemplateIndex = -1;
			_footerTemplateIndex = -1;
			_separatorColor = Design.AppColors.ListSeparator;
			// Assigning through the property runs its setter, which calls Reset only when the
			// value differs from the field's current value.
			ScrollOrientation = ScrollOrientation.Vertical;
			// Children may draw into the padding area, which holds the header and footer;
			// DrawChild clips ordinary rows back to the padded area by hand instead.
			SetClipToPadding(false);

			// Makes the list itself reachable by accessibility services unless a caller has
			// already chosen a value.
			if (ImportantForAccessibility == ImportantForAccessibility.Auto)
				ImportantForAccessibility = ImportantForAccessibility.Yes;
		}

		/// <summary>
		/// Static, so every list instance shares it; UpdateDefaultChunkSize rewrites it from the
		/// current view and template sizes and never sets it below 20.
		/// </summary>
		private static int DefaultDataChunkSize = 20;

		/// <summary>
		/// Shared by all instances and filled once, the first time a cell carrying the NotHighlight
		/// flag is added while it is still zero.
		/// </summary>
		internal static int HighlightColor;

		private SearchRowView _searchRowView;
		private List<IListSearchButton> _searchButtons;

		/// <summary>
		/// Recycled row views keyed by their concrete type, so GetRowView&lt;T&gt; only reuses a
		/// view of the requested class.
		/// </summary>
		private Dictionary<Type, List<RowView>> _cachedRows;
		/// <summary>
		/// Rows currently attached as children, in data order: entry i shows data row
		/// _firstVisibleRowIndex + i. Many methods convert between list and visible indices with
		/// this rule.
		/// </summary>
		private List<RowView> _visibleRows;

		/// <summary>
		/// Data index and frame of the first attached row; OnLayout uses them as the anchor from
		/// which it fills the bounds in both directions.
		/// </summary>
		private int _firstVisibleRowIndex;
		private Rectangle _firstVisibleRowFrame;

		/// <summary>
		/// Number of items in the last line that OnLayout laid out; the next pass uses it to
		/// continue a partly filled line and to size a short trailing line.
		/// </summary>
		private int _lastRowItems;
		/// <summary>
		/// Item count and size of the last, possibly partial, line seen by
		/// UpdateContentSizeOrFindRowRect, so that appending rows can resume that line instead of
		/// starting over.
		/// </summary>
		private int _lastContentRowItems;
		private Size _lastContentRowSize;
		/// <summary>
		/// When set, the next OnLayout sends every attached row to the cache and rebuilds the
		/// visible rows from the anchor.
		/// </summary>
		private bool _fullLayout;

		private int _maxColumns;
		private int _maxRows;
		private ScrollOrientation _scrollOrientation;

		private string _caption;
		private FilterGroup _filterGroup;
		private string _emptyFilterText;

		private object _dataSource;
		private DataSource _data;

		private List<RowTemplate> _rowTemplates;
		private int _templateIndex;
		private int _selectedTemplateIndex;
		private int _selectedIndex;
		/// <summary>
		/// List index of the row whose cell editor is open, or -1; OnDataChanged shifts it on
		/// inserts and OnEditingEnded turns it into a visible index before resetting it.
		/// </summary>
		private int _rowInEdit;
		private int _cellInEdit;
		/// <summary>
		/// Page count and current page from RecalculatePages; the count is capped at 10.
		/// </summary>
		private int _pages;
		private int _currentPage;

		private Color _separatorColor;
		private Paint _paint;
		private Size _lastContentSize;

		/// <summary>
		/// While true, _RaiseFilterChanged raises nothing; it is set around programmatic changes to
		/// the search text.
		/// </summary>
		private bool _ignoreFilterChangedEvent;
		private bool _closeSearch;
		/// <summary>
		/// Last known filter text, trimmed; it seeds a newly created search row and is refreshed
		/// from the search row when FilterText is read.
		/// </summary>
		private string _filterText;

		private HeaderFooterRowView _header;
		private HeaderFooterRowView _footer;
		/// <summary>
		/// Template indices used for the header and footer when no TemplateSelector is set; -1
		/// means none.
		/// </summary>
		private int _headerTemplateIndex;
		private int _footerTemplateIndex;
		/// <summary>
		/// Wrap the header and footer data; a header or footer view exists only while its data item
		/// is set and a valid template resolves for it.
		/// </summary>
		private DataSourceItem _headerDataItem;
		private DataSourceItem _footerDataItem;

		private Paint _splitterPaint;
		/// <summary>
		/// While a header column splitter is dragged, Draw paints a vertical line at _splitterX
		/// across the padded height.
		/// </summary>
		private float _splitterX;
		private bool _drawSplitter;

		/// <summary>
		/// Reused runnable that posts RequestLayout when a layout request arrives during a layout
		/// pass.
		/// </summary>
		private ActionRunnable _requestLayoutRunnable;

		/// <summary>
		/// Set on touch-down outside every child so that the matching touch-up unslides the first
		/// slid row.
		/// </summary>
		private bool _checkToUnslide;
		private Rect _hitRectTmp;

		/// <summary>
		/// Index of the row that has voice-control focus, and whether the list itself holds voice
		/// focus; together they decide which row gets the highlight border.
		/// </summary>
		private int _voiceFocusIndex;
		private bool _hasVoiceFocus;

		private ItemAccessibilityDelegate _itemAccessibilityDelegate;
		/// <summary>
		/// Visible range reported by the last scroll accessibility event, used to drop repeated
		/// scroll events for the same range.
		/// </summary>
		private int _lastAccessibilityScrollEventFirstVisibleIndex;
		private int _lastAccessibilityScrollEventLastVisibleIndex;

		/// <summary>
		/// Scroll offset seen by the previous _DidScroll call, used to work out the scroll
		/// direction and distance for moving the search row.
		/// </summary>
		private Point _lastContentOffset;
		private Point _dragStartOffset;

		/// <summary>
		/// Tears down in an order that keeps callbacks from reaching a half-disposed list: posted
		/// work is removed first, then child views, then each owned view is unhooked from its
		/// events before it is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				var form = AppForm.SafeInstance;
				if (form != null)
					form.RemoveCallbacks(RaisePagesChanged);

				// Children are detached before the row, header, footer and search views are
				// disposed below.
				RemoveAllViews();

				if (_requestLayoutRunnable != null)
				{
					RemoveCallbacks(_requestLayoutRunnable);
					_requestLayoutRunnable.Dispose();
					_requestLayoutRunnable = null;
				}

				if (_searchRowView != null)
				{
					_searchRowView.SearchChanged -= OnSearchChanged;
					_searchRowView.SearchButtonClick -= OnSearchButtonClick;
					_searchRowView.Dispose();
					_searchRowView = null;
				}
				_searchButtons = null;

				if (_splitterPaint != null)
				{
					_splitterPaint.Dispose();
					_splitterPaint = null;
				}

				if (_header != null)
				{
					_header.CellClick -= OnCellClick;
					_header.SplitterChanged -= OnHeaderSplitterChanged;
					_header.DrawSplitter -= OnDrawSplitter;
					_header.Dispose();
					_header = null;
				}

				if (_footer != null)
				{
					_footer.CellClick -= OnCellClick;
					_footer.Dispose();
					_footer = null;
				}

				if (_headerDataItem != null)
				{
					_headerDataItem.Dispose();
					_headerDataItem = null;
				}

				if (_footerDataItem != null)
				{
					_footerDataItem.Dispose();
					_footerDataItem = null;
				}

				// Cached rows were already unhooked from the list's events when they entered the
				// cache, so they only need disposing.
				if (_cachedRows != null)
				{
					foreach (List<RowView> list in _cachedRows.Values)
					{
						foreach (RowView rowView in list)
							rowView.Dispose();
						list.Clear();
					}
					_cachedRows.Clear();
					_cachedRows = null;
				}

				// Attached rows still carry the handlers added in GetRowView, so they are unhooked
				// here before disposal.
				if (_visibleRows != null)
				{
					foreach (RowView rowView in _visibleRows)
					{
						var rowView2 = rowView as ListTemplateRowView;
						if (rowView2 != null)
						{
							rowView2.TemplateSelector = null;
							rowView2.InnerRowClick -= OnInnerRowClick;
						}
						var templateRowView = rowView as TemplateRowView;
						if (templateRowView != null)
						{
							templateRowView.RowClick -= OnRowClick;
							templateRowView.ButtonClick -= OnButtonClick;
							templateRowView.CellClick -= OnCellClick;
							templateRowView.SlideStarting -= OnRowSlideStarting;
							templateRowView.DataPropertyChanged -= OnDataPropertyChanged;
						}
						rowView.Dispose();
					}
					_visibleRows.Clear();
					_visibleRows = null;
				}

				// The adapter is destroyed first; the raw source is then detached from the
				// MoveNextCompleted handler that CreateData added through reflection.
				DestroyData();

				if (_dataSource != null)
				{
					EventInfo eventInfo = _dataSource.GetType().GetEvent("MoveNextCompleted");
					if (eventInfo != null)
					{
						// A new delegate for the same target and method compares equal to the one
						// added earlier, so this removes the original subscription.
						eventInfo.GetRemoveMethod().Invoke(_dataSource, new object[] {
              new EventHandler(OnMoveNextCompleted)
            });
					}
					_dataSource = null;
				}

				if (_rowTemplates != null)
				{
					_rowTemplates.Clear();
					_rowTemplates = null;
				}

				if (_hitRectTmp != null)
				{
					_hitRectTmp.Dispose();
					_hitRectTmp = null;
				}

				if (_itemAccessibilityDelegate != null)
				{
					_itemAccessibilityDelegate.Dispose();
					_itemAccessibilityDelegate = null;
				}
			}
			base.Dispose(disposing);
		}

		#region IListDataSource Members

		// touchables

		public event EventHandler RowClick;

		/// <summary>
		/// Raised with ListButtonEventArgs whose Row has been set to the list index of the row that
		/// owns the button.
		/// </summary>
		public event EventHandler<ListButtonEventArgs> ButtonClick;

		// "properties"

		public List<RowTemplate> RowTemplates
		{
			// Template indices used by selectors and by HeaderTemplateIndex or FooterTemplateIndex
			// refer to positions in this list.
			get { return _rowTemplates; }
		}

		public ScrollOrientation ScrollOrientation
		{
			get { return _scrollOrientation; }
			// Changing the orientation resets scroll position, selection, editing state and cached
			// cell frames, because every line geometry depends on it.
			set
			{
				if (_scrollOrientation != value)
				{
					_scrollOrientation = value;
					Reset(true);
				}
			}
		}

		public int RowCount
		{
			// Counts only items loaded into the adapter so far; with chunked loading it can grow
			// while layout and index lookups run.
			get
			{
				if (_data == null)
					return 0;
				return _data.Count;
			}
		}

		public int MaxItems
		{
			// Limit on items per line: MaxColumns for vertical scrolling, MaxRows for horizontal;
			// 0 disables the limit, since every check tests maxItems > 0.
			get
			{
				if (ScrollOrientation == ScrollOrientation.Vertical)
					return MaxColumns;
				return MaxRows;
			}
		}

		// paging

		public event EventHandler PagesChanged;

		public int Pages
		{
			get { return _pages; }
		}

		public int CurrentPage
		{
			get { return _currentPage; }
		}

		/// <summary>
		/// When set, GetRowTemplate uses it ahead of TemplateSelector and the template indices.
		/// </summary>
		internal Func<object, bool, RowTemplate> ListTemplateSelector { get; set; }

		#endregion

		/// <summary>
		/// When true, the end of a drag or fling scrolls so that the first visible row is fully
		/// shown.
		/// </summary>
		public bool Snap { get; set; }
		/// <summary>
		/// When false, FinishEditing ends the active cell editor but leaves the focused text field
		/// focused.
		/// </summary>
		public bool CanClearFocus { get; set; }

		public int SearchBarHeight
		{
			// Zero when no search row exists.
			get
			{
				if (_searchRowView == null)
					return 0;
				return _searchRowView.Height;
			}
		}

		public int HeaderHeight 
		{
			get
			{
				// Derived from the template, not from a laid-out view, so it is 0 whenever no
				// header data is set or the header template index is out of range.
				RowTemplate template = GetHeaderOrFooterTemplate(true);
				if(template == null)
					return 0;

				return template.GetSize().Height;
			}
		}

		public int FooterHeight
		{
			get 
			{
				RowTemplate template = GetHeaderOrFooterTemplate(false);
				if(template == null)
					return 0;

				return template.GetSize().Height;
			}
		}

		/// <summary>
		/// The padded visible area in content coordinates, because the scroll offset is added. For
		/// example padding top 40, ScrollY 100 and height 500 give Y 140 and height 460 when bottom
		/// padding is 0.
		/// </summary>
		public Rectangle Bounds
		{
			get
			{
				int x = PaddingLeft;
				int y = PaddingTop;
				return new Rectangle(ScrollX + x, ScrollY + y, Width - x - PaddingRight, Height - y - PaddingBottom);
			}
		}

		public override Size ContentSize
		{
			get { return base.ContentSize; }
			set
			{
				// Each content size change recomputes the page count and current page.
				base.ContentSize = value;
				RecalculatePages();
			}
		}

		/// <summary>
		/// A change that keeps the width only recomputes the content size; any other change clears
		/// cached row sizes, rebuilds the header and footer and reloads, because template sizes can
		/// depend on the width.
		/// </summary>
		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			var dh = 0;

			// Cell frames cached by the templates were computed for the old size, so they are
			// cleared before any new size is measured.
			ClearTemplateCellFrames();
			UpdateDefaultChunkSize();

			if (((oldw == w) && (oldh != h)))
			{
				UpdateContentSizeOrFindRowRect(0, -1);
			}
			else
			{
				if (_data != null)
				{
					for (int i = 0; i < _data.Count; i++)
					{
						DataSourceItem item = _data[i];
						if (item != null)
							item.RowSize = null;
					}
				}

				if (_headerDataItem != null)
					_headerDataItem.RowSize = null;
				if (_footerDataItem != null)
					_footerDataItem.RowSize = null;

				// If the header or footer changed, the top padding moves by dh; the search row is
				// shifted by the same amount below.
				int paddingTop = PaddingTop;
				UpdateHeaderAndFooter();
				int paddingNewTop = PaddingTop;
				if (paddingTop != paddingNewTop)
					dh = paddingNewTop - paddingTop;

				// A reload may move the anchor; in vertical mode the first visible row is then
				// stepped back to the start of its line so the line is shown whole.
				int firstRowIndex = _firstVisibleRowIndex;
				ReloadData();

				if (firstRowIndex != _firstVisibleRowIndex && ScrollOrientation == ScrollOrientation.Vertical)
				{
					// line up first visible row, try to show full row line
					_fullLayout = true;
					Rectangle bounds = Bounds;
					Rectangle firstRowFrame = new Rectangle(UpdateContentSizeOrFindRowRect(0, firstRowIndex).Location, Size.Empty);
					// Walks back over earlier rows while each still fits left of the current one.
					// Rows of width 100 with row 7 at x 200 step back to row 6 at 100 and row 5 at
					// 0, then stop because Left is no longer greater than bounds.Left.
					while (firstRowIndex > 0 && firstRowFrame.Left > bounds.Left)
					{
						Size firstRowSize = ShrinkRowSizeIfNeeded(GetRowSize(firstRowIndex - 1));
						if (firstRowFrame.Left - firstRowSize.Width >= bounds.Left)
						{
							--firstRowIndex;
							firstRowFrame.Offset(-firstRowSize.Width, 0);
						}
						else
							break;
					}
					_firstVisibleRowIndex = firstRowIndex;
					_firstVisibleRowFrame = firstRowFrame;
					ScrollTo(ScrollX, _firstVisibleRowFrame.Top);
				}

				this.ScrollToRow(SelectedIndex, false);
			}

			// set new bounds for search bar on size change
			if (_searchRowView != null)
				_searchRowView.SetLayout(_searchRowView.Left, _searchRowView.Top + dh, w, _searchRowView.Bottom + dh);

			// The base class sees the new size only after the list state has been rebuilt.
			base.OnSizeChanged(w, h, oldw, oldh);
		}

		protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
		{
			base.OnScrollChanged(l, t, oldl, oldt);

			// The page index follows the scroll position, and _DidScroll moves the search row
			// along with the scroll.
			RecalculatePages();

			_DidScroll();
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// With an unspecified mode and zero size, the height becomes the tallest row template
			// (header and footer excluded) times MaxItems: templates 48 and 60 high with MaxItems
			// 2 give exactly 120.
			int limitedHeight = MeasureSpec.GetSize(heightMeasureSpec);
			MeasureSpecMode heightMeasureMode = MeasureSpec.GetMode(heightMeasureSpec);
			if (heightMeasureMode == MeasureSpecMode.Unspecified && limitedHeight == 0)
			{
				var maxTemplHeight = 0;
				RowTemplate headerTemplate = GetHeaderOrFooterTemplate(true);
				RowTemplate footerTemplate = GetHeaderOrFooterTemplate(false);
				foreach (var tmpl in _rowTemplates)
				{
					if (!ReferenceEquals(tmpl, headerTemplate) && !ReferenceEquals(tmpl, footerTemplate))
					{
						var templSize = tmpl.GetSize();
						if (maxTemplHeight < templSize.Height)
							maxTemplHeight = templSize.Height;
					}
				}

				maxTemplHeight *= MaxItems;
				heightMeasureSpec = MeasureSpec.MakeMeasureSpec(maxTemplHeight, MeasureSpecMode.Exactly);
			}
			else if (heightMeasureMode == MeasureSpecMode.AtMost)
			{
				// With an AtMost limit, the content size is computed first so the list can shrink
				// to its rows plus header and footer heights when they need less than the limit.
				UpdateContentSizeOrFindRowRect(0, -1);
				var contentHeight = ContentSize.Height;
				RowTemplate headerTemplate = GetHeaderOrFooterTemplate(true);
				RowTemplate footerTemplate = GetHeaderOrFooterTemplate(false);
				contentHeight += (headerTemplate != null ? headerTemplate.GetSize().Height : 0);
				contentHeight += (footerTemplate != null ? footerTemplate.GetSize().Height : 0);
				if (contentHeight < limitedHeight)
					heightMeasureSpec = MeasureSpec.MakeMeasureSpec(contentHeight, heightMeasureMode);
			}

			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}

		/// <summary>
		/// Lays out in three passes: keep rows that still intersect the bounds and recycle the
		/// rest, fill lines backwards from the first visible row, then fill forwards after the last
		/// one, loading data chunks when the end of the loaded rows is reached.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			Rectangle bounds = Bounds;

			// The header is placed at the current scroll offset on each pass, so it stays pinned
			// at the top of the view while rows scroll under it.
			if (_header != null)
			{
				if (_header.IsLayoutRequested)
				{
					Size size = _header.Template.GetSize();
					_header.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly),
									MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.Exactly));
				}

				int top = ScrollY;
				_header.Layout(bounds.Left, top, bounds.Right, top + _header.MeasuredHeight);
			}

			// The footer is pinned the same way at the bottom edge of the visible area.
			if (_footer != null)
			{
				if (_footer.IsLayoutRequested)
				{
					Size size = _footer.Template.GetSize();
					_footer.Measure(MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly),
									MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.Exactly));
				}

				int bottom = ScrollY + Height;
				_footer.Layout(bounds.Left, bottom - _footer.MeasuredHeight, bounds.Right, bottom);
			}

			// In horizontal mode the search row takes a strip at the top, so rows are laid out
			// below it.
			if (ScrollOrientation == ScrollOrientation.Horizontal && _searchRowView != null)
			{
				bounds.Y += _searchRowView.Height;
				bounds.Height -= _searchRowView.Height;
			}

			if (_searchRowView != null && _searchRowView.IsLayoutRequested)
			{
				_searchRowView.Measure(MeasureSpec.MakeMeasureSpec(_searchRowView.Width, MeasureSpecMode.Exactly),
							   MeasureSpec.MakeMeasureSpec(_searchRowView.Height, MeasureSpecMode.Exactly));
				_searchRowView.Layout(_searchRowView.Left, _searchRowView.Top, _searchRowView.Right, _searchRowView.Bottom);
			}

			// Rows kept in this pass are collected in tmpViews, which becomes the new
			// _visibleRows.
			var tmpViews = new List<RowView>();
			var fullLayout = true;
			for (var i = 0; i < _visibleRows.Count; i++)
			{
				RowView view = _visibleRows[i];
				if (_fullLayout)
				{
					// remove current view
					AddRowToCache(view);
				}
				else
				{
					// A kept row is only re-measured if it asked for layout; its position stays
					// unchanged.
					Rectangle viewRect = GetViewRect(view);
					if (viewRect.IntersectsWith(bounds))
					{
						tmpViews.Add(view);
						if (view.IsLayoutRequested)
						{
							view.Measure(MeasureSpec.MakeMeasureSpec(view.Width, MeasureSpecMode.Exactly),
										 MeasureSpec.MakeMeasureSpec(view.Height, MeasureSpecMode.Exactly));
							view.Layout(view.Left, view.Top, view.Right, view.Bottom);
						}
					}
					else
					{
						// invisible row before screen
						if (ScrollOrientation == ScrollOrientation.Vertical)
						{
							// A row that scrolled fully past the top edge advances the anchor by
							// one, clamped to the last row, and the anchor frame moves to the next
							// attached row.
							if (view.Bottom <= bounds.Top)
							{
								_firstVisibleRowIndex = Math.Min(_firstVisibleRowIndex + 1, RowCount - 1);
								// When the recycled row was the last attached one, a zero-width
								// frame at its right edge stands in for the next position on the
								// same line.
								_firstVisibleRowFrame = i < _visibleRows.Count - 1 ? GetViewRect(_visibleRows[i + 1]) : new Rectangle(view.Right, view.Top, 0, view.Height);
							}
							else if (fullLayout && view.Top >= bounds.Bottom)
							{
								fullLayout = false;

								int tmpCount = tmpViews.Count;
								if (tmpCount > 0)
								{
									int top = tmpViews[tmpCount - 1].Top;
									_lastRowItems = 1;
									for (int j = tmpCount - 2; j >= 0; j--)
									{
										if (tmpViews[j].Top != top)
											break;
										_lastRowItems++;
									}
								}
								else
									_lastRowItems = 0;
							}
						}
						else if (ScrollOrientation == ScrollOrientation.Horizontal)
						{
							// invisible row before screen
							if (view.Right <= bounds.Left)
							{
								_firstVisibleRowIndex = Math.Min(_firstVisibleRowIndex + 1, RowCount - 1);
								_firstVisibleRowFrame = i < _visibleRows.Count - 1 ? GetViewRect(_visibleRows[i + 1]) : new Rectangle(view.Left, view.Bottom, view.Width, 0);
							}
							else if (fullLayout && view.Left >= bounds.Right)
							{
								fullLayout = false;

								int tmpCount = tmpViews.Count;
								if (tmpCount > 0)
								{
									int left = tmpViews[tmpCount - 1].Left;
									_lastRowItems = 1;
									for (int j = tmpCount - 2; j >= 0; j--)
									{
										if (tmpViews[j].Left != left)
											break;
										_lastRowItems++;
									}
								}
								else
									_lastRowItems = 0;
							}
						}
						AddRowToCache(view);
					}
				}
			}
			// From here on _visibleRows holds only the kept rows; an empty list also means no
			// partial last line.
			_fullLayout = false;
			_visibleRows = tmpViews;
			if (_visibleRows.Count == 0)
				_lastRowItems = 0;

			var rowViews = new List<KeyValuePair<RowView, int>>();
			var maxItems = MaxItems;
			// Items are stretched to share the line length equally in vertical mode, or when lines
			// hold one item; otherwise each keeps its own template width or height.
			bool fullSizeLine = maxItems == 1 || ScrollOrientation == ScrollOrientation.Vertical;
			int lineItems = 0;
			// Backward pass: rows before the anchor are placed right to left above or before the
			// current first row, and each new view is inserted at the front.
			int i2 = _firstVisibleRowIndex - 1;
			Rectangle rowRect = _firstVisibleRowFrame;
			int lineSize = ScrollOrientation == ScrollOrientation.Vertical ? _firstVisibleRowFrame.Height : _firstVisibleRowFrame.Width;

			// Continues while rows remain before the anchor and the last placed frame still
			// reaches into the bounds.
			while (i2 >= 0 &&
			((ScrollOrientation == ScrollOrientation.Vertical && rowRect.Bottom > bounds.Top)
			|| (ScrollOrientation == ScrollOrientation.Horizontal && rowRect.Right > bounds.Left)))
			{
				Size size = ShrinkRowSizeIfNeeded(GetRowSize(i2));
				Rectangle newRect = ScrollOrientation == ScrollOrientation.Vertical
				  ? new Rectangle(rowRect.Left - size.Width, rowRect.Bottom - size.Height, size.Width, size.Height)
				  : new Rectangle(rowRect.Right - size.Width, rowRect.Top - size.Height, size.Width, size.Height);
				// A line ends when it holds MaxItems items, or when the next item would cross the
				// leading edge of the bounds after at least one view has been gathered, or lies
				// wholly before that edge.
				if (
					(maxItems > 0 && lineItems == maxItems)
					|| ((ScrollOrientation == ScrollOrientation.Vertical && ((rowViews.Count > 0 && newRect.Left < bounds.Left) || newRect.Right <= bounds.Left))
					|| (ScrollOrientation == ScrollOrientation.Horizontal && ((rowViews.Count > 0 && newRect.Top < bounds.Top) || newRect.Bottom <= bounds.Top)))
					)
				{
					// lay current line items and start new line
					if (rowViews.Count > 0)
						LayoutLine(rowViews, bounds, bounds.Width,
										   ScrollOrientation == ScrollOrientation.Vertical ? rowRect.Bottom - lineSize : rowRect.Right - lineSize, lineSize, fullSizeLine);

					// The new line starts at the trailing edge, right-aligned against bounds.Right
					// in vertical mode, and one line size above or before the previous line.
					newRect.X = (ScrollOrientation == ScrollOrientation.Vertical ? bounds.Right : rowRect.Right - lineSize) - newRect.Width;
					newRect.Y = (ScrollOrientation == ScrollOrientation.Vertical ? rowRect.Bottom - lineSize : bounds.Bottom) - newRect.Height;
					lineSize = 0;

					rowViews.Clear();
					lineItems = 0;
				}

				// Only rows that intersect the bounds get views; the others still count toward
				// line geometry and the item limit.
				if (newRect.IntersectsWith(bounds))
				{
					var rowView = GetRowView(i2);
					rowViews.Insert(0, new KeyValuePair<RowView, int>(rowView, ScrollOrientation == ScrollOrientation.Vertical ? newRect.Width : newRect.Height));
					_visibleRows.Insert(0, rowView);
					InsertView(rowView, 0);
					_firstVisibleRowIndex = i2;
				}

				// lineSize tracks the tallest item of the line in vertical mode and the widest in
				// horizontal mode.
				if (ScrollOrientation == ScrollOrientation.Vertical && lineSize < newRect.Height)
					lineSize = newRect.Height;
				else if (ScrollOrientation == ScrollOrientation.Horizontal && lineSize < newRect.Width)
					lineSize = newRect.Width;

				--i2;
				++lineItems;
				rowRect = newRect;
			}
			// check and layout lines
			if (rowViews.Count > 0)
			{
				LayoutLine(rowViews, bounds, bounds.Width,
								   ScrollOrientation == ScrollOrientation.Vertical ? rowRect.Bottom - lineSize : rowRect.Right - lineSize, lineSize, fullSizeLine);
				rowViews.Clear();
			}

			// calculate scrollable area
			if (_visibleRows.Count > 0)
				_firstVisibleRowFrame = GetViewRect(_visibleRows[0]);

			// Forward pass: starts at the row after the last attached one, or at the padding
			// origin when nothing is attached and the anchor is row 0.
			i2 = _firstVisibleRowIndex + _visibleRows.Count;
			Rectangle nextRowRect = _visibleRows.Count > 0 ?
									GetViewRect(_visibleRows[_visibleRows.Count - 1]) :
									_firstVisibleRowIndex == 0 ? new Rectangle(PaddingLeft, PaddingTop, 0, 0) : _firstVisibleRowFrame;
			lineSize = ScrollOrientation == ScrollOrientation.Vertical ? nextRowRect.Height : nextRowRect.Width;

			var count = RowCount;

			// An empty list whose adapter is not fully loaded gets one chunk here, so the first
			// layout has rows to place.
			if (count == 0 && _data != null && !_data.AllDataLoaded)
			{
				LoadDataChunk(DefaultDataChunkSize);
				count = RowCount;
			}

			// Null-keyed placeholders stand for items already on the last line, so the item limit
			// and positions count them while LayoutLine skips them when placing views.
			for (var idx = 0; idx < _lastRowItems; idx++)
			{
				int rowIdx = _visibleRows.Count - _lastRowItems + idx;
				rowViews.Add(new KeyValuePair<RowView, int>(null, ScrollOrientation == ScrollOrientation.Vertical ? _visibleRows[rowIdx].Width : _visibleRows[rowIdx].Height));
			}

			lineItems = rowViews.Count;
			while (i2 < count &&
				(ScrollOrientation == ScrollOrientation.Vertical && nextRowRect.Top < bounds.Bottom
				|| ScrollOrientation == ScrollOrientation.Horizontal && nextRowRect.Left < bounds.Right))
			{
				Size size = ShrinkRowSizeIfNeeded(GetRowSize(i2));
				Rectangle newRect = ScrollOrientation == ScrollOrientation.Vertical
					? new Rectangle(nextRowRect.Right, nextRowRect.Top, size.Width, size.Height)
					: new Rectangle(nextRowRect.Left, nextRowRect.Bottom, size.Width, size.Height);
				// Same line-break rule as above, tested against the trailing edge; the finished
				// line's item count becomes _lastRowItems.
				if ((maxItems > 0 && lineItems == maxItems) ||
					(ScrollOrientation == ScrollOrientation.Vertical && newRect.Right > bounds.Right || ScrollOrientation == ScrollOrientation.Horizontal && newRect.Bottom > bounds.Bottom))
				{
					if (rowViews.Count > 0)
						LayoutLine(rowViews, bounds, bounds.Width,
							   ScrollOrientation == ScrollOrientation.Vertical ? nextRowRect.Top : nextRowRect.Left, lineSize, fullSizeLine);

					// The next line starts at the leading edge, one line size below or after the
					// previous line.
					newRect.X = ScrollOrientation == ScrollOrientation.Vertical ? bounds.Left : nextRowRect.Left + lineSize;
					newRect.Y = ScrollOrientation == ScrollOrientation.Vertical ? nextRowRect.Top + lineSize : bounds.Top;
					lineSize = 0;

					_lastRowItems = rowViews.Count;
					rowViews.Clear();
					lineItems = 0;
				}

				if (newRect.IntersectsWith(bounds))
				{
					// When nothing is attached yet, the first row placed inside the bounds becomes
					// the anchor.
					if (_visibleRows.Count == 0)
					{
						_firstVisibleRowIndex = i2;
						_firstVisibleRowFrame = newRect;
					}

					var rowView = GetRowView(i2);
					rowViews.Add(new KeyValuePair<RowView, int>(rowView, ScrollOrientation == ScrollOrientation.Vertical ? newRect.Width : newRect.Height));
					InsertView(rowView, _visibleRows.Count);
					_visibleRows.Add(rowView);
				}

				if (ScrollOrientation == ScrollOrientation.Vertical && lineSize < newRect.Height)
					lineSize = newRect.Height;
				else if (ScrollOrientation == ScrollOrientation.Horizontal && lineSize < newRect.Width)
					lineSize = newRect.Width;

				++lineItems;
				++i2;
				nextRowRect = newRect;

				// When the next row to place is the last loaded one and the row just placed starts
				// inside the bounds, another chunk is loaded so filling can continue past it.
				if (i2 == count - 1)
				{
					if (ScrollOrientation == ScrollOrientation.Vertical && newRect.Top < bounds.Bottom
						|| ScrollOrientation == ScrollOrientation.Horizontal && newRect.Left < bounds.Right)
					{
						LoadDataChunk(DefaultDataChunkSize);
						count = RowCount;
					}
				}
			}

			// check and layout lines
			if (rowViews.Count > 0)
			{
				// A trailing line with fewer items than the line before it gets a narrower band so
				// its items keep the same width: with 3 items before, 2 now and width 300, the
				// band is 200 and each item 100.
				Rectangle newBounds = bounds;
				if (fullSizeLine)
				{
					if (rowViews.Count < _lastRowItems)
					{
						if (ScrollOrientation == ScrollOrientation.Vertical)
							newBounds.Width = (newBounds.Width * rowViews.Count) / _lastRowItems;
						else if (ScrollOrientation == ScrollOrientation.Horizontal)
							newBounds.Height = (newBounds.Width * rowViews.Count) / _lastRowItems;
					}
				}
				LayoutLine(rowViews, newBounds, bounds.Width,
								   ScrollOrientation == ScrollOrientation.Vertical ? nextRowRect.Top : nextRowRect.Left, lineSize, fullSizeLine);
				_lastRowItems = rowViews.Count;
				rowViews.Clear();
			}

			if (_visibleRows.Count > 0)
				_firstVisibleRowFrame = GetViewRect(_visibleRows[0]);

			base.OnLayout(changed, l, t, r, b);
		}

		/// <summary>
		/// Places the line's items one after another from bounds.Left or bounds.Top; entries with a
		/// null key only advance the position.
		/// </summary>
		private void LayoutLine(List<KeyValuePair<RowView, int>> lineViews, Rectangle bounds, int width, int startPos, int maxSize, bool fullSize)
		{
			bool isVertical = ScrollOrientation == ScrollOrientation.Vertical;
			int count = lineViews.Count;
			Rectangle viewRect = isVertical ? new Rectangle(bounds.Left, startPos, 0, maxSize) : new Rectangle(startPos, bounds.Top, maxSize, 0);
			// With full size, the line length is split equally among the items; the last item
			// takes up the remainder, for example width 301 with 3 items gives 100, 100 and 101
			// when bounds.Left is 0.
			int itemSize = fullSize && count > 0 ? (isVertical ? bounds.Width : bounds.Height) / count : 0;
			for (int i = 0; i < count; i++)
			{
				var item = lineViews[i];
				if (ScrollOrientation == ScrollOrientation.Vertical)
				{
					viewRect.Offset(viewRect.Width, 0);
					viewRect.Width = fullSize ? itemSize : item.Value;
					if (fullSize && bounds.Right - viewRect.Right < count)
						viewRect.Width += bounds.Right - viewRect.Right;
				}
				else
				{
					viewRect.Offset(0, viewRect.Height);
					viewRect.Height = fullSize ? itemSize : item.Value;
				}
				if (item.Key != null)
				{
					var templatedRowView = item.Key as TemplateRowView;
					if (templatedRowView != null)
					{
						// Each template row gets a bottom border; a right border is added in
						// horizontal mode, or when a stretched item stops short of the right edge,
						// so separators appear between items but not after the last one.
						RowView.RowBorder borders = RowView.RowBorder.Bottom;
						if (!isVertical || (fullSize && viewRect.Right + count < width))
							borders |= RowView.RowBorder.Right;
						templatedRowView.Border = borders;
					}
					item.Key.Measure(MeasureSpec.MakeMeasureSpec(viewRect.Width, MeasureSpecMode.Exactly),
									MeasureSpec.MakeMeasureSpec(viewRect.Height, MeasureSpecMode.Exactly));
					item.Key.Layout(viewRect.Left, viewRect.Top, viewRect.Right, viewRect.Bottom);
				}
			}
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			// Set by OnDrawSplitter while a header splitter is dragged and cleared when the drag
			// ends.
			if (_drawSplitter)
			{
				int scrollY = ScrollY;
				canvas.DrawLine(_splitterX, scrollY + PaddingTop, _splitterX, scrollY + Height - PaddingBottom, _splitterPaint);
			}
		}

		/// <summary>
		/// Ordinary rows are clipped to the padded area so they do not paint over the header or
		/// footer, which sit in the padding; those two and the refresh indicator are drawn
		/// unclipped.
		/// </summary>
		protected override bool DrawChild(Canvas canvas, View child, long drawingTime)
		{
			var clip = child != _header && child != _footer && child != RefreshIndicatorView;
			var state = 0;
			if (clip)
			{
				state = canvas.Save(SaveFlags.Clip);

				var scrollX = ScrollX;
				var scrollY = ScrollY;
				canvas.ClipRect(scrollX + PaddingLeft, scrollY + PaddingTop, scrollX + Width - PaddingRight, scrollY + Height - PaddingBottom);
			}

			var ret = base.DrawChild(canvas, child, drawingTime);

			if (clip)
				canvas.RestoreToCount(state);

			return ret;
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			// With no loaded rows, the text from GetEmptyListText is measured to the inset bounds
			// width and drawn centered inside them.
			if (RowCount == 0)
			{
				var textCreator = GetEmptyListText;
				if (textCreator != null)
				{
					string text = textCreator(this);
					if (!string.IsNullOrEmpty(text))
					{
						EdgeInsets inset = ContentInset;
						Rectangle bounds = Bounds;
						bounds.X += inset.Left;
						bounds.Y += inset.Top;
						bounds.Width -= inset.Left + inset.Right;
						bounds.Height -= inset.Top + inset.Bottom;
						var density = Context.Resources.DisplayMetrics.Density;
						int lineCount;
						Size textSize = bounds.Size;
						textSize.Height = TextDrawer.GetTextHeight(text, _paint, textSize.Width, density, out lineCount);
						bounds.X = (bounds.Width - textSize.Width) / 2;
						bounds.Y = (bounds.Height - textSize.Height) / 2;
						bounds.Size = textSize;
						TextDrawer.DrawText(canvas, text, bounds, Paint.Align.Center, _paint, true, density);
					}
				}
			}
		}

		public override bool OnTouchEvent(MotionEvent ev)
		{
			// Only the first pointer is examined; everything is still passed to the base class.
			if (ev.ActionIndex == 0)
			{
				MotionEventActions action = ev.ActionMasked;
				// On touch-down, a touch outside every child sets _checkToUnslide so the next
				// touch-up closes an open slid row.
				if (RowCount > 0 && _visibleRows.Count > 0 && action == MotionEventActions.Down)
				{
					_checkToUnslide = true;
					for (var i = 0; i < ChildCount; i++)
					{
						View view = GetChildAt(i);
						var x = (int)ev.GetX();
						var y = (int)ev.GetY();
						if (_hitRectTmp == null)
							_hitRectTmp = new Rect();
						view.GetHitRect(_hitRectTmp);
						if (_hitRectTmp.Contains(x, y))
						{
							_checkToUnslide = false;
							break;
						}
					}
				}
				else if (action == MotionEventActions.Up)
				{
					// A touch-up inside the bounds of an empty list raises EmptyListClick.
					if (RowCount == 0)
					{
						if (Bounds.Contains((int)ev.GetX(), (int)ev.GetY()))
						{
							if (EmptyListClick != null)
								EmptyListClick(this, EventArgs.Empty);
						}
					}
					else
					{
						if (_checkToUnslide && _visibleRows.Count > 0)
						{
							foreach (var rowView in _visibleRows)
							{
								if (rowView is TemplateRowView && ((TemplateRowView)rowView).Slided)
								{
									((TemplateRowView)rowView).Unslide();
									break;
								}
							}
						}
					}
				}
			}
			return base.OnTouchEvent(ev);
		}

		/// <summary>
		/// Long presses on the header or footer are ignored; on rows they raise MultiSelectChanged.
		/// Coordinates are shifted by the scroll offset first to match view frames.
		/// </summary>
		protected override void OnLongPress(int x, int y)
		{
			if (RowCount > 0)
			{
				base.OnLongPress(x, y);
				x += ScrollX;
				y += ScrollY;
				if (_header != null && GetViewRect(_header).Contains(x, y) || _footer != null && GetViewRect(_footer).Contains(x, y))
					return;
				if (this.MultiSelectChanged != null)
					this.MultiSelectChanged(this, EventArgs.Empty);
			}
		}

		public override bool DispatchKeyEvent(KeyEvent e)
		{
			// If no child handled a key-down and a child has focus, the list's own key handling
			// runs, so arrow keys still move the selection while a row holds focus.
			var handled = base.DispatchKeyEvent(e);
			if (!handled && FocusedChild != null && e.Action == KeyEventActions.Down)
				handled = OnKeyDown(e.KeyCode, e);
			return handled;
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			return ProcessKeyEvent(keyCode, 1, e);
		}

		public override bool OnKeyMultiple(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			return ProcessKeyEvent(keyCode, repeatCount, e);
		}

		/// <summary>
		/// Key-up goes through ProcessKeyEvent, which acts only on actions other than Up, so it
		/// does not handle key-ups.
		/// </summary>
		public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
		{
			return ProcessKeyEvent(keyCode, 1, e);
		}

		/// <summary>
		/// Edge glow starts below the header and ends above the footer, which both live in the
		/// padding.
		/// </summary>
		protected override int EdgeGlowTopOffset
		{
			get { return PaddingTop; }
		}

		protected override int EdgeGlowBottomOffset
		{
			get { return PaddingBottom; }
		}

		/// <summary>
		/// Recycles all rows on the next layout and recomputes the content size at once; the layout
		/// request is posted when this runs during a layout pass.
		/// </summary>
		public void ReloadData()
		{
			_fullLayout = true;
			UpdateContentSizeOrFindRowRect(0, -1);
			RequestLayoutAndIfNeededAsync();
		}

		/// <summary>
		/// Records voice focus first, then ignores the click while any row is being dragged. A tap
		/// while some row is slid only unslides it; otherwise the tapped row is selected and
		/// RowClick is raised.
		/// </summary>
		private void OnRowClick(object sender, EventArgs e)
		{
			SetVoiceFocusToRowView((RowView)sender);
			if (!this.CanClick())
				return;

			FinishEditing(true, true);

			if (_visibleRows.Count > 0)
      {
        foreach (var rowView in _visibleRows)
        {
          if (rowView is TemplateRowView && ((TemplateRowView)rowView).Slided)
          {
            ((TemplateRowView)rowView).Unslide();
            return;
          }
        }

        // set accessibility selected row
        var row = _visibleRows.IndexOf((RowView)sender) + _firstVisibleRowIndex;
				// Selects without scrolling; an accessibility click event is sent only when a
				// RowClick handler exists.
				this.SetSelectedIndex(row, false);

				if (this.RowClick != null)
				{
					((RowView)sender).SendAccessibilityEvent(EventTypes.ViewClicked);
					this.RowClick(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Cell clicks end any open edit, then either start cell editing through EditingStart or
		/// pass the click on as CellClick; setting CancelRowSelect stops the row click from
		/// selecting.
		/// </summary>
		private void OnCellClick(object sender, CellClickEventArgs e)
		{
			SetVoiceFocusToRowView((RowView)sender);
			if (!this.CanClick())
				return;

			FinishEditing(true, true);

			// Header and footer cells are handled even before any row has been laid out.
			bool forHeaderFooter = sender != null && (sender == _header || sender == _footer);
			if(!(_visibleRows.Count > 0 || forHeaderFooter)) // Android click before layout is performed -> post
			{
				// The deferred handler finds the clicked row by comparing data objects by
				// reference, because the sender view may not be in _visibleRows when the click
				// arrives.
				base.Post(() =>
				{
					if (_visibleRows.Count > 0)
					{
						TemplateRowView sendRow = null;
						foreach (var rowView in _visibleRows)
						{
							var templatedRowView = rowView as TemplateRowView;
							if (templatedRowView != null)
							{
								if (templatedRowView.Slided)
								{
									templatedRowView.Unslide();
									return;
								}
								if (templatedRowView.Data != null && templatedRowView.Data.Data == e.Data)
								{
									sendRow = templatedRowView;
									break;
								}
							}
						}

						if (sendRow != null)
							RaiseEditingStart(sendRow, e.Cell, e.Binding, e.FromKeyboard);
					}
				});
				e.CancelRowSelect = true;
				return;
			}

			// A click while any row is slid only unslides that row and cancels row selection.
			foreach (var rowView in _visibleRows)
			{
				if (rowView is TemplateRowView && ((TemplateRowView)rowView).Slided)
				{
					((TemplateRowView)rowView).Unslide();
					e.CancelRowSelect = true;
					return;
				}
			}

			var templRowView = sender as TemplateRowView;
			if (templRowView != null)
				e.CancelRowSelect = this.RaiseEditingStart(templRowView, e.Cell, e.Binding, e.FromKeyboard);

			if (e.CancelRowSelect)
				return;

			if (this.CellClick != null)
			{
				e.Row = GetRowIndex((RowView)sender);
				this.CellClick(this, e);
			}
		}

		/// <summary>
		/// Editing starts for editable cells, or for clickable cells when the click did not come
		/// from the keyboard. FromKeyboard is also set while another row is in edit, and Action
		/// keeps only the behaviour bits of the cell kind.
		/// </summary>
		private bool RaiseEditingStart(TemplateRowView rowView, int cellIndex, object binding, bool fromKeyboard)
		{
			var row = GetRowIndex(rowView);
			Cell cell = rowView.Template.Cells[cellIndex];
			if (cell != null)
			{
				if (cell.IsEditable || (cell.IsClickable && !fromKeyboard))
				{
					var handler = EditingStart;
					if (handler != null)
					{
						// The cell index is kept so that OnEditingEnded can report which cell
						// finished.
						_cellInEdit = cellIndex;
						var args = new EditingStartEventArgs
						{
							Row = row,
							Cell = cellIndex,
							Binding = binding,
							FromKeyboard = fromKeyboard || _rowInEdit >= 0,
							Action = cell.CellKind & ListCellKind.BehaviorMask
						};
						handler(this, args);
						return args.CancelRowSelect;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns -1 for the header, -2 for the footer, the list index for an attached row, and
		/// also -1 for a view that is not attached.
		/// </summary>
		private int GetRowIndex(RowView rowView)
		{
			int row;
			if (rowView == _header)
				row = -1;
			else if (rowView == _footer)
				row = -2;
			else
			{
				row = _visibleRows.IndexOf(rowView);
				if (row >= 0)
					row += _firstVisibleRowIndex;
			}
			return row;
		}

		/// <summary>
		/// Sets the button's row to the list index of the sending row before raising ButtonClick.
		/// </summary>
		private void OnButtonClick(object sender, ListButtonEventArgs e)
		{
			SetVoiceFocusToRowView((RowView)sender);
			if (!this.CanClick())
				return;
			FinishEditing(true, true);

			if (_visibleRows.Count > 0)
			{
				var handler = ButtonClick;
				if (handler != null)
				{
					e.Row = _visibleRows.IndexOf((RowView)sender) + _firstVisibleRowIndex;
					handler(this, e);
				}
			}
		}

		/// <summary>
		/// Moves the selection to the row holding the clicked inner row and raises InnerRowClick;
		/// the old selection is deselected in place when it is a visible list row, and reloaded
		/// otherwise.
		/// </summary>
		private void OnInnerRowClick(object sender, InnerRowClickEventArgs e)
		{
			if (!this.CanClick())
				return;
			FinishEditing(true, true);

			foreach (var rowView in _visibleRows)
			{
				if (rowView is TemplateRowView && ((TemplateRowView)rowView).Slided)
				{
					((TemplateRowView)rowView).Unslide();
					return;
				}
			}

			// set new selection
			int index = _visibleRows.IndexOf((RowView)sender) + _firstVisibleRowIndex;
			if (index != _selectedIndex)
			{
				int oldIndex = _selectedIndex;
				_selectedIndex = index;
				int oldVisibleIndex = oldIndex - _firstVisibleRowIndex;
				if (oldVisibleIndex >= 0 && oldVisibleIndex < _visibleRows.Count
					&& _visibleRows[oldVisibleIndex] is ListTemplateRowView)
				{
					((ListTemplateRowView)_visibleRows[oldVisibleIndex]).Deselect();
				}
				else
					ReloadRow(oldIndex);
			}
			var handler = InnerRowClick;
			if (handler != null)
			{
				e.Row = index;
				handler(this, e);
			}
		}

		/// <summary>
		/// Blocks a slide while any other row is being dragged, and closes other slid rows so that
		/// at most one stays open.
		/// </summary>
		private void OnRowSlideStarting(object sender, TemplateRowView.SlideStartingEventArgs e)
		{
			foreach (var rowView in _visibleRows)
			{
				if (rowView != sender && rowView is TemplateRowView)
				{
					var templatedRowView = rowView as TemplateRowView;
					if (templatedRowView.Dragging)
					{
						e.Cancel = true;
						return;
					}
					if (templatedRowView.Slided)
						templatedRowView.Unslide();
				}
			}

			if (e.Dragging)
				FinishEditing(true, true);
		}

		/// <summary>
		/// Builds the finish arguments before the editing state is cleared, then redraws the row if
		/// it is still attached.
		/// </summary>
		private void OnEditingEnded(object sender, DataSourceItem item)
		{
			if (item.Editor != null)
			{
				var args = new EditingFinishEventArgs
				{
					Row = _rowInEdit,
					Binding = item.Editor.Cell.CellSource.Data,
					Cell = _cellInEdit,
					Action = item.Editor.Cell.CellKind
				};
				var type = item.Editor.Type;
				args.EditValue = item.Editor.Value;
				// A number editor that ends with a null value is cleared without raising
				// EditingFinish.
				var editFinished = !(type == ListEditor.ListEditorType.Number && args.EditValue == null);

				_cellInEdit = -1;
				// Turns the list index into a visible index; rows scrolled out of view are skipped
				// and show the new value when they are next laid out.
				_rowInEdit -= _firstVisibleRowIndex;
				if (_rowInEdit >= 0 && _rowInEdit < _visibleRows.Count
					&& _visibleRows[_rowInEdit] is TemplateRowView)
				{
					((TemplateRowView)_visibleRows[_rowInEdit]).RedrawContent();
				}
				_rowInEdit = -1;
				item.Editor = null;

				if (editFinished)
				{
					var handler = EditingFinish;
					if (handler != null)
						handler(this, args);
				}
			}
		}

		/// <summary>
		/// Only binding-list sources raise this. Inserts and deletes shift the selection so it
		/// stays on the same item, and a change to one item reloads only that row.
		/// </summary>
		private void OnDataChanged(object sender, ListChangedEventArgs e)
		{
			switch (e.ListChangedType)
			{
				case ListChangedType.ItemAdded:
					// An insert at or before the selection moves it down by one: with selection 5,
					// an insert at 3 makes it 6.
					if (_selectedIndex >= e.NewIndex)
						_selectedIndex++;
					if (_rowInEdit >= e.NewIndex)
						_rowInEdit++;
					// Appending at the end extends the content size from the new row onward
					// instead of rebuilding everything.
					if (e.NewIndex == RowCount - 1)
					{
						UpdateContentSizeOrFindRowRect(e.NewIndex, -1);
						RequestLayout();
					}
					else
						ReloadData();
					break;
				case ListChangedType.ItemChanged:
					ReloadRow(e.NewIndex);
					break;
				case ListChangedType.ItemDeleted:
					// Deleting the selected row clears the selection, and deleting a row before it
					// shifts the selection up by one.
					if (_selectedIndex == e.NewIndex)
						_selectedIndex = -1;
					else if (_selectedIndex > e.NewIndex)
						_selectedIndex--;
					ReloadData();
					break;
				case ListChangedType.Reset:
					Reset(false);
					break;
			}
			PostInvalidate();
		}

		private void OnMoveNextCompleted(object sender, EventArgs e)
		{
			// Online sources reload only once the adapter reports the pending fetch complete.
			var onlineData = _data as OnlineDataSource;
			if (onlineData != null && onlineData.Completed())
			{
				ReloadData();
				PostInvalidate();
			}
		}

		/// <summary>
		/// The end of search editing clears focus and raises an explicit search, the start of
		/// editing closes any row editor, and other changes raise TextChanged.
		/// </summary>
		private void OnSearchChanged(object sender, SearchBar.SearchBarChangedEventArgs e)
		{
			if (e.Type == SearchBar.ChangeType.EditingEnded)
			{
				if (_searchRowView != null)
				{
					_closeSearch = true;
					View focused = _searchRowView.FindFocus();
					if (focused != null)
						focused.ClearFocus();
				}
				_RaiseFilterChanged(FilterChangeKind.ExplicitSearch);
			}
			else if (e.Type == SearchBar.ChangeType.EditingStarted)
			{
				_closeSearch = false;
				FinishEditing(false, false);
			}
			else
			{
				// Text changes that are not barcode scans and not programmatic turn off barcode
				// navigation mode.
				if (e.Type != SearchBar.ChangeType.BarCodeScanned && !_ignoreFilterChangedEvent)
					NavigationUtil.Instance.BarcodeNavMode.Deactivate();
				_RaiseFilterChanged(FilterChangeKind.TextChanged);
			}
		}

		private void OnSearchButtonClick(object sender, SearchButtonClickEventArgs e)
		{
			var handler = SearchButtonClick;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// A row whose data reported a property change is reloaded, which may resize it or swap its
		/// template.
		/// </summary>
		private void OnDataPropertyChanged(object sender, EventArgs e)
		{
			var rowView = (TemplateRowView)sender;
			int index = _visibleRows.IndexOf(rowView) + _firstVisibleRowIndex;
			ReloadRow(index);
		}

		/// <summary>
		/// After a header column is resized, copies the new column position and width into matching
		/// cells of every template with the same design width, so rows follow the header columns.
		/// </summary>
		private void OnHeaderSplitterChanged(object sender, EventArgs e)
		{
			if (_header == null)
				return;

			Rectangle bounds = Bounds;
			RectangleF[] oldBounds = _header.OldBounds;
			List<Cell> headerCells = _header.Template.Cells;
			var headerSize = new Size(bounds.Width, _header.Template.GetSize().Height - 1);
			List<RowTemplate> templates = RowTemplates;
			for (int i = 0; i < templates.Count; i++)
			{
				if (templates[i].DesignSize.Width == _header.Template.DesignSize.Width)
				{
					RowTemplate template = templates[i];
					if (_header.Template != template && (_footer == null || _footer.Template != template))
					{
						List<Cell> cells = template.Cells;
						var rowSize = new Size(bounds.Width, template.GetSize().Height);
						for (int j = 0; j < cells.Count; j++)
						{
							Cell cell = cells[j];
							for (int k = 0; k < headerCells.Count; k++)
							{
								RectangleF cellFrame = template.GetCellFrame(cell, rowSize.Width, rowSize.Height - 1);
								// A row cell belongs to a header column when its current frame has
								// the same X and width as that column had before the drag.
								if (cellFrame.X == oldBounds[k].X && cellFrame.Width == oldBounds[k].Width)
								{
									RectangleF headerCellFrame = _header.Template.GetCellFrame(headerCells[k], headerSize.Width, headerSize.Height);
									cellFrame.X = headerCellFrame.X;
									cellFrame.Width = headerCellFrame.Width;
									template.SetCellFrame(cell, cellFrame, rowSize.Width, rowSize.Height - 1);
									break;
								}
							}
						}
					}
				}
			}

			// Cell frames changed, so all rows are rebuilt on the next layout.
			_drawSplitter = false;
			_fullLayout = true;
			RequestLayout();
		}

		private void OnDrawSplitter(object sender, HeaderFooterRowView.DrawSplitterEventArgs e)
		{
			// The X value is truncated and moved half a pixel so the one-pixel stroke falls on a
			// single pixel column.
			_splitterX = (int)e.X + 0.5f;
			_drawSplitter = true;
			Invalidate();
		}

		private static Rectangle GetViewRect(View view)
		{
			return new Rectangle(view.Left, view.Top, view.Width, view.Height);
		}

		/// <summary>
		/// Returns the list to its start state: ends editing, scrolls to the start, clears
		/// selection, editing and voice focus, puts the search row back in place and reloads.
		/// </summary>
		private void Reset(bool clearCachedFrames)
		{
			FinishEditing(_closeSearch, false);

			_firstVisibleRowIndex = 0;
			// Any exception while reading the padding is ignored, and the previous anchor frame is
			// kept.
			try
			{
				_firstVisibleRowFrame = new Rectangle(PaddingLeft, PaddingTop, 0, 0);
			}
			catch
			{
			}
			_lastRowItems = 0;
			_lastContentRowItems = 0;
			_lastContentRowSize = Size.Empty;

			// A focused search row stays visible by scrolling to its negative offset above the
			// content.
			if (_searchRowView != null && _searchRowView.HasFocus)
				ScrollTo(0, -_searchRowView.Height);
			else
				ScrollTo(0, 0);

			_lastContentOffset = new Point(ScrollX, ScrollY);
			_lastContentSize = Size.Empty;
			_currentPage = 0;
			_rowInEdit = -1;
			_selectedIndex = -1;
			_cellInEdit = -1;
			_voiceFocusIndex = 0;

			if (_searchRowView != null)
			{
				Rectangle bounds = Bounds;
				// In vertical mode the search row sits just above the top padding, and the top
				// inset of its height lets the scroll reveal it.
				if (_scrollOrientation == ScrollOrientation.Vertical)
				{
					int paddingTop = PaddingTop;
					_searchRowView.SetLayout(bounds.Left, paddingTop - _searchRowView.Height, bounds.Right, paddingTop);
					ContentInset = new EdgeInsets(_searchRowView.Height, 0, 0, 0);
				}
				else
				{
					_searchRowView.SetLayout(bounds.Left, bounds.Top, bounds.Right, bounds.Top + _searchRowView.Height);
					ContentInset = new EdgeInsets(0, 0, 0, 0);
				}
			}

			// Cached cell frames are cleared only when the line geometry itself changed, such as
			// orientation or items per line.
			if (clearCachedFrames)
				ClearTemplateCellFrames();

			ReloadData();
		}

		/// <summary>
		/// Walks the row sizes in line order. With a negative stopIndex it recomputes the content
		/// size from startIndex, resuming the saved partial line; otherwise it starts from 0 and
		/// returns the frame of row stopIndex with its line's height, or an empty rectangle when
		/// not found.
		/// </summary>
		private Rectangle UpdateContentSizeOrFindRowRect(int startIndex, int stopIndex)
		{
			if (startIndex < 0 || stopIndex >= 0)
				startIndex = 0;

			Rectangle bounds = Bounds;
			// The anchor is recomputed from the geometry only in a full pass from row 0 when
			// nothing is attached or a full layout is pending.
			bool findFirstVisible = stopIndex < 0 && startIndex == 0 && _visibleRows != null && (_visibleRows.Count == 0 || _fullLayout);
			int lineWidth = startIndex == 0 ? 0 : _lastContentRowSize.Width;
			int lineHeight = startIndex == 0 ? 0 : _lastContentRowSize.Height;
			int lineItems = startIndex == 0 ? 0 : _lastContentRowItems;
			int lineStartIndex = 0;
			bool found = false;
			Rectangle rowRect = Rectangle.Empty;
			int maxItems = MaxItems;

			if (ScrollOrientation == ScrollOrientation.Vertical)
			{
				int paddingTop = PaddingTop;
				// When resuming, y starts at the end of the content, moved back by the height of
				// the unfinished last line so that new rows continue that line.
				int y = paddingTop + (startIndex != 0 ? ContentSize.Height : 0);
				if (lineWidth > 0)
					y -= lineHeight;

				for (int i = startIndex; i < RowCount; i++)
				{
					Size size = ShrinkRowSizeIfNeeded(GetRowSize(i));
					// Same line-break rule as OnLayout. With width 300, rows 100 by 50 and no item
					// limit, row 4 falls in the second line at x 100 and y = padding top + 50, and
					// its returned height is 50.
					if ((maxItems > 0 && lineItems == maxItems) || lineWidth + size.Width > bounds.Width)
					{
						// The line that straddles the top edge of the bounds becomes the anchor.
						if (findFirstVisible && y <= bounds.Top && y + lineHeight > bounds.Top)
						{
							_firstVisibleRowIndex = lineStartIndex;
							_firstVisibleRowFrame = new Rectangle(bounds.Left, y, 0, 0);
							findFirstVisible = false;
						}
						// The wanted row is returned only once its line is complete, so its height
						// is that of the line; a row in the last line keeps its own height.
						if (found)
						{
							rowRect.Height = lineHeight;
							return rowRect;
						}
						y += lineHeight;
						lineWidth = 0;
						lineHeight = 0;
						lineStartIndex = i;
						lineItems = 0;
					}

					if (i == stopIndex)
					{
						rowRect = new Rectangle(new Point(lineWidth, y), size);
						found = true;
					}

					lineItems++;
					lineWidth += size.Width;
					if (lineHeight < size.Height)
						lineHeight = size.Height;
				}

				if (lineWidth > 0)
				{
					if (findFirstVisible && y <= bounds.Top && y + lineHeight > bounds.Top)
					{
						_firstVisibleRowIndex = lineStartIndex;
						_firstVisibleRowFrame = new Rectangle(bounds.Left, y, 0, 0);
					}
					y += lineHeight;
				}

				y -= paddingTop;
				ContentSize = new Size(bounds.Width, y);
				// Content shorter than the view anchors at row 0, and forces a full layout if the
				// anchor was elsewhere.
				if (startIndex == 0 && y < bounds.Height)
				{
					_fullLayout |= _firstVisibleRowIndex != 0;
					_firstVisibleRowFrame = new Rectangle(bounds.Location, Size.Empty);
					_firstVisibleRowIndex = 0;
				}
			}
			else
			{
				// In horizontal mode the search row strip is taken off the available height, and x
				// does not include padding.
				if (_searchRowView != null)
				{
					bounds.Y += _searchRowView.Height;
					bounds.Height -= _searchRowView.Height;
				}

				int x = startIndex != 0 ? ContentSize.Width : 0;
				if (lineHeight > 0)
					x -= lineWidth;

				for (int i = startIndex; i < RowCount; i++)
				{
					Size size = ShrinkRowSizeIfNeeded(GetRowSize(i));
					if ((maxItems > 0 && lineItems == maxItems) || lineHeight + size.Height > bounds.Height)
					{
						if (findFirstVisible && x <= bounds.Left && x + lineWidth > bounds.Left)
						{
							_firstVisibleRowIndex = lineStartIndex;
							_firstVisibleRowFrame = new Rectangle(x, bounds.Top, 0, 0);
							findFirstVisible = false;
						}
						if (found)
						{
							rowRect.Width = lineWidth;
							return rowRect;
						}
						x += lineWidth;
						lineWidth = 0;
						lineHeight = 0;
						lineStartIndex = i;
						lineItems = 0;
					}

					if (i == stopIndex)
					{
						rowRect = new Rectangle(new Point(x, lineHeight), size);
						found = true;
					}

					lineItems++;
					lineHeight += size.Height;
					if (lineWidth < size.Width)
						lineWidth = size.Width;
				}

				if (lineHeight > 0)
				{
					if (findFirstVisible && x <= bounds.Left && x + lineWidth > bounds.Left)
					{
						_firstVisibleRowIndex = lineStartIndex;
						_firstVisibleRowFrame = new Rectangle(x, bounds.Top, 0, 0);
					}
					x += lineWidth;
				}

				ContentSize = new Size(x, bounds.Height);
				if (startIndex == 0 && x < bounds.Width)
				{
					_fullLayout |= _firstVisibleRowIndex != 0;
					_firstVisibleRowFrame = new Rectangle(bounds.Location, Size.Empty);
					_firstVisibleRowIndex = 0;
				}
			}

			_lastContentRowItems = lineItems;
			_lastContentRowSize = new Size(lineWidth, lineHeight);
			return rowRect;
		}

		/// <summary>
		/// Template precedence: ListTemplateSelector, then TemplateSelector, which returns an index
		/// and may fill per-cell styles, then SelectedTemplateIndex or TemplateIndex.
		/// </summary>
		private RowTemplate GetRowTemplate(int index, IList<ListViewCell> cellStyles)
		{
			bool selected = index == SelectedIndex;

			var listTemplateSelector = ListTemplateSelector;
			if (listTemplateSelector != null)
				return listTemplateSelector(GetItemValue(index), selected);

			var templateSelector = TemplateSelector;
			if (templateSelector != null)
			{
				int templateIndex = templateSelector(this, GetItemValue(index), selected, cellStyles);
				return _rowTemplates[templateIndex];
			}

			return _rowTemplates[selected ? SelectedTemplateIndex : TemplateIndex];
		}

		/// <summary>
		/// Returns null when no header or footer data is set or the chosen index is outside the
		/// template list, which makes -1 mean no header or footer.
		/// </summary>
		private RowTemplate GetHeaderOrFooterTemplate(bool header)
		{
			int templateIndex = -1;
			object data = header
				? (_headerDataItem != null ? _headerDataItem.Data : null)
				: (_footerDataItem != null ? _footerDataItem.Data : null);
			if (data != null)
			{
				var templateSelector = TemplateSelector;
				if (templateSelector != null)
					templateIndex = templateSelector(this, data, false, null);
				else
					templateIndex = header ? HeaderTemplateIndex : FooterTemplateIndex;
			}

			if (templateIndex < 0 || templateIndex >= _rowTemplates.Count)
				return null;
			return _rowTemplates[templateIndex];
		}

		/// <summary>
		/// Loading rows get a fixed scaled 320 by 48. Items past the loaded data are sized from
		/// their template without caching, and loaded items cache the template size in RowSize
		/// until it is cleared.
		/// </summary>
		private Size GetRowSize(int index)
		{
			DataSourceItem item = GetDataSourceItem(index);
			if (IsLoadingRow(item))
				return new Size(Platform.Scale(320), Platform.Scale(48));

			if (item == null)
				return GetRowTemplate(index, null).GetSize();

			if (!item.RowSize.HasValue)
			{
				RowTemplate template = GetRowTemplate(index, null);
				item.RowSize = template.GetSize();
			}
			return item.RowSize.Value;
		}

		/// <summary>
		/// With ShrinkToFit, a row longer than the view along the scroll axis is clamped: a row 600
		/// high in a view 400 high is treated as 400.
		/// </summary>
		private Size ShrinkRowSizeIfNeeded(Size size)
		{
			if (ShrinkToFit)
			{
				if (ScrollOrientation == ScrollOrientation.Vertical)
				{
					if (size.Height > Bounds.Height)
						size.Height = Bounds.Height;
				}
				else if (size.Width > Bounds.Width)
					size.Width = Bounds.Width;
			}
			return size;
		}

		/// <summary>
		/// Takes a view of the needed kind from the cache or creates one, binds the template and
		/// data, and subscribes the list's handlers; AddRowToCache removes exactly these
		/// subscriptions again.
		/// </summary>
		private RowView GetRowView(int index)
		{
			DataSourceItem item = GetDataSourceItem(index);
			RowView rowView;
			if (IsLoadingRow(item))
			{
				rowView = GetRowView<LoadingRowView>(LoadingRowView.Create);
			}
			else
			{
				var cellStyles = new List<ListViewCell>();
				RowTemplate template = GetRowTemplate(index, cellStyles);
				if (template is ListRowTemplate)
				{
					var listRowView = (ListTemplateRowView)GetRowView<ListTemplateRowView>(ListTemplateRowView.Create);
					listRowView.TemplateSelector = i => _rowTemplates[i];
					listRowView.Template = (ListRowTemplate)template;
					listRowView.Data = item;
					listRowView.ScrollOrientation = ScrollOrientation;
					listRowView.InnerRowClick += OnInnerRowClick;
					if (listRowView.ImportantForAccessibility == ImportantForAccessibility.Auto)
						listRowView.ImportantForAccessibility = ImportantForAccessibility.Yes;
					rowView = listRowView;
				}
				else
				{
					var templateRowView = (TemplateRowView)GetRowView<TemplateRowView>(TemplateRowView.Create);
					templateRowView.Template = template;
					templateRowView.DynamicCellStyles = cellStyles.Count > 0 ? cellStyles : null;
					templateRowView.Data = item;
					templateRowView.ScrollOrientation = ScrollOrientation;
					templateRowView.RowClick += OnRowClick;
					templateRowView.ButtonClick += OnButtonClick;
					templateRowView.CellClick += OnCellClick;
					templateRowView.SlideStarting += OnRowSlideStarting;
					templateRowView.DataPropertyChanged += OnDataPropertyChanged;
					if (templateRowView.ImportantForAccessibility == ImportantForAccessibility.Auto)
						templateRowView.ImportantForAccessibility = ImportantForAccessibility.Yes;
					// A single accessibility delegate is shared by every template row and created
					// when first needed.
					if (ViewExtension.IsAccessibilityEnabled(this))
					{
						if (_itemAccessibilityDelegate == null)
							_itemAccessibilityDelegate = new ItemAccessibilityDelegate(this);
						templateRowView.SetAccessibilityDelegate(_itemAccessibilityDelegate);
					}
					rowView = templateRowView;
				}
			}
			// The highlight border marks the voice-focused row only while the list holds voice
			// focus.
			rowView.HightlightBorder = index == _voiceFocusIndex && ((IVoiceControlFocus)this).HasVoiceFocus;
			return rowView;
		}

		/// <summary>
		/// Reuses the most recently cached view of type T, last in first out, and creates one only
		/// when the cache is empty.
		/// </summary>
		private RowView GetRowView<T>(Func<Context, T> creator) where T : RowView
		{
			List<RowView> cache;
			_cachedRows.TryGetValue(typeof(T), out cache);
			if (cache != null && cache.Count > 0)
			{
				RowView rowView = cache[cache.Count - 1];
				cache.RemoveAt(cache.Count - 1);
				return rowView;
			}
			return creator(Context);
		}

		/// <summary>
		/// Unbinds a row and detaches it without requesting a layout, then stores it for reuse. Its
		/// data, template and handlers are cleared so a cached view holds no item and raises no
		/// list events.
		/// </summary>
		private void AddRowToCache(RowView row)
		{
			row.SetAccessibilityDelegate(null);

			var listRowView = row as ListTemplateRowView;
			if (listRowView != null)
			{
				listRowView.TemplateSelector = null;
				listRowView.Template = null;
				listRowView.Data = null;
				listRowView.InnerRowClick -= OnInnerRowClick;
			}

			var templateRowView = row as TemplateRowView;
			if (templateRowView != null)
			{
				// An active editor is moved out of the row into the list itself, kept invisible at
				// the same content position with focus, so the keyboard stays up while its row is
				// off-screen.
				if (templateRowView.Data != null && templateRowView.Data.IsEditing)
				{
					// keep the active editor alive while its row goes to the cache
					ListEditor editor = templateRowView.Data.Editor;
					var editorParent = editor.Editor.Parent as ViewGroup;
					View editorView = editor.Editor;
					var editorRect = new Rectangle(editorView.Left, editorView.Top, editorView.Width, editorView.Height);
					IViewParent parent = editorParent;
					// Converts the editor frame into list content coordinates by adding each
					// ancestor's position and removing its scroll offset.
					while (parent is View && !ReferenceEquals(parent, this))
					{
						var parentView = (View)parent;
						editorRect.Offset(-parentView.ScrollX, -parentView.ScrollY);
						editorRect.Offset(parentView.Left, parentView.Top);
						parent = parentView.Parent;
					}

					editor.IgnoreFocusChange = true;
					editorView.Visibility = ViewStates.Invisible;
					if (editorParent != null)
						editorParent.RemoveViewInLayout(editorView);
					AddViewInLayout(editorView, -1, new ViewGroup.LayoutParams(0, 0));
					editorView.Layout(editorRect.Left, editorRect.Top, editorRect.Right, editorRect.Bottom);
					editorView.RequestFocus();
					editor.IgnoreFocusChange = false;
				}

				templateRowView.RowClick -= OnRowClick;
				templateRowView.ButtonClick -= OnButtonClick;
				templateRowView.CellClick -= OnCellClick;
				templateRowView.SlideStarting -= OnRowSlideStarting;
				templateRowView.DataPropertyChanged -= OnDataPropertyChanged;
				templateRowView.Template = null;
				templateRowView.DynamicCellStyles = null;
				templateRowView.Data = null;
			}

			RemoveViewInLayout(row);

			List<RowView> cache;
			if (!_cachedRows.TryGetValue(row.GetType(), out cache))
			{
				cache = new List<RowView>();
				_cachedRows.Add(row.GetType(), cache);
			}
			cache.Add(row);
		}

		/// <summary>
		/// A row is drawn as a loading row when its data is the sentinel object, or when an online
		/// source has no item or no data for it yet.
		/// </summary>
		private bool IsLoadingRow(DataSourceItem data)
		{
			return (data != null && data.Data == LoadingIndicator) || (_data is OnlineDataSource && (data == null || data.Data == null));
		}

		/// <summary>
		/// Attaches a row without requesting another layout. Focus inside the view is cleared
		/// before attaching and requested again afterwards.
		/// </summary>
		private void InsertView(View view, int index)
		{
			ViewGroup.LayoutParams layoutParams = view.LayoutParameters;
			if (layoutParams == null)
				layoutParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

			if (!ReferenceEquals(view.Parent, this))
			{
				View focused = view.FindFocus();
				if (focused != null)
					focused.ClearFocus();
				AddViewInLayout(view, index, layoutParams, true);
				if (focused != null)
					focused.RequestFocus();
			}
			view.Invalidate();

			var templateRowView = view as TemplateRowView;
			// If the row's item is being edited, the editor parked in the list by AddRowToCache is
			// moved back into the row and made visible with focus.
			if (templateRowView != null && templateRowView.Data != null && templateRowView.Data.IsEditing)
			{
				ListEditor editor = templateRowView.Data.Editor;
				var editorParent = editor.Editor.Parent as ViewGroup;
				editor.IgnoreFocusChange = true;
				if (editorParent != null)
					editorParent.RemoveViewInLayout(editor.Editor);
				templateRowView.ShowEditorView();
				editor.Editor.Visibility = ViewStates.Visible;
				editor.Editor.RequestFocus();
				editor.IgnoreFocusChange = false;
			}
		}

		/// <summary>
		/// Picks an adapter by shape, in this order: any object with a MoveNextCompleted event
		/// becomes an online source, then IBindingList, IList and IEnumerable; any other type
		/// throws NotSupportedException.
		/// </summary>
		private void CreateData()
		{
			if (_data != null)
				DestroyData();

			if (_dataSource != null)
			{
				EventInfo eventInfo = _dataSource.GetType().GetEvent("MoveNextCompleted");
				if (eventInfo != null)
				{
					_data = new OnlineDataSource((IEnumerable)_dataSource);
					eventInfo.GetAddMethod().Invoke(_dataSource, new object[] {
              new EventHandler(OnMoveNextCompleted)
            });
				}
				else if (_dataSource is IBindingList)
					_data = new BindingListDataSource((IBindingList)_dataSource);
				else if (_dataSource is IList)
					_data = new ListDataSource((IList)_dataSource);
				else if (_dataSource is IEnumerable)
					_data = new EnumerableDataSource((IEnumerable)_dataSource);
				else
					throw new NotSupportedException("This type of data source is not supported");

				_data.EditingEnded += OnEditingEnded;
			}

			// Only binding-list adapters forward change notifications, so only they get
			// incremental updates.
			var bindingListData = _data as BindingListDataSource;
			if (bindingListData != null)
				bindingListData.Changed += OnDataChanged;
		}

		private void DestroyData()
		{
			if (_data != null)
				_data.EditingEnded -= OnEditingEnded;

			var bindingListData = _data as BindingListDataSource;
			if (bindingListData != null)
				bindingListData.Changed -= OnDataChanged;

			IDisposable disposable = _data;
			if (disposable != null)
				disposable.Dispose();
			_data = null;
		}

		/// <summary>
		/// Raises MoreDataNeeded when the content grew since the previous call, then loads a chunk
		/// unless all data is loaded or an online source is still waiting for a fetch.
		/// </summary>
		private void LoadDataChunk(int chunkSize)
		{
			if (_data != null)
			{
				Size lastContentSize = _lastContentSize;
				_lastContentSize = ContentSize;
				if (ContentSize.Width > lastContentSize.Width || ContentSize.Height > lastContentSize.Height)
				{
					var handler = MoreDataNeeded;
					if (handler != null)
						handler(this, EventArgs.Empty);
				}

				if (!_data.AllDataLoaded)
				{
					var onlineData = _data as OnlineDataSource;
					if (onlineData == null || !onlineData.Awaiting)
					{
						int count = _data.Count;
						_data.LoadDataChunk(chunkSize);
						// Only the newly added rows are measured, starting from the old count.
						if (count < _data.Count)
							UpdateContentSizeOrFindRowRect(count, -1);
					}
				}
			}
		}

		/// <summary>
		/// Sets the chunk size to the number of default-template rows that fill the view area,
		/// never below 20: a 1080 by 1920 view with 1080 by 60 rows gives 32, with 120 high rows
		/// 16, so 20.
		/// </summary>
		private void UpdateDefaultChunkSize()
		{
			try
			{
				Size size = _rowTemplates[TemplateIndex].GetSize();
				int rowsPerScreen = Width * Height / (size.Width * size.Height);
				DefaultDataChunkSize = Math.Max(20, rowsPerScreen);
			}
			catch
			{
				DefaultDataChunkSize = 20;
			}
		}

		/// <summary>
		/// Loads chunks until the index is covered or all data is loaded. With 20 loaded and index
		/// 45, the first request is max(chunk size, 26) items; negative indices return null.
		/// </summary>
		private DataSourceItem GetDataSourceItem(int index)
		{
			if (_data != null && index >= 0)
			{
				while (index >= _data.Count && !_data.AllDataLoaded)
					LoadDataChunk(Math.Max(DefaultDataChunkSize, index - _data.Count + 1));

				if (index < _data.Count)
					return _data[index];
			}
			return null;
		}

		/// <summary>
		/// Deselects the old row (in place for a visible list row, by reloading otherwise), reloads
		/// the new row so it can pick the selected template, and optionally scrolls it into view.
		/// </summary>
		public void SetSelectedIndex(int index, bool centerSelectedRow)
		{
			if (index != _selectedIndex)
			{
				int oldIndex = _selectedIndex;
				_selectedIndex = index;
				int oldVisibleIndex = oldIndex - _firstVisibleRowIndex;
				if (oldVisibleIndex >= 0 && oldVisibleIndex < _visibleRows.Count
					&& _visibleRows[oldVisibleIndex] is ListTemplateRowView)
				{
					((ListTemplateRowView)_visibleRows[oldVisibleIndex]).Deselect();
				}
				else
					ReloadRow(oldIndex);

				ReloadRow(_selectedIndex);

				if (centerSelectedRow)
					ScrollToRow(_selectedIndex, true);
			}
		}

		/// <summary>
		/// A new template size forces a full reload; otherwise the attached view is updated in
		/// place, or replaced by a new view in the same frame when the view kind must change.
		/// </summary>
		private void ReloadRow(int index)
		{
			DataSourceItem item = GetDataSourceItem(index);
			if (item != null && !IsLoadingRow(item))
			{
				var cellStyles = new List<ListViewCell>();
				SizeF oldSize = item.RowSize.HasValue ? (SizeF)item.RowSize.Value : SizeF.Empty;
				RowTemplate template = GetRowTemplate(index, cellStyles);
				Size newSize = template.GetSize();
				if ((SizeF)newSize != oldSize)
				{
					item.RowSize = newSize;
					ReloadData();
					return;
				}

				int visibleIndex = index - _firstVisibleRowIndex;
				if (visibleIndex >= 0 && visibleIndex < _visibleRows.Count)
				{
					RowView rowView = _visibleRows[visibleIndex];
					if (rowView is TemplateRowView)
					{
						var templateRowView = (TemplateRowView)rowView;
						templateRowView.DynamicCellStyles = cellStyles.Count > 0 ? cellStyles : null;
						if (templateRowView.Template != template)
							templateRowView.Template = template;
						else
							templateRowView.RedrawContent();
						return;
					}

					if (rowView is ListTemplateRowView && ((ListTemplateRowView)rowView).Template == template)
					{
						((ListTemplateRowView)rowView).RedrawContent();
						return;
					}

					Rectangle rowRect = GetViewRect(rowView);
					AddRowToCache(rowView);
					rowView = GetRowView(index);
					rowView.Layout(rowRect.Left, rowRect.Top, rowRect.Right, rowRect.Bottom);
					InsertView(rowView, visibleIndex);
					_visibleRows[visibleIndex] = rowView;
				}
			}
		}

		/// <summary>
		/// Pages are the content length divided by the view length, rounded up and capped at 10.
		/// Content 2500 in a 1000 view gives 3 pages, and bounds top 750 gives page 750·3/1500 = 1.
		/// </summary>
		private void RecalculatePages()
		{
			int pages = 0;
			int currentPage = 0;
			Rectangle bounds = Bounds;
			Size contentSize = ContentSize;

			if (ScrollOrientation == ScrollOrientation.Vertical)
			{
				if (bounds.Height > 0 && contentSize.Height > bounds.Height)
				{
					pages = Math.Min(10, (contentSize.Height + bounds.Height - 1) / bounds.Height);
					if (pages > 1)
						currentPage = Math.Min(pages - 1, bounds.Top * pages / (contentSize.Height - bounds.Height));
				}
			}
			else if (bounds.Width > 0 && contentSize.Width > bounds.Width)
			{
				pages = Math.Min(10, (contentSize.Width + bounds.Width - 1) / bounds.Width);
				if (pages > 1)
					currentPage = Math.Min(pages - 1, bounds.Left * pages / (contentSize.Width - bounds.Width));
			}

			if (pages != _pages || currentPage != _currentPage)
			{
				_pages = pages;
				_currentPage = currentPage;
				if (PagesChanged != null)
				{
					// Any pending notification is removed before posting, so rapid scrolling
					// raises PagesChanged once per posted run.
					AppForm.Instance.RemoveCallbacks(RaisePagesChanged);
					AppForm.Instance.Post(RaisePagesChanged);
				}
			}
		}

		private void RaisePagesChanged()
		{
			var handler = PagesChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// A button named Delete is red; any other button is shifted 0.15 in brightness toward the
		/// middle, for example 0.3 to 0.45. For a dark base, the first existing button takes the
		/// shifted colour and the new button keeps the base colour.
		/// </summary>
		private void AddInlineButton(int templateIndex, string name, string label)
		{
			RowTemplate template = _rowTemplates[templateIndex];
			List<RowButton> buttons = template.Buttons != null ? template.Buttons.ToList() : new List<RowButton>();
			Color color = Design.AppColors.TitleBackground;

			if (name.Equals("Delete"))
			{
				color = Color.Red;
			}
			else if (buttons.Count > 0)
			{
				// alternate the brightness of neighbouring buttons
				float hue = color.GetHue();
				float saturation = color.GetSaturation();
				float brightness = color.GetBrightness();
				byte alpha = color.A;
				float originalBrightness = brightness;
				brightness += brightness < 0.5f ? 0.15f : -0.15f;
				color = ColorConversion.HSLToColor(alpha, hue, saturation, brightness);
				if (originalBrightness < 0.5f)
				{
					if (!buttons[0].Name.Equals("Delete"))
						buttons[0].BackgroundColor = (int)color;
					color = Design.AppColors.TitleBackground;
				}
			}

			var button = new RowButton
			{
				Name = name,
				Title = label,
				TitleColor = (int)Design.AppColors.TitleForeground,
				BackgroundColor = (int)color,
				FontSize = Platform.Scale(14f)
			};
			buttons.Add(button);
			template.Buttons = buttons.ToArray();
		}

		/// <summary>
		/// Clicks are ignored while any attached row is being dragged.
		/// </summary>
		private bool CanClick()
		{
			foreach (var rowView in _visibleRows)
			{
				if (rowView is TemplateRowView && ((TemplateRowView)rowView).Dragging)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Ends the open cell editor, if any. With killFocus and CanClearFocus it also clears the
		/// focused text field in the whole form or only in this list, and hides the keyboard when
		/// that field was the search field.
		/// </summary>
		private void FinishEditing(bool killFocus, bool globalFocus)
		{
			DataSourceItem item = GetDataSourceItem(_rowInEdit);
			if (item != null && item.Editor != null)
				item.Editor.EndEditing();

			if (killFocus && CanClearFocus)
			{
				View root = globalFocus ? (View)AppForm.Instance : this;
				var editText = root.FindFocus() as EditText;
				if (editText != null)
				{
					editText.ClearFocus();
					if (_searchRowView != null && editText == _searchRowView.FindFocus())
					{
						var inputMethodManager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
						inputMethodManager.HideSoftInputFromWindow(editText.WindowToken, HideSoftInputFlags.None);
					}
				}
				_closeSearch = true;
			}
		}

		/// <summary>
		/// An attached row is scrolled to by its view frame; otherwise its frame is computed from
		/// the row sizes. Indexes outside the loaded rows are ignored.
		/// </summary>
		internal void ScrollToRow(int index, bool animate)
		{
			if (!_fullLayout && index >= _firstVisibleRowIndex && index < _visibleRows.Count + _firstVisibleRowIndex)
			{
				RowView rowView = _visibleRows[index - _firstVisibleRowIndex];
				ScrollRectToVisible(GetViewRect(rowView), animate);
				return;
			}

			if (index >= 0 && index < RowCount)
			{
				Rectangle rowRect = UpdateContentSizeOrFindRowRect(0, index);
				ScrollRectToVisible(rowRect, animate);
			}
		}

		/// <summary>
		/// Scrolls by the smallest amount that shows the rectangle inside the inset bounds: bounds
		/// 100 to 600 and a rect 650 to 700 scroll down by 100. A rect larger than the bounds is
		/// aligned by its nearer edge.
		/// </summary>
		public override void ScrollRectToVisible(Rectangle rect, bool animate)
		{
			Rectangle bounds = Bounds;
			int x = ScrollX;
			int y = ScrollY;
			int oldX = x;
			int oldY = y;

			EdgeInsets inset = ContentInset;
			bounds.X += inset.Left;
			bounds.Y += inset.Top;
			bounds.Width -= inset.Left + inset.Right;
			bounds.Height -= inset.Top + inset.Bottom;

			if (rect.Left < bounds.Left && rect.Right <= bounds.Right)
			{
				if (rect.Width > bounds.Width)
					x += rect.Right - bounds.Right;
				else
					x += rect.Left - bounds.Left;
			}
			if (rect.Right > bounds.Right && rect.Left >= bounds.Left)
			{
				if (rect.Width > bounds.Width)
					x += rect.Left - bounds.Left;
				else
					x += rect.Right - bounds.Right;
			}
			if (rect.Top < bounds.Top && rect.Bottom <= bounds.Bottom)
			{
				if (rect.Height > bounds.Height)
					y += rect.Bottom - bounds.Bottom;
				else
					y += rect.Top - bounds.Top;
			}
			if (rect.Bottom > bounds.Bottom && rect.Top >= bounds.Top)
			{
				if (rect.Height > bounds.Height)
					y += rect.Top - bounds.Top;
				else
					y += rect.Bottom - bounds.Bottom;
			}

			if (x != oldX || y != oldY)
				ScrollTo(x, y, animate);
		}

		private void ClearTemplateCellFrames()
		{
			foreach (var template in _rowTemplates)
				template.ClearCellFrames();
		}

		/// <summary>
		/// Adds, swaps or removes the header and footer views to match the resolved templates, and
		/// adjusts top and bottom padding by their template heights so rows are laid out between
		/// them.
		/// </summary>
		private void UpdateHeaderAndFooter()
		{
			int paddingTop = 0;
			int paddingBottom = 0;

			RowTemplate headerTemplate = GetHeaderOrFooterTemplate(true);
			bool addHeader = _header == null && headerTemplate != null;
			bool changeHeader = _header != null && headerTemplate != null && _header.Template != headerTemplate;
			bool removeHeader = _header != null && headerTemplate == null;
			bool headerChanged = addHeader || changeHeader || removeHeader;
			if (headerChanged)
			{
				paddingTop = PaddingTop;
				paddingBottom = PaddingBottom;

				if (addHeader)
				{
					_header = new HeaderFooterRowView(Context) { ScrollOrientation = ScrollOrientation.Vertical };
					_header.CellClick += OnCellClick;
					_header.SplitterChanged += OnHeaderSplitterChanged;
					_header.DrawSplitter += OnDrawSplitter;
					_header.Template = headerTemplate;
					_header.Data = _headerDataItem;
					AddView(_header);
					paddingTop += headerTemplate.GetSize().Height;

					// The splitter paint is created and disposed together with the header.
					_splitterPaint = new Paint();
					_splitterPaint.Color = Color.Black;
					_splitterPaint.SetStyle(Paint.Style.Stroke);
					_splitterPaint.StrokeWidth = 1f;
				}
				else if (changeHeader)
				{
					paddingTop += headerTemplate.GetSize().Height - _header.Template.GetSize().Height;
					_header.Template = headerTemplate;
					_header.Data = _headerDataItem;
					_header.RequestLayout();
				}
				else if (removeHeader)
				{
					paddingTop -= _header.Template.GetSize().Height;
					_header.CellClick -= OnCellClick;
					_header.SplitterChanged -= OnHeaderSplitterChanged;
					_header.DrawSplitter -= OnDrawSplitter;
					RemoveView(_header);
					_header.Dispose();
					_header = null;

					if (_splitterPaint != null)
					{
						_splitterPaint.Dispose();
						_splitterPaint = null;
					}
				}
			}

			RowTemplate footerTemplate = GetHeaderOrFooterTemplate(false);
			bool addFooter = _footer == null && footerTemplate != null;
			bool changeFooter = _footer != null && footerTemplate != null && _footer.Template != footerTemplate;
			bool removeFooter = _footer != null && footerTemplate == null;
			bool footerChanged = addFooter || changeFooter || removeFooter;
			if (footerChanged)
			{
				// When the header did not change, the current paddings are the starting point for
				// the footer change.
				if (!headerChanged)
				{
					paddingTop = PaddingTop;
					paddingBottom = PaddingBottom;
				}

				if (addFooter)
				{
					_footer = new HeaderFooterRowView(Context) { ScrollOrientation = ScrollOrientation.Vertical };
					_footer.CellClick += OnCellClick;
					_footer.Template = footerTemplate;
					_footer.Data = _footerDataItem;
					AddView(_footer);
					paddingBottom += footerTemplate.GetSize().Height;
				}
				else if (changeFooter)
				{
					paddingBottom += footerTemplate.GetSize().Height - _footer.Template.GetSize().Height;
					_footer.Template = footerTemplate;
					_footer.Data = _footerDataItem;
					_footer.RequestLayout();
				}
				else if (removeFooter)
				{
					paddingBottom -= _footer.Template.GetSize().Height;
					_footer.CellClick -= OnCellClick;
					RemoveView(_footer);
					_footer.Dispose();
					_footer = null;
				}
			}

			if (headerChanged || footerChanged)
				SetPadding(PaddingLeft, paddingTop, PaddingRight, paddingBottom);
		}

		/// <summary>
		/// The anchor frame's size is cleared while its position is kept, and every row is rebuilt
		/// on the next layout.
		/// </summary>
		private void RequestFullLayout()
		{
			_fullLayout = true;
			_firstVisibleRowFrame.Size = Size.Empty;
			RequestLayout();
		}

		/// <summary>
		/// A layout request made during a layout pass is posted, with one reusable runnable, so
		/// that it still runs after the current pass.
		/// </summary>
		private void RequestLayoutAndIfNeededAsync()
		{
			if (IsInLayout)
			{
				if (_requestLayoutRunnable == null)
					_requestLayoutRunnable = new ActionRunnable(() => RequestLayout());
				RemoveCallbacks(_requestLayoutRunnable);
				Post(_requestLayoutRunnable);
				return;
			}
			RequestLayout();
		}

		/// <summary>
		/// Confirm keys click the selected row when it is attached. Arrows move the selection by
		/// the repeat count, Alt jumps to the end, Page keys move a page, Home and End go to the
		/// ends, and Tab or Shift+Tab step in index order.
		/// </summary>
		private bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
		{
			if (!IsAttachedToWindow)
				return false;

			bool handled = false;
			KeyEventActions action = e.Action;

			if (KeyEventEx.IsConfirmKey(keyCode) && e.HasNoModifiers && action != KeyEventActions.Up && CanClick()
				&& _selectedIndex >= _firstVisibleRowIndex && _selectedIndex < _firstVisibleRowIndex + _visibleRows.Count
				&& RowClick != null)
			{
				RowView rowView = _visibleRows[_selectedIndex - _firstVisibleRowIndex];
				OnRowClick(rowView, EventArgs.Empty);
				handled = true;
			}

			if (!handled && action != KeyEventActions.Up)
			{
				switch (keyCode)
				{
					case Keycode.DpadDown:
						if (e.HasNoModifiers)
							handled = MoveSelection(repeatCount, MoveSelectionDirection.Down);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Down);
						break;
					case Keycode.DpadUp:
						if (e.HasNoModifiers)
							handled = MoveSelection(repeatCount, MoveSelectionDirection.Up);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Up);
						break;
					case Keycode.DpadLeft:
						if (e.HasNoModifiers)
							handled = MoveSelection(repeatCount, MoveSelectionDirection.Left);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Left);
						break;
					case Keycode.DpadRight:
						if (e.HasNoModifiers)
							handled = MoveSelection(repeatCount, MoveSelectionDirection.Right);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Right);
						break;
					case Keycode.PageUp:
						if (e.HasNoModifiers)
							handled = MoveSelection(1, MoveSelectionDirection.Page | MoveSelectionDirection.Up);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Up);
						break;
					case Keycode.PageDown:
						if (e.HasNoModifiers)
							handled = MoveSelection(1, MoveSelectionDirection.Page | MoveSelectionDirection.Down);
						else if (e.HasModifiers(MetaKeyStates.AltOn))
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Down);
						break;
					case Keycode.MoveHome:
						if (e.HasNoModifiers)
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Up);
						break;
					case Keycode.MoveEnd:
						if (e.HasNoModifiers)
							handled = MoveSelection(1, MoveSelectionDirection.End | MoveSelectionDirection.Down);
						break;
					case Keycode.Tab:
						if (e.HasNoModifiers)
							handled = MoveSelection(1, MoveSelectionDirection.Tab | MoveSelectionDirection.Down);
						else if (e.HasModifiers(MetaKeyStates.ShiftOn))
							handled = MoveSelection(1, MoveSelectionDirection.Tab | MoveSelectionDirection.Up);
						break;
				}
			}
			return handled;
		}

		/// <summary>
		/// Splits the flag into a direction and a modifier. When the selection is not attached, it
		/// jumps to the first or last attached row. Along the scroll axis it moves by line; across
		/// it or with Tab, it moves by count and is clamped to the rows.
		/// </summary>
		private bool MoveSelection(int count, MoveSelectionDirection direction)
		{
			bool moved = false;
			MoveSelectionDirection dir = direction & MoveSelectionDirection.DirectionMask;
			bool page = (direction & MoveSelectionDirection.ModifierMask) == MoveSelectionDirection.Page;
			bool end = (direction & MoveSelectionDirection.ModifierMask) == MoveSelectionDirection.End;
			bool tab = (direction & MoveSelectionDirection.ModifierMask) == MoveSelectionDirection.Tab;
			int selectedIndex = _selectedIndex;
			int rowCount = RowCount;
			int newIndex = -1;

			if (rowCount == 0)
				return false;

			// selection is not visible, select first or last visible row
			if (selectedIndex < _firstVisibleRowIndex || selectedIndex >= _firstVisibleRowIndex + _visibleRows.Count)
			{
				if (dir == MoveSelectionDirection.Down || dir == MoveSelectionDirection.Right)
					newIndex = _firstVisibleRowIndex;
				else
					newIndex = _firstVisibleRowIndex + _visibleRows.Count - 1;
				moved = true;
			}

			if (!moved)
			{
				bool isVertical = ScrollOrientation == ScrollOrientation.Vertical;
				if (dir == MoveSelectionDirection.Down || dir == MoveSelectionDirection.Right)
				{
					if (selectedIndex < rowCount - 1)
					{
						if (end)
						{
							newIndex = rowCount - 1;
							moved = true;
						}
						else if (page)
						{
							// Page moves ask GetNextLineItemIndex for a line about one view length
							// away and fail when none is found.
							Rectangle frame = GetViewRect(_visibleRows[selectedIndex - _firstVisibleRowIndex]);
							newIndex = GetNextLineItemIndex(selectedIndex, frame, true, true);
							moved = newIndex != -1;
						}
						else if (tab)
						{
							newIndex = Math.Min(selectedIndex + count, rowCount - 1);
							moved = true;
						}
						else if ((isVertical && dir == MoveSelectionDirection.Down) || (!isVertical && dir == MoveSelectionDirection.Right))
						{
							Rectangle frame = GetViewRect(_visibleRows[selectedIndex - _firstVisibleRowIndex]);
							newIndex = GetNextLineItemIndex(selectedIndex, frame, true, false);
							moved = newIndex != -1;
						}
						else
						{
							newIndex = Math.Min(selectedIndex + count, rowCount - 1);
							moved = true;
						}
					}
				}
				else if (dir == MoveSelectionDirection.Up || dir == MoveSelectionDirection.Left)
				{
					if (selectedIndex > 0)
					{
						if (end)
						{
							newIndex = 0;
							moved = true;
						}
						else if (page)
						{
							Rectangle frame = GetViewRect(_visibleRows[selectedIndex - _firstVisibleRowIndex]);
							newIndex = GetNextLineItemIndex(selectedIndex, frame, false, true);
							moved = newIndex != -1;
						}
						else if (tab)
						{
							newIndex = Math.Max(selectedIndex - count, 0);
							moved = true;
						}
						else if ((isVertical && dir == MoveSelectionDirection.Up) || (!isVertical && dir == MoveSelectionDirection.Left))
						{
							Rectangle frame = GetViewRect(_visibleRows[selectedIndex - _firstVisibleRowIndex]);
							newIndex = GetNextLineItemIndex(selectedIndex, frame, false, false);
							moved = newIndex != -1;
						}
						else
						{
							newIndex = Math.Max(selectedIndex - count, 0);
							moved = true;
						}
					}
				}
			}

			if (moved)
			{
				SetSelectedIndex(newIndex, false);
				ScrollToRow(newIndex, false);
			}
			return moved;
		}

		/// <summary>
		/// Finds the item on the next or previous line that lies at the current item's leading
		/// edge: with 3 items 100 wide per line, item 4 at x 100 moves down to item 7. If none
		/// does, the last item checked in that line is used; -1 means no such line.
		/// </summary>
		private int GetNextLineItemIndex(int currentIndex, Rectangle currentItemFrame, bool next, bool page)
		{
			int lastVisibleIndex = _firstVisibleRowIndex + _visibleRows.Count - 1;
			if (currentIndex < _firstVisibleRowIndex || currentIndex > lastVisibleIndex)
				return -1;

			bool isVertical = ScrollOrientation == ScrollOrientation.Vertical;
			Rectangle bounds = Bounds;
			int pageSize = isVertical ? bounds.Height : bounds.Width;
			int step = next ? 1 : -1;
			int index = currentIndex + step;
			int linePos = isVertical ? currentItemFrame.Top : currentItemFrame.Left;
			int itemPos = isVertical
				? (next ? currentItemFrame.Left : currentItemFrame.Right)
				: (next ? currentItemFrame.Top : currentItemFrame.Bottom);
			int nextLinePos = linePos;
			int lineEnd = page ? (isVertical ? currentItemFrame.Bottom : currentItemFrame.Right) : 0;
			// For page moves, lines that end before pageLimit, one view length from the current
			// line, are skipped.
			int pageLimit = page ? (next ? linePos : lineEnd) + pageSize * step : 0;
			bool firstInLine = false;
			int candidate = -1;
			int rowCount = RowCount;

			// search in visible rows
			for (; (next && index <= lastVisibleIndex) || (!next && index >= _firstVisibleRowIndex); index += step)
			{
				// Scans attached rows first; lines are detected by a change in Top, or Left when
				// horizontal.
				Rectangle frame = GetViewRect(_visibleRows[index - _firstVisibleRowIndex]);
				int pos = isVertical ? frame.Top : frame.Left;
				if (pos != linePos)
				{
					if (page)
					{
						int endPos = isVertical ? frame.Bottom : frame.Right;
						if ((next && endPos < pageLimit && index < rowCount - 1) || (!next && pos > pageLimit && index > 0))
							continue;
					}

					if (linePos == nextLinePos)
					{
						nextLinePos = pos;
						firstInLine = true;
					}

					if (pos != nextLinePos)
						break;

					int start = isVertical ? frame.Left : frame.Top;
					int stop = isVertical ? frame.Right : frame.Bottom;
					if ((next && itemPos < stop && (firstInLine || itemPos >= start)) || (!next && itemPos > start && (firstInLine || itemPos <= stop)))
						return index;

					candidate = index;
					firstInLine = false;
				}
			}

			if (candidate != -1)
				return candidate;

			// calculate frames of the rows outside of the visible area
			if (index >= 0 && index < rowCount)
			{
				// When the target line lies outside the attached rows, its frames are rebuilt from
				// row sizes with the same line breaking and stretching used by OnLayout and
				// LayoutLine.
				var lineFrames = new List<Rectangle>();
				int maxItems = MaxItems;
				bool fullSizeLine = maxItems == 1 || isVertical;
				int lineItems = 0;
				int lineSize = 0;
				Rectangle edgeFrame = GetViewRect(_visibleRows[next ? _visibleRows.Count - 1 : 0]);
				linePos = isVertical
					? (next ? edgeFrame.Bottom : edgeFrame.Top)
					: (next ? edgeFrame.Right : edgeFrame.Left);
				int pos = next ? 0 : (isVertical ? bounds.Right : bounds.Bottom);
				int i = index;
				while ((next && i < rowCount) || (!next && i >= 0))
				{
					Size size = ShrinkRowSizeIfNeeded(GetRowSize(i));
					var frame = new Rectangle(Point.Empty, size);
					frame.X = isVertical ? pos - (next ? 0 : size.Width) : linePos - (next ? 0 : size.Width);
					frame.Y = isVertical ? linePos - (next ? 0 : size.Height) : pos - (next ? 0 : size.Height);

					if ((maxItems > 0 && lineItems == maxItems)
						|| (isVertical && ((next && frame.Right > bounds.Right) || (!next && frame.Left < bounds.Left)))
						|| (!isVertical && ((next && frame.Bottom > bounds.Bottom) || (!next && frame.Top < bounds.Top))))
					{
						if (page)
						{
							if ((next && linePos + lineSize < pageLimit) || (!next && linePos > pageLimit))
							{
								// skip the whole line
								linePos += next ? lineSize : -lineSize;
								pos = next ? 0 : (isVertical ? bounds.Right : bounds.Bottom);
								frame.X = isVertical ? pos - (next ? 0 : size.Width) : linePos - (next ? 0 : size.Width);
								frame.Y = isVertical ? linePos - (next ? 0 : size.Height) : pos - (next ? 0 : size.Height);
								index += lineFrames.Count * step;
								lineSize = 0;
								lineFrames.Clear();
								lineItems = 0;
							}
						}

						if (lineFrames.Count > 0)
						{
							int count = lineFrames.Count;
							Rectangle itemFrame = isVertical
								? new Rectangle(bounds.Left, linePos - (next ? 0 : lineSize), 0, lineSize)
								: new Rectangle(linePos - (next ? 0 : lineSize), bounds.Top, lineSize, 0);
							int itemSize = fullSizeLine && count > 0 ? (isVertical ? bounds.Width : bounds.Height) / count : 0;
							for (int j = 0; j < count; j++)
							{
								Rectangle lineFrame = lineFrames[j];
								if (isVertical)
								{
									itemFrame.Offset(itemFrame.Width, 0);
									itemFrame.Width = fullSizeLine ? itemSize : lineFrame.Width;
									if (fullSizeLine && bounds.Right - itemFrame.Right < count)
										itemFrame.Width += bounds.Right - itemFrame.Right;
								}
								else
								{
									itemFrame.Offset(0, itemFrame.Height);
									itemFrame.Height = fullSizeLine ? itemSize : lineFrame.Height;
								}
								lineFrames[j] = itemFrame;
							}
							break;
						}

						if (!page)
							break;
					}

					if (next)
						lineFrames.Add(frame);
					else
						lineFrames.Insert(0, frame);

					if (isVertical && lineSize < frame.Height)
						lineSize = frame.Height;
					else if (!isVertical && lineSize < frame.Width)
						lineSize = frame.Width;

					i += step;
					lineItems++;
					pos += step * (isVertical ? frame.Width : frame.Height);
				}

				int lineCount = lineFrames.Count;
				if (lineCount > 0)
				{
					firstInLine = true;
					int k = next ? 0 : lineCount - 1;
					while ((next && k < lineCount) || (!next && k >= 0))
					{
						Rectangle frame = lineFrames[k];
						int start = isVertical ? frame.Left : frame.Top;
						int stop = isVertical ? frame.Right : frame.Bottom;
						if ((next && itemPos < stop && (firstInLine || itemPos >= start)) || (!next && itemPos > start && (firstInLine || itemPos <= stop)))
							return index;

						candidate = index;
						index += step;
						firstInLine = false;
						k += step;
					}

					if (candidate != -1)
						return candidate;
				}
			}

			return -1;
		}

		#region IListSearchButtons Members

		/// <summary>
		/// Forwarded to the search row when one exists and kept for a search row created later.
		/// </summary>
		public List<IListSearchButton> SearchButtons
		{
			get { return _searchButtons; }
			set
			{
				_searchButtons = value;
				if (_searchRowView != null)
					_searchRowView.Buttons = _searchButtons;
			}
		}

		#endregion

		public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;

		#region IWSListView Members

		public event EventHandler MultiSelectChanged;

		public void UpdateAllTemplates()
		{
			ReloadData();
		}

		/// <summary>
		/// Reports the row's top and bottom in content coordinates, including top padding in
		/// vertical mode; returns false when the row was not found.
		/// </summary>
		public bool GetItemOffset(int index, out int top, out int bottom)
		{
			Rectangle rect = UpdateContentSizeOrFindRowRect(0, index);
			top = rect.Top;
			bottom = rect.Bottom;

			return !rect.IsEmpty;
		}

		public int ScrollOffset
		{
			get { return ScrollY; }
			set
			{
				// Near the end of the content the requested offset is replaced by a clamped value,
				// and nothing scrolls when the result equals the current offset.
				int scrollPos = value;
				if (MaxScrollY - scrollPos < Height - PaddingBottom)
					scrollPos = Math.Max(MinScrollY, MaxScrollY - Height - PaddingBottom);
				if (scrollPos != ScrollY)
					ScrollTo(ScrollX, scrollPos);
			}
		}

		public int ScrollPage
		{
			get { return AvailableHeight; }
		}

		public int HeaderTemplateIndex
		{
			get { return _headerTemplateIndex; }
			// Changing the index rebuilds the header view and the paddings, then rebuilds every
			// row.
			set
			{
				if (_headerTemplateIndex != value)
				{
					_headerTemplateIndex = value;
					UpdateHeaderAndFooter();
					RequestFullLayout();
				}
			}
		}

		public int FooterTemplateIndex
		{
			get { return _footerTemplateIndex; }
			set
			{
				if (_footerTemplateIndex != value)
				{
					_footerTemplateIndex = value;
					UpdateHeaderAndFooter();
					RequestFullLayout();
				}
			}
		}

		public Object HeaderData
		{
			get
			{
				if (_headerDataItem == null)
					return null;
				else
					return _headerDataItem.Data;
			}
			// A non-null value reuses the existing data item; null disposes it and returns early
			// when there was none, so assigning null twice triggers no layout.
			set
			{
				if (value != null)
				{
					if (_headerDataItem == null)
						_headerDataItem = new DataSourceItem(value);
					else
						_headerDataItem.Data = value;
				}
				else
				{
					if (_headerDataItem != null)
					{
						_headerDataItem.Dispose();
						_headerDataItem = null;
					}
					else
						return;
				}
				UpdateHeaderAndFooter();

				RequestFullLayout();
			}
		}

		public Object FooterData
		{
			get
			{
				if (_footerDataItem == null)
					return null;
				else
					return _footerDataItem.Data;
			}
			set
			{
				if (value != null)
				{
					if (_footerDataItem == null)
						_footerDataItem = new DataSourceItem(value);
					else
						_footerDataItem.Data = value;
				}
				else
				{
					if (_footerDataItem != null)
					{
						_footerDataItem.Dispose();
						_footerDataItem = null;
					}
					else
						return;
				}
				UpdateHeaderAndFooter();
				RequestFullLayout();
			}
		}

		#endregion

		/// <summary>
		/// After a drag ends with the search row partly visible, animates it fully open or closed
		/// depending on drag direction, with thresholds of 6 and 8 scaled pixels; returning true
		/// tells the caller to skip row snapping.
		/// </summary>
		private bool AdjustSearchRow(PointF startOffset)
		{
			var contentOffset = new Point(ScrollX, ScrollY);
			var searchRect = new Rectangle(_searchRowView.Left, _searchRowView.Top, _searchRowView.Width, _searchRowView.Height);
			Rectangle bounds = Bounds;

			if (searchRect.Bottom > bounds.Top)
			{
				int paddingTop = PaddingTop;
				if (startOffset.Y < contentOffset.Y)
					ScrollTo(ScrollX, (bounds.Top - searchRect.Top < Platform.Scale(6) ? searchRect.Top : searchRect.Bottom) - paddingTop, true);
				else if (startOffset.Y > contentOffset.Y)
					ScrollTo(ScrollX, (searchRect.Bottom - bounds.Top < Platform.Scale(8) ? searchRect.Bottom : searchRect.Top) - paddingTop, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Snaps to the nearer edge of a partly hidden first row: a row at top 90, 60 high, with
		/// bounds top 100 has its middle at 120, so the scroll goes back to 90.
		/// </summary>
		private void AdjustFirstRow()
		{
			if (_visibleRows.Count > 0)
			{
				RowView rowView = _visibleRows[0];
				Rectangle rowRect = GetViewRect(rowView);
				Rectangle bounds = Bounds;

				if (ScrollOrientation == ScrollOrientation.Horizontal)
				{
					if (rowRect.Left < bounds.Left)
					{
						if (rowRect.Left + rowRect.Width / 2 > bounds.Left)
							ScrollTo(rowRect.Left, ScrollY, true);
						else
							ScrollTo(rowRect.Right, ScrollY, true);
					}
				}
				else if (rowRect.Top < bounds.Top)
				{
					if (rowRect.Top + rowRect.Height / 2 > bounds.Top)
						ScrollTo(ScrollX, rowRect.Top, true);
					else
						ScrollTo(ScrollX, rowRect.Bottom, true);
				}
			}
		}

		protected override void OnBeginDragging()
		{
			if (_searchRowView != null)
				_dragStartOffset = new Point(ScrollX, ScrollY);
		}

		/// <summary>
		/// When the drag ends with momentum, snapping waits for OnEndDecelerating.
		/// </summary>
		protected override void OnEndDragging(bool willDecelerate)
		{
			var adjustFirstRow = !willDecelerate;

			if (_searchRowView != null && !willDecelerate)
				adjustFirstRow = !AdjustSearchRow(_dragStartOffset);

			if (adjustFirstRow && Snap)
				AdjustFirstRow();
		}

		/// <summary>
		/// Moves the search row with the scroll so it behaves like a pull-down bar: horizontal
		/// scrolls keep it at the left edge, and vertical scrolls slide it in or pin it at the top
		/// edge.
		/// </summary>
		void _DidScroll()
		{
			if (_searchRowView != null)
			{
				var contentOffset = new Point(ScrollX, ScrollY);

				var searchRect = new Rectangle(_searchRowView.Left, _searchRowView.Top, _searchRowView.Width, _searchRowView.Height);
				Rectangle bounds = this.Bounds;

				if (_lastContentOffset.X != contentOffset.X)
				{
					if (searchRect.Bottom > bounds.Top)
					{
						searchRect.X = bounds.X;
						_searchRowView.SetLayout(searchRect.Left, searchRect.Top, searchRect.Right, searchRect.Bottom);
					}
				}
				else if (_lastContentOffset.Y != contentOffset.Y)
				{
					int deltaY = contentOffset.Y - _lastContentOffset.Y;
					int y = PaddingTop;

					// Scrolling back toward the start slides an off-screen search row in by the
					// scroll distance and keeps a visible one pinned at the top, except when the
					// view is at the end of the content.
					if (deltaY < 0)
					{
						// if not last row
						if (bounds.Bottom < ContentSize.Height + y)
						{
							// if search row went out above visible area of scroll view
							if (searchRect.Bottom < bounds.Top)
								searchRect.Y = (bounds.Top - searchRect.Height) - deltaY;
							// if search row is visible
							if (searchRect.Top > bounds.Top)
								searchRect.Y = bounds.Top;
							_searchRowView.SetLayout(searchRect.Left, searchRect.Top, searchRect.Right, searchRect.Bottom);
						}
					}
					// Scrolling forward while the view still reaches above the top padding pins
					// the search row at the top edge.
					if (deltaY > 0)
					{
						if (bounds.Top < y && searchRect.Bottom < y)
							_searchRowView.SetLayout(searchRect.Left, bounds.Top, searchRect.Right, bounds.Top + searchRect.Height);
					}
				}

				_lastContentOffset = new Point(ScrollX, ScrollY);
			}
		}

		protected override void OnEndDecelerating()
		{
			bool adjustFirstRow = true;
			if (_searchRowView != null)
				adjustFirstRow = !AdjustSearchRow(_dragStartOffset);

			if (adjustFirstRow && Snap)
				AdjustFirstRow();
		}

		#region IFilterListView Members

		public object DataSource
		{
			get { return _dataSource; }
			// Order matters: the adapter is destroyed and the old source detached before the new
			// one is wrapped; then Reset clears selection, editing and scroll position before
			// DataSourceRefreshEvent is raised.
			set
			{
				DestroyData();
				if (_dataSource != null)
				{
					EventInfo eventInfo = _dataSource.GetType().GetEvent("MoveNextCompleted");
					if (eventInfo != null)
					{
						eventInfo.GetRemoveMethod().Invoke(_dataSource, new object[] {
              new EventHandler(OnMoveNextCompleted)
            });
					}
				}
				_dataSource = value;
				if (_dataSource != null)
					CreateData();

				this.Reset(false);
				this.PostInvalidate();

				if (DataSourceRefreshEvent != null)
					DataSourceRefreshEvent(null, null);
			}
		}

		public int SelectedIndex
		{
			get { return _selectedIndex; }
			// Setting the index from outside also scrolls the row into view.
			set { SetSelectedIndex(value, true); }
		}

		/// <summary>
		/// Reading a value can load more data chunks; null is returned for indexes past the data or
		/// when nothing is bound.
		/// </summary>
		public object GetItemValue(int rowIndex)
		{
			var item = GetDataSourceItem(rowIndex);
			if (item == null)
				return null;
			return item.Data;
		}

		#endregion

		#region IListView Members

		/// <summary>
		/// Sizes are scaled from design units to pixels before the template is built.
		/// </summary>
		public int AddTemplate(string templateName, int cloneIndex, int width, int height, int backColorArgb)
		{
			width = Platform.Scale(width);
			height = Platform.Scale(height);
			return AddTemplatePrescaled(templateName, cloneIndex, width, height, backColorArgb);
		}

		internal int AddTemplatePrescaled(string templateName, int cloneIndex, int width, int height, int backColorArgb)
		{
			RowTemplate rowTemplate = null;
			// A valid clone index copies that template at the new size; any other index creates an
			// empty template.
			if (cloneIndex >= 0 && cloneIndex < _rowTemplates.Count)
				rowTemplate = _rowTemplates[cloneIndex].Clone(new Size(width, height));
			else
				rowTemplate = new RowTemplate(new Size(width, height));

			rowTemplate.BackgroundColor = backColorArgb == 0 ? Design.AppColors.ListBackground : new Color(backColorArgb);
			rowTemplate.BorderColor = _separatorColor;

			_rowTemplates.Add(rowTemplate);
			// The first template also sets the list background and makes itself the default and
			// selected template when none is set.
			if (_rowTemplates.Count == 1)
			{
				this.SetBackgroundColor(rowTemplate.BackgroundColor);
				if (TemplateIndex < 0)
					TemplateIndex = 0;
				if (SelectedTemplateIndex < 0)
					SelectedTemplateIndex = 0;
			}
			return _rowTemplates.Count - 1;
		}

		/// <summary>
		/// Resetting the header and footer indices through their setters also removes those views
		/// and their padding.
		/// </summary>
		public void ClearTemplates()
		{
			_rowTemplates.Clear();
			_templateIndex = -1;
			_selectedTemplateIndex = -1;
			HeaderTemplateIndex = -1;
			FooterTemplateIndex = -1;
		}

		public int AddCell(int templateIndex, ListCellKind kind, string name, bool isDataConstant, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style)
		{
			bounds = bounds.Select(b => Platform.Scale(b)).ToArray();
			return AddCellPrescaled(templateIndex, kind, name, isDataConstant, data, bounds, anchor, style);
		}

		/// <summary>
		/// The behaviour bits are removed to find the cell type, while the cell keeps the full
		/// original kind. Inline buttons add no cell and return -1, as do kinds without a matching
		/// cell type.
		/// </summary>
		internal int AddCellPrescaled(int templateIndex, ListCellKind kind, string name, bool isDataConstant, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style)
		{
			ListCellKind originalKind = kind;
			kind &= ~ListCellKind.BehaviorMask;

			// The first NotHighlight cell reads the platform text highlight colour once into the
			// shared static.
			if ((originalKind & ListCellKind.NotHighlight) == ListCellKind.NotHighlight && HighlightColor == 0)
			{
				using (var textView = new TextView(Context))
				{
					if ((int)Build.VERSION.SdkInt >= 16)
					{
						HighlightColor = textView.HighlightColor;
					}
					else
					{
						// On Android < 4.1, the HighlightColor is not a public API.
						// Read it via JNI.
						IntPtr fid = JNIEnv.GetFieldID(JNIEnv.FindClass(textView.GetType()), "mHighlightColor", "I");
						if (fid != IntPtr.Zero)
							HighlightColor = JNIEnv.GetIntField(textView.Handle, fid);
						else if ((int)Build.VERSION.SdkInt >= 11)
							// Use the Android 4.0 default
							HighlightColor = unchecked((int)0x6633B5E5);
						else
							HighlightColor = unchecked((int)0xCC475925);
					}
				}
			}

			if (kind == ListCellKind.InlineButton)
			{
				AddInlineButton(templateIndex, name, (string)data);
				return -1;
			}

			Cell cell = null;
			switch (kind)
			{
				case ListCellKind.Text:
					cell = new TextCell();
					break;
				case ListCellKind.Image:
					cell = new ImageCell();
					break;
				case ListCellKind.HyperTextRef:
					cell = new ButtonCell();
					break;
			}

			if (cell != null)
			{
				// Cell data is a constant, no source, a column index when the text starts with a
				// digit (for example "2" gives index 2), or a column name otherwise.
				if (isDataConstant)
					cell.CellSource.Constant = data;
				else if (data == null)
					cell.CellSource.Name = null;
				else
				{
					// numeric data is a column index, anything else is a column name
					var cellName = (string)data;
					if (cellName[0] >= '0' && cellName[0] <= '9')
						cell.CellSource.Index = int.Parse(cellName);
					else
						cell.CellSource.Name = cellName;
				}

				cell.CellKind = originalKind;
				cell.Name = name;
				cell.DesignFrame = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
				cell.Style = style;
				cell.Anchor = anchor;

				// HyperTextRef cells get a fixed centered, bordered button style that replaces the
				// corresponding values of any style passed in.
				if (kind == ListCellKind.HyperTextRef)
				{
					if (cell.Style == null)
						cell.Style = new ListCellStyle();
					cell.Style.HorizontalAlignment = Renvaren.Controls.CommonControls.ContentAlignment.MiddleCenter;
					cell.Style.VerticalAlignment = Renvaren.Controls.CommonControls.ContentAlignment.MiddleCenter;
					cell.Style.FontSize = Platform.Scale(18f);
					cell.Style.ForeColor = (int)Design.AppColors.FormItemBackground;
					cell.Style.BorderColor = (int)System.Drawing.Color.FromArgb(255, 63, 64, 68).ToArgb();
					cell.Style.Border = Renvaren.Controls.CommonControls.ListCellBorder.Left | Renvaren.Controls.CommonControls.ListCellBorder.Top | Renvaren.Controls.CommonControls.ListCellBorder.Right | Renvaren.Controls.CommonControls.ListCellBorder.Bottom;
					cell.Style.BackColor = (int)System.Drawing.Color.FromArgb(255, 235, 23, 38).ToArgb();
				}

				return _rowTemplates[templateIndex].AddCell(cell);
			}
			return -1;
		}

		public int TemplateIndex
		{
			get { return _templateIndex; }
			set
			{
				// Changing the default template also recomputes the shared data chunk size.
				_templateIndex = value;
				UpdateDefaultChunkSize();
			}
		}

		public int SelectedTemplateIndex
		{
			get { return _selectedTemplateIndex; }
			set { _selectedTemplateIndex = value; }
		}

		public void EditCell(int cellIndex, int rowIndex, string format, bool numeric)
		{
		}

		public Func<object, string> GetEmptyListText { get; set; }

		public event EventHandler EmptyListClick;

		/// <summary>
		/// Only the first colour is stored, and it is applied as the border colour of templates
		/// added afterwards.
		/// </summary>
		public void SetSeparatorColors(int topColor, int bottomColor)
		{
			_separatorColor = new Color(topColor);
		}

		public bool IsScrollEnabled
		{
			get { return ScrollEnabled; }
			set { ScrollEnabled = value; }
		}

		public Func<object, object, bool, IList<ListViewCell>, int> TemplateSelector { get; set; }

		public int LogicalWidth
		{
			// Converts pixel width to units at 160 dots per inch: 1080 pixels at density 480 give
			// 360.
			get { return (160 * Width) / Renvaren.UI.Platform.Instance.ScreenDensity; }
		}

		public event EventHandler<CellClickEventArgs> CellClick;

		public event EventHandler MoreDataNeeded;

		#endregion

		public bool IsVertical
		{
			get
			{
				return (ScrollOrientation == ScrollOrientation.Vertical);
			}
			set
			{
				ScrollOrientation = (value == true) ? ScrollOrientation.Vertical : ScrollOrientation.Horizontal;
			}
		}

		public int MaxColumns
		{
			get
			{
				return _maxColumns;
			}
			// Negative values become 0, which removes the per-line item limit; a change resets the
			// list and clears cached cell frames.
			set
			{
				if (value < 0)
					value = 0;
				if (_maxColumns != value)
				{
					_maxColumns = value;
					Reset(true);
				}
			}
		}

		public int MaxRows
		{
			get
			{
				return _maxRows;
			}
			set
			{
				if (value < 0)
					value = 0;
				if (_maxRows != value)
				{
					_maxRows = value;
					Reset(true);
				}
			}
		}

		public void UpdateRowTemplate(int rowIndex)
		{
			this.ReloadRow(rowIndex);
		}

		/// <summary>
		/// Builds a list-row template at scaled size with its own margins, inner background, inner
		/// template index and binding; it does not become the default template.
		/// </summary>
		public int AddListTemplate(string templateName, int width, int height, int backColorArgb, int innerBackColorArgb, int[] margin, int templateIndex, object binding)
		{
			width = Platform.Scale(width);
			height = Platform.Scale(height);
			ListRowTemplate listRowTemplate = new ListRowTemplate(new Size(width, height));
			listRowTemplate.BackgroundColor = backColorArgb == 0 ? Design.AppColors.ListBackground : new Color(backColorArgb);
			listRowTemplate.BorderColor = _separatorColor;
			// 0 = left, 1 = right, 2 = bottom, 3 = top
			listRowTemplate.Margins = new EdgeInsets(Platform.Scale(margin[1]), Platform.Scale(margin[0]), Platform.Scale(margin[3]), Platform.Scale(margin[2]));
			// A zero inner colour is passed to the colour constructor as is, unlike the outer
			// background which falls back to the list colour.
			listRowTemplate.ListBackgroundColor = new Color(innerBackColorArgb);
			listRowTemplate.TemplateIndex = templateIndex;
			listRowTemplate.Binding = binding;
			_rowTemplates.Add(listRowTemplate);
			return _rowTemplates.Count - 1;
		}

		public event EventHandler<InnerRowClickEventArgs> InnerRowClick;

		public bool ShrinkToFit { get; set; }

		public object LoadingIndicator { get; private set; }

		public int FilterCellIndex { get; set; }

		private string _refreshTitle;
		/// <summary>
		/// A non-null caption turns swipe-to-refresh on and null turns it off.
		/// </summary>
		public string RefreshCaption
		{
			get { return _refreshTitle; }
			set
			{
				_refreshTitle = value;
				EnableSwipeToRefresh(value != null);
			}
		}

		public event EventHandler PulledToRefresh;

		public bool IsRefreshAnimating
		{
			get { return base.Refreshing; }
			set { base.SetRefreshing(value); }
		}

		protected override void OnRefresh()
		{
			var handler = PulledToRefresh;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public Renvaren.UI.IForm Form { get; set; }

		public string Caption
		{
			get
			{
				return _caption;
			}
			set
			{
				_caption = value;
				if (CaptionFilterGroupChanged != null)
				{
					CaptionFilterGroupChanged(this, EventArgs.Empty);
				}
			}
		}

		public FilterGroup FilterGroup
		{
			get
			{
				return _filterGroup;
			}
			set
			{
				_filterGroup = value;
				if (CaptionFilterGroupChanged != null)
				{
					CaptionFilterGroupChanged(this, EventArgs.Empty);
				}
			}
		}

		public string EmptyFilterText
		{
			get
			{
				return _emptyFilterText;
			}
			set
			{
				_emptyFilterText = value;
				if (_searchRowView != null)
					_searchRowView.Placeholder = _emptyFilterText;
			}
		}

		/// <summary>
		/// Creating the search row places it just above the top padding in vertical mode, hidden
		/// until scrolled to, or as a strip at the top in horizontal mode; removing it clears the
		/// content inset.
		/// </summary>
		public bool IsFilterVisible
		{
			get
			{
				return (_searchRowView != null);
			}
			set
			{
				if ((value && _searchRowView == null) || (!value && _searchRowView != null))
				{
					if (_searchRowView == null)
					{
						_searchRowView = new SearchRowView(Context) { Placeholder = EmptyFilterText };
						_searchRowView.Buttons = SearchButtons;
						int searchBarHeight = Renvaren.UI.MonoDroid.Platform.Scale(44);
						int paddingTop = PaddingTop;
						_searchRowView.SetLayout(0, paddingTop + (ScrollOrientation == ScrollOrientation.Vertical ? -searchBarHeight : 0), Width, paddingTop + (ScrollOrientation == ScrollOrientation.Vertical ? 0 : searchBarHeight));
						_searchRowView.Text = _filterText;
						_searchRowView.SearchChanged += OnSearchChanged;
						_searchRowView.SearchButtonClick += OnSearchButtonClick;
						ViewGroup.LayoutParams layoutParams = _searchRowView.LayoutParameters;
						if (layoutParams == null)
							layoutParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
						// Added without requesting layout; OnLayout measures it when it asks for
						// layout.
						AddViewInLayout(_searchRowView, -1, layoutParams);

						if (ScrollOrientation == ScrollOrientation.Vertical)
							ContentInset = new EdgeInsets(_searchRowView.Height, 0, 0, 0);
					}
					else if (_searchRowView != null)
					{
						_searchRowView.SearchChanged -= OnSearchChanged;
						_searchRowView.SearchButtonClick -= OnSearchButtonClick;
						RemoveViewInLayout(_searchRowView);
						_searchRowView.Dispose();
						_searchRowView = null;
						ContentInset = EdgeInsets.Zero;
					}
				}
			}
		}

		/// <summary>
		/// Reading refreshes the cached text from the search row and trims it; without a search row
		/// the last stored text is returned.
		/// </summary>
		public string FilterText
		{
			get
			{
				if (_searchRowView != null)
				{
					_filterText = _searchRowView.Text;
					if (_filterText != null)
						_filterText = _filterText.Trim();
				}
				return _filterText;
			}
		}

		/// <summary>
		/// The text is trimmed and stored. With a search row, change events are suppressed unless
		/// requested; without one, FilterChanged is raised directly when requested.
		/// </summary>
		public void SetFilterText(string text, bool raiseChangeEvent)
		{
			_filterText = (text ?? string.Empty).Trim();
			if (_searchRowView != null)
			{
				_ignoreFilterChangedEvent = !raiseChangeEvent;
				_searchRowView.Text = _filterText;
				_ignoreFilterChangedEvent = false;
			}
			else if (raiseChangeEvent)
				RaiseFilterChanged();
		}

		public event EventHandler<FilterChangedEventArgs> FilterChanged;

		public event EventHandler CaptionFilterGroupChanged;

		public void RaiseFilterChanged()
		{
			_RaiseFilterChanged(FilterChangeKind.Arbitrary);
		}

		private void _RaiseFilterChanged(FilterChangeKind changeKind)
		{
			if (!_ignoreFilterChangedEvent)
			{
				var handler = FilterChanged;
				if (handler != null)
				{
					var args = new FilterChangedEventArgs(changeKind);
					handler(this, args);
				}
			}
		}

		public event EventHandler<EditingStartEventArgs> EditingStart;

		public event EventHandler<EditingFinishEventArgs> EditingFinish;

		/// <summary>
		/// Opens a text editor on an editable text cell of a loaded row that is not already being
		/// edited in that cell: other editing ends, slid rows close and the row is scrolled into
		/// view first.
		/// </summary>
		public void StartTextEdit(int rowIndex, int cellIndex, string value, int maxLength)
		{
			var template = GetRowTemplate(rowIndex, null);
			if (template != null && cellIndex >= 0 && cellIndex < template.Cells.Count)
			{
				var cell = template.Cells[cellIndex] as TextCell;
				if (cell != null && cell.IsEditable)
				{
					var item = GetDataSourceItem(rowIndex);
					if (item != null && !item.IsEditingCell(cell))
					{
						FinishEditing(true, true);
						foreach (var rowView in _visibleRows)
						{
							if (rowView is TemplateRowView)
								((TemplateRowView)rowView).Unslide();
						}

						this.ScrollToRow(rowIndex, false);
						TemplateRowView rowView2 = null;
						if (rowIndex >= _firstVisibleRowIndex && rowIndex < _visibleRows.Count + _firstVisibleRowIndex)
							rowView2 = (TemplateRowView)_visibleRows[rowIndex - _firstVisibleRowIndex];

						// The design frame is used when the row is not attached; an attached row
						// gives the frame computed for its actual content size.
						RectangleF cellRect = cell.DesignFrame;
						if (rowView2 != null)
						{
							Size contentSize = rowView2.ContentSize;
							cellRect = template.GetCellFrame(cell, contentSize.Width, contentSize.Height);
						}

						var editor = cell.StartTextEdit(Context, cellRect, value, maxLength);
						editor.Editor.SetBackgroundColor(template.BackgroundColor);
						item.Editor = editor;
						_rowInEdit = rowIndex;

						if (rowView2 != null)
						{
							rowView2.RedrawContent();
							rowView2.ShowEditorView();
						}
						else
						{
							editor.Editor.Visibility = ViewStates.Invisible;
							AddViewInLayout(editor.Editor, -1, new ViewGroup.LayoutParams(0, 0));
						}
						if (editor.StartEditing(Rectangle.Empty))
							RequestScrollToFocusedChild();
					}
				}
			}
		}

		/// <summary>
		/// Same flow as StartTextEdit, but opens a numeric editor with the given range and decimal
		/// places.
		/// </summary>
		public void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces)
		{
			var template = GetRowTemplate(rowIndex, null);
			if (template != null && cellIndex >= 0 && cellIndex < template.Cells.Count)
			{
				var cell = template.Cells[cellIndex] as TextCell;
				if (cell != null && cell.IsEditable)
				{
					var item = GetDataSourceItem(rowIndex);
					if (item != null && !item.IsEditingCell(cell))
					{
						FinishEditing(true, true);
						foreach (var rowView in _visibleRows)
						{
							if (rowView is TemplateRowView)
								((TemplateRowView)rowView).Unslide();
						}

						this.ScrollToRow(rowIndex, false);
						TemplateRowView rowView2 = null;
						if (rowIndex >= _firstVisibleRowIndex && rowIndex < _visibleRows.Count + _firstVisibleRowIndex)
							rowView2 = (TemplateRowView)_visibleRows[rowIndex - _firstVisibleRowIndex];

						RectangleF cellRect = cell.DesignFrame;
						if (rowView2 != null)
						{
							Size contentSize = rowView2.ContentSize;
							cellRect = template.GetCellFrame(cell, contentSize.Width, contentSize.Height);
						}

						var editor = cell.StartNumericEdit(Context, new Point(-1, -1), cellRect, value, minimum, maximum, decimalPlaces);
						editor.Editor.SetBackgroundColor(template.BackgroundColor);
						item.Editor = editor;
						_rowInEdit = rowIndex;

						if (rowView2 != null)
						{
							rowView2.RedrawContent();
							rowView2.ShowEditorView();
						}
						else
						{
							editor.Editor.Visibility = ViewStates.Invisible;
							AddViewInLayout(editor.Editor, -1, new ViewGroup.LayoutParams(0, 0));
						}
						if (editor.StartEditing(Rectangle.Empty))
							RequestScrollToFocusedChild();
					}
				}
			}
		}

		/// <summary>
		/// Same start-up as the other editors, but the date editor is given the cell rectangle
		/// relative to the popup or main window rather than a frame inside the row.
		/// </summary>
		public void StartDateTimeEdit(int rowIndex, int cellIndex, DateTime? value, ItemDateTimeParts parts, bool nullable)
		{
			var template = GetRowTemplate(rowIndex, null);
			if (template != null && cellIndex >= 0 && cellIndex < template.Cells.Count)
			{
				var cell = template.Cells[cellIndex] as TextCell;
				if (cell != null && cell.IsEditable)
				{
					var item = GetDataSourceItem(rowIndex);
					if (item != null && !item.IsEditingCell(cell))
					{
						FinishEditing(true, true);
						foreach (var rowView in _visibleRows)
						{
							if (rowView is TemplateRowView)
								((TemplateRowView)rowView).Unslide();
						}

						this.ScrollToRow(rowIndex, false);
						TemplateRowView rowView2 = null;
						if (rowIndex >= _firstVisibleRowIndex && rowIndex < _visibleRows.Count + _firstVisibleRowIndex)
							rowView2 = (TemplateRowView)_visibleRows[rowIndex - _firstVisibleRowIndex];

						Rectangle cellScreenRect = Rectangle.Empty;
						if (rowView2 != null)
						{
							Size contentSize = rowView2.ContentSize;
							RectangleF cellRect = template.GetCellFrame(cell, contentSize.Width, contentSize.Height);
							int[] pos = new int[2];
							rowView2.GetLocationOnScreen(pos);
							var winManager = BaseWindow.PopupViewManager ?? Context.GetSystemService("window").JavaCast<IWindowManager>();
							View mainWindow = winManager as View;
							if (mainWindow != null)
							{
								var mainPos = new int[2];
								mainWindow.GetLocationOnScreen(mainPos);
								pos[0] -= mainPos[0];
								pos[1] -= mainPos[1];
							}

							cellScreenRect = new Rectangle((int)cellRect.X + pos[0], (int)cellRect.Y + pos[1], (int)cellRect.Width, (int)cellRect.Height);
							rowView2.RedrawContent();
						}

						var editor = cell.StartDateTimeEdit(Context, value, parts, nullable);
						item.Editor = editor;
						_rowInEdit = rowIndex;
						editor.StartEditing(cellScreenRect);
					}
				}
			}
		}

		/// <summary>
		/// Like StartDateTimeEdit, but any editable cell type may open a combo editor on the given
		/// data source.
		/// </summary>
		public void StartComboEdit(int rowIndex, int cellIndex, object value, IList dataSource, string displayMember, string valueMember)
		{
			var template = GetRowTemplate(rowIndex, null);
			if (template != null && cellIndex >= 0 && cellIndex < template.Cells.Count)
			{
				var cell = template.Cells[cellIndex];
				if (cell != null && cell.IsEditable)
				{
					var item = GetDataSourceItem(rowIndex);
					if (item != null && !item.IsEditingCell(cell))
					{
						FinishEditing(true, true);
						foreach (var rowView in _visibleRows)
						{
							if (rowView is TemplateRowView)
								((TemplateRowView)rowView).Unslide();
						}

						this.ScrollToRow(rowIndex, false);
						TemplateRowView rowView2 = null;
						if (rowIndex >= _firstVisibleRowIndex && rowIndex < _visibleRows.Count + _firstVisibleRowIndex)
							rowView2 = (TemplateRowView)_visibleRows[rowIndex - _firstVisibleRowIndex];

						Rectangle cellScreenRect = Rectangle.Empty;
						if (rowView2 != null)
						{
							Size contentSize = rowView2.ContentSize;
							RectangleF cellRect = template.GetCellFrame(cell, contentSize.Width, contentSize.Height);
							int[] pos = new int[2];
							rowView2.GetLocationOnScreen(pos);
							var winManager = BaseWindow.PopupViewManager ?? Context.GetSystemService("window").JavaCast<IWindowManager>();
							View mainWindow = winManager as View;
							if (mainWindow != null)
							{
								var mainPos = new int[2];
								mainWindow.GetLocationOnScreen(mainPos);
								pos[0] -= mainPos[0];
								pos[1] -= mainPos[1];
							}

							cellScreenRect = new Rectangle((int)cellRect.X + pos[0], (int)cellRect.Y + pos[1], (int)cellRect.Width, (int)cellRect.Height);
							rowView2.RedrawContent();
						}

						var editor = cell.StartComboEdit(Context, value, dataSource, displayMember, valueMember);
						item.Editor = editor;
						_rowInEdit = rowIndex;
						editor.StartEditing(cellScreenRect);
					}
				}
			}
		}

		#region IVoiceControlFocus Members

		bool IVoiceControlFocus.HasVoiceFocus
		{
			get { return _hasVoiceFocus; }
			// Changing the list's voice focus shows or hides the highlight border on the focused
			// row.
			set
			{
				if (_hasVoiceFocus != value)
				{
					_hasVoiceFocus = value;
					UpdateVoiceFocusedItem(-1, _voiceFocusIndex);
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get { return RowCount > 0; }
		}

		public event EventHandler VoiceFocusGainedExternally;

		/// <summary>
		/// Returns the focused row's frame in view coordinates, from its attached view or from
		/// computed geometry, or null when the index is outside the loaded rows.
		/// </summary>
		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			if (_voiceFocusIndex >= 0 && _voiceFocusIndex < RowCount)
			{
				if (_voiceFocusIndex >= _firstVisibleRowIndex && _voiceFocusIndex < _visibleRows.Count + _firstVisibleRowIndex)
				{
					var row = _visibleRows[_voiceFocusIndex - _firstVisibleRowIndex];
					return new VoiceControlRectangle(row.Left - ScrollX, row.Top - ScrollY, row.Width, row.Height);
				}
				else
				{
					var rect = UpdateContentSizeOrFindRowRect(0, _voiceFocusIndex);
					return new VoiceControlRectangle(rect.Left - ScrollX, rect.Top - ScrollY, rect.Width, rect.Height);
				}
			}

			return null;
		}
		#endregion

		#region IVoiceControlContainer implementation

		/// <summary>
		/// Clamps the focus index into the loaded rows, then joins the text of every text cell with
		/// ". ", so cells "A" and "B" give "A. B". Loading rows and list-row templates return null.
		/// </summary>
		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				var cnt = RowCount;
				if (cnt > 0)
				{
					var oldIdx = _voiceFocusIndex;
					if (_voiceFocusIndex < 0)
						_voiceFocusIndex = 0;
					if (_voiceFocusIndex >= cnt)
						_voiceFocusIndex = cnt - 1;
					if (oldIdx != _voiceFocusIndex)
						UpdateVoiceFocusedItem(oldIdx, _voiceFocusIndex);

					var itm = GetDataSourceItem(_voiceFocusIndex);
					if (IsLoadingRow(itm))
						return null; // force text to speech

					var cellStyles = new List<ListViewCell>();
					var tmpl = GetRowTemplate(_voiceFocusIndex, cellStyles);
					if (tmpl is ListRowTemplate)
						return null; // force text to speech

					if (tmpl != null && itm != null)
					{
						string txt = string.Empty;
						int scIdx = 0;
						foreach (var cell in tmpl.Cells)
						{
							var textCell = cell as TextCell;
							if (textCell != null)
							{
								// Dynamic cell styles are matched to cells by position in the
								// template, so the index advances for every cell, text or not.
								var scell = scIdx < cellStyles.Count ? cellStyles[scIdx] : null;
								var tstyle = (scell != null && scell.Style != null) ? scell.Style : textCell.Style;
								txt += (txt.Length > 0 ? ". " : "" ) + textCell.GetText(itm, tstyle);
							}
							scIdx++;
						}
						return new VoiceFocusItem() { Index = _voiceFocusIndex, TextToSpeak = txt };
					}
				}
				return null;
			}
		}

		/// <summary>
		/// A restart puts the index just outside the range, so the first move lands on row 0 going
		/// forward or on the last row going back; at either end it returns false.
		/// </summary>
		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			var cnt = RowCount;
			var oldIdx = _voiceFocusIndex;
			if (restart)
				_voiceFocusIndex = forward ? -1 : cnt;
			if ((forward && _voiceFocusIndex >= cnt - 1) || (!forward && _voiceFocusIndex <= 0))
				return false;
			_voiceFocusIndex += forward ? 1 : -1;
			this.ScrollToRow(_voiceFocusIndex, true);
			if (oldIdx != _voiceFocusIndex)
				UpdateVoiceFocusedItem(oldIdx, _voiceFocusIndex);
			return true;
		}

		/// <summary>
		/// Opens the spoken item like a row click: ends editing, selects the row without scrolling
		/// and raises RowClick.
		/// </summary>
		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			var vifItem = item as VoiceFocusItem;
			if (vifItem != null && vifItem.Index >= 0 && vifItem.Index < RowCount)
			{
				var rh = this.RowClick;
				if (rh != null && CanClick())
				{
					FinishEditing(true, true);
					this.SetSelectedIndex(vifItem.Index, false);
					rh(this, EventArgs.Empty);
					return true;
				}
			}
			return false;
		}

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

		/// <summary>
		/// Runs only with a search row and when either the current or the new text is non-empty;
		/// the text is set without raising TextChanged, then one explicit search is raised.
		/// </summary>
		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			if (_searchRowView != null && (!string.IsNullOrEmpty(_searchRowView.Text) || !string.IsNullOrEmpty(searchText)))
			{
				_ignoreFilterChangedEvent = true;
				_searchRowView.Text = searchText;
				_ignoreFilterChangedEvent = false;
				this._RaiseFilterChanged(FilterChangeKind.ExplicitSearch);
				return true;
			}
			else
				return false;
		}
		#endregion

		class VoiceFocusItem : IVoiceControlItem
		{
			public int Index;

			public string TextToSpeak
			{
				get { return _textToSpeak; }
				set { _textToSpeak = value; }
			}
			private string _textToSpeak;

			public SetVoiceValueResult SetVoiceValue(string value)
			{
				return SetVoiceValueResult.NotSupported;
			}
		}

		/// <summary>
		/// Clears the highlight on the old row and sets it on the new one, each only if that row is
		/// attached.
		/// </summary>
		private void UpdateVoiceFocusedItem(int oldIndex, int newIndex)
		{
			var itmIdx = oldIndex - _firstVisibleRowIndex;
			if (itmIdx >= 0 && itmIdx < _visibleRows.Count)
				_visibleRows[itmIdx].HightlightBorder = false;
			itmIdx = newIndex - _firstVisibleRowIndex;
			if (itmIdx >= 0 && itmIdx < _visibleRows.Count)
				_visibleRows[itmIdx].HightlightBorder = (((IVoiceControlFocus)this).HasVoiceFocus);
		}

		/// <summary>
		/// A click on a row moves voice focus to it; when voice control is on but the list lacks
		/// voice focus, VoiceFocusGainedExternally is raised instead of moving the highlight.
		/// </summary>
		private void SetVoiceFocusToRowView(RowView row)
		{
			var rIdx = this.GetRowIndex(row);
			if (rIdx >= 0)
			{
				var voice = Renvaren.UI.Platform.IsVoiceControlEnabled;
				var focus = ((IVoiceControlFocus)this).HasVoiceFocus;
				if (rIdx != _voiceFocusIndex || (voice && !focus))
				{
					var oldI = _voiceFocusIndex;
					_voiceFocusIndex = rIdx;
					if (voice)
					{
						if (focus)
							UpdateVoiceFocusedItem(oldI, _voiceFocusIndex);
						else
						{
							var vg = this.VoiceFocusGainedExternally;
							if (vg != null)
								vg(this, EventArgs.Empty);
						}
					}
				}
			}
		}

		/// <summary>
		/// The low four bits hold the direction and the high four bits the modifier, so values
		/// combine with | and are split with the two masks.
		/// </summary>
		private enum MoveSelectionDirection
		{
			Left = 0x00,
			Right = 0x01,
			Up = 0x02,
			Down = 0x03,
			DirectionMask = 0x0f,
			Page = 0x10,
			End = 0x20,
			Tab = 0x30,
			ModifierMask = 0xf0,
		}

		public override bool DispatchPopulateAccessibilityEvent(AccessibilityEvent e)
		{
			// visible selected item will generate its own content description
			if (_selectedIndex >= _firstVisibleRowIndex && _selectedIndex < (_firstVisibleRowIndex + _visibleRows.Count))
			{
				// Only an attached, visible selected row supplies the event text; otherwise
				// nothing is added.
				var child = _visibleRows[_selectedIndex - _firstVisibleRowIndex];
				if (child.Visibility == ViewStates.Visible)
				{
					if (child.DispatchPopulateAccessibilityEvent(e))
						return true;
				}
			}
			return false;
		}

		public override bool OnRequestSendAccessibilityEvent(View child, AccessibilityEvent e)
		{
			if (base.OnRequestSendAccessibilityEvent(child, e))
			{
				// Add a record for the entire list.
				AccessibilityEvent record = AccessibilityEvent.Obtain();
				// The appended record describes the list, with item count and visible range,
				// filled with the requesting child's text.
				OnInitializeAccessibilityEvent(record);

				// Populate with the text of the requesting child.
				child.DispatchPopulateAccessibilityEvent(record);
				e.AppendRecord(record);
				return true;
			}
			return false;
		}

		public override void SendAccessibilityEvent(EventTypes eventType)
		{
			// debounce scroll events
			if (eventType == EventTypes.ViewScrolled)
			{
				// A scroll event is sent only when the visible range differs from the last one
				// sent.
				int firstVisibleRowIndex = _firstVisibleRowIndex;
				int lastVisibleRowIndex = _firstVisibleRowIndex + (_visibleRows != null ? _visibleRows.Count : 0);
				if (_lastAccessibilityScrollEventFirstVisibleIndex == firstVisibleRowIndex && _lastAccessibilityScrollEventLastVisibleIndex == lastVisibleRowIndex)
					return;

				_lastAccessibilityScrollEventFirstVisibleIndex = firstVisibleRowIndex;
				_lastAccessibilityScrollEventLastVisibleIndex = lastVisibleRowIndex;
			}

			base.SendAccessibilityEvent(eventType);
		}

		public override Java.Lang.ICharSequence AccessibilityClassNameFormatted
		{
			get { return new Java.Lang.String(this.Class.Name); }
		}

		public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
		{
			base.OnInitializeAccessibilityNodeInfo(info);
			info.Scrollable = IsScrollableForAccessibility;
			info.Enabled = true;

			// Scroll actions are offered only in the directions that can still scroll, with the
			// direction-specific actions added on newer platform versions.
			if (Enabled)
			{
				if (CanAccessibilityScrollBackward)
				{
					info.AddAction(AccessibilityAction.ScrollBackward);
					if ((int)Build.VERSION.SdkInt >= 23)
					{
						var axn = ScrollOrientation == ScrollOrientation.Vertical
							? AccessibilityNodeInfo.AccessibilityAction.ActionScrollUp
							: AccessibilityNodeInfo.AccessibilityAction.ActionScrollLeft;
						AddAccessibilityNodeInfoAction(info, axn);
					}
					info.Scrollable = true;
				}
				if (CanAccessibilityScrollForward)
				{
					info.AddAction(AccessibilityAction.ScrollForward);
					if ((int)Build.VERSION.SdkInt >= 23)
					{
						var axn = ScrollOrientation == ScrollOrientation.Vertical
							? AccessibilityNodeInfo.AccessibilityAction.ActionScrollDown
							: AccessibilityNodeInfo.AccessibilityAction.ActionScrollRight;
						AddAccessibilityNodeInfoAction(info, axn);
					}
					info.Scrollable = true;
				}
			}

			// the click action must not be present on a node that has child nodes
			if ((int)Build.VERSION.SdkInt >= 21)
				info.RemoveAction(AccessibilityNodeInfo.AccessibilityAction.ActionClick);
			// The list itself is not clickable, and it reports as one column whose row count is
			// the loaded item count, with single selection on newer versions.
			info.Clickable = false;
			AccessibilityNodeInfo.CollectionInfo collectionInfo;
			if ((int)Build.VERSION.SdkInt < 21)
				collectionInfo = AccessibilityNodeInfo.CollectionInfo.Obtain(RowCount, 1, false);
			else
				collectionInfo = AccessibilityNodeInfo.CollectionInfo.Obtain(RowCount, 1, false, SelectionMode.Single);
			info.SetCollectionInfo(collectionInfo);
		}

		public override void OnInitializeAccessibilityEvent(AccessibilityEvent e)
		{
			base.OnInitializeAccessibilityEvent(e);
			e.Scrollable = IsScrollableForAccessibility;
			e.Enabled = true;
			e.CurrentItemIndex = SelectedIndex;
			e.FromIndex = _firstVisibleRowIndex;
			e.ToIndex = _firstVisibleRowIndex + (_visibleRows != null ? _visibleRows.Count : 0);
			e.ItemCount = RowCount;
		}

		public override bool PerformAccessibilityAction(AccessibilityAction action, Android.OS.Bundle arguments)
		{
			// Takes care of ACTION_CLEAR_ACCESSIBILITY_FOCUS
			if (base.PerformAccessibilityAction(action, arguments))
				return true;
			// Forward and backward actions scroll by one visible length, clamped to the scroll
			// range, and report whether a scroll was possible.
			if (Enabled)
			{
				switch ((int)action)
				{
					case ((int)AccessibilityAction.ScrollForward):
					case Android.Resource.Id.AccessibilityActionScrollDown:
					case Android.Resource.Id.AccessibilityActionScrollRight:
						if (CanAccessibilityScrollForward)
						{
							Rectangle bounds = Bounds;
							if (ScrollOrientation == ScrollOrientation.Vertical)
							{
								bounds.Y += AvailableHeight;
								if (bounds.Y > MaxScrollY - AvailableHeight)
									bounds.Y = MaxScrollY - AvailableHeight;
							}
							else
							{
								bounds.X += AvailableWidth;
								if (bounds.X > MaxScrollX - AvailableWidth)
									bounds.X = MaxScrollX - AvailableWidth;
							}
							this.ScrollRectToVisible(bounds, true);
							return true;
						}
						return false;
					case ((int)AccessibilityAction.ScrollBackward):
					case Android.Resource.Id.AccessibilityActionScrollUp:
					case Android.Resource.Id.AccessibilityActionScrollLeft:
						if (CanAccessibilityScrollBackward)
						{
							Rectangle bounds = Bounds;
							if (ScrollOrientation == ScrollOrientation.Vertical)
							{
								bounds.Y -= AvailableHeight;
								if (bounds.Y < MinScrollY)
									bounds.Y = MinScrollY;
							}
							else
							{
								bounds.X -= AvailableWidth;
								if (bounds.X < MinScrollX)
									bounds.X = MinScrollX;
							}
							this.ScrollRectToVisible(bounds, true);
							return true;
						}
						return false;
				}
			}
			return false;
		}

		/// <summary>
		/// True when rows exist before or after the attached block.
		/// </summary>
		private bool IsScrollableForAccessibility
		{
			get
			{
				int rowCount = RowCount;
				return rowCount > 0 && _visibleRows != null && (_firstVisibleRowIndex > 0 || _firstVisibleRowIndex + _visibleRows.Count < rowCount - 1);
			}
		}

		private bool CanAccessibilityScrollBackward
		{
			get
			{
				if (ScrollOrientation == ScrollOrientation.Horizontal)
					return ScrollX > MinScrollX;
				return ScrollY > MinScrollY;
			}
		}

		private bool CanAccessibilityScrollForward
		{
			get
			{
				if (ScrollOrientation == ScrollOrientation.Horizontal)
					return ScrollX <= MaxScrollX - AvailableWidth;
				return ScrollY <= MaxScrollY - AvailableHeight;
			}
		}

		/// <summary>
		/// Gives each template row item actions: select, clear selection and click, with the row's
		/// list position worked out from its index in _visibleRows.
		/// </summary>
		class ItemAccessibilityDelegate : View.AccessibilityDelegate
		{
			private UltimateList _list;

			public ItemAccessibilityDelegate(UltimateList list)
			{
				_list = list;
			}

			protected override void Dispose(bool disposing)
			{
				_list = null;
				base.Dispose(disposing);
			}

			public override void OnInitializeAccessibilityNodeInfo(View host, AccessibilityNodeInfo info)
			{
				base.OnInitializeAccessibilityNodeInfo(host, info);
				var rowView = host as RowView;
				if (rowView != null)
				{
					// Rows that are not attached get no item information.
					int position = _list._visibleRows.IndexOf(rowView);
					if (position >= 0)
					{
						position += _list._firstVisibleRowIndex;
						_list.OnInitializeItemAccessibilityNodeInfo(rowView, position, info);
					}
				}
			}

			public override bool PerformAccessibilityAction(View host, AccessibilityAction action, Android.OS.Bundle args)
			{
				if (base.PerformAccessibilityAction(host, action, args))
					return true;

				if (!_list.Enabled)
					return false;

				var rowView = host as RowView;
				if (rowView == null)
					return false;

				int position = _list._visibleRows.IndexOf(rowView);
				if (position < 0)
					return false;

				position += _list._firstVisibleRowIndex;
				// Actions are refused for rows outside the loaded rows, or while the list is
				// disabled.
				if (position < 0 || position >= _list.RowCount)
					return false;

				switch (action)
				{
					case AccessibilityAction.ClearSelection:
						if (_list.SelectedIndex == position)
						{
							_list.SetSelectedIndex(-1, false);
							return true;
						}
						return false;

					case AccessibilityAction.Select:
						if (_list.SelectedIndex != position)
						{
							_list.SetSelectedIndex(position, false);
							return true;
						}
						return false;

					case AccessibilityAction.Click:
						if (_list.RowClick != null && _list.CanClick())
						{
							_list.OnRowClick(rowView, EventArgs.Empty);
							return true;
						}
						return false;
				}
				return false;
			}
		}

		/// <summary>
		/// Marks the selected row and offers select or clear-selection. Only template rows are
		/// clickable, and the header and footer count as collection headings.
		/// </summary>
		private void OnInitializeItemAccessibilityNodeInfo(View view, int position, AccessibilityNodeInfo info)
		{
			if (position < 0)
				return;

			if (!Enabled)
			{
				info.Enabled = false;
				return;
			}

			if (position == SelectedIndex)
			{
				info.Selected = true;
				info.AddAction(AccessibilityAction.ClearSelection);
			}
			else
				info.AddAction(AccessibilityAction.Select);

			if (view is TemplateRowView)
			{
				info.AddAction(AccessibilityAction.Click);
				info.Clickable = true;
			}

			bool headerFooter = view == _header || view == _footer;
			AccessibilityNodeInfo.CollectionItemInfo collectionItemInfo;
			if ((int)Build.VERSION.SdkInt < 21)
				collectionItemInfo = AccessibilityNodeInfo.CollectionItemInfo.Obtain(position, 1, 0, 1, headerFooter);
			else
				collectionItemInfo = AccessibilityNodeInfo.CollectionItemInfo.Obtain(position, 1, 0, 1, headerFooter, position == SelectedIndex);
			info.SetCollectionItemInfo(collectionItemInfo);
		}
	}
}

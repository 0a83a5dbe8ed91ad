/*
 * Wraps an AdvancedListEx in a four-row grid and adds the parts around it: a search box that moves
 * with the list's header area, header and footer rows built from row templates, an empty-list
 * message, and one overlay TextBox used for in-place text and numeric edits. A data source that is
 * not an IList is wrapped in a DelayedList and pulled in batches of 20. More batches are requested
 * when the list raises MoreDataNeeded, when GetItemValue asks for a row past the loaded ones, or
 * when an asynchronous source reports MoveNextCompleted. Cell kinds carry action flags in their
 * high bits, and these decide whether a click raises EditingStart or CellClick. Edits end through
 * EditingFinish or, in legacy mode, by writing the value into the row object by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Collections.Specialized;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using System.Threading.Tasks;

namespace Renvaren.UI.WindowsRT
{
	public class RenvarenListView : Microsoft.UI.Xaml.Controls.UserControl, IFilterListView, IListView, IView, IListSearchButtons, IFilterView, IInternalFilterView, IFormTabView, IThemeable
	{
		/// <summary>
		/// Bits 12 to 15 of a ListCellKind value carry an action flag and the low bits name the
		/// cell type. AddCell strips these bits to pick the cell class, and OnCellClick keeps only
		/// them to decide whether to raise EditingStart. For example, a kind of Text | 0x1000
		/// builds a TextCell whose Kind still holds 0x1000.
		/// </summary>
		private const int CellActionMask = 0xF000;

		private Grid _layoutRoot;
		private AdvancedListEx m_list;
		private RenvarenSearchBox _searchBox;

		public RenvarenListView()
		{
			// Row 0 holds the header item and row 3 the footer item (see UpdateHeaderOrFooter).
			// Row 2 takes the remaining height and holds the list plus the overlays placed on it:
			// the search box, the empty-list text and the edit box.
			this._layoutRoot = new Grid();
			var rows = this._layoutRoot.RowDefinitions;
			rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
			rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
			rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

			this.m_list = new AdvancedListEx
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			Grid.SetRow(this.m_list, 2);
			this._layoutRoot.Children.Add(this.m_list);

			// PointerReleased fires for any release on the list; only a release while the list has
			// no items becomes EmptyListClick.
			this.m_list.PointerReleased += (e, a) =>
			{
				if (m_list.Items.Count == 0)
					OnEmptyListClick();
			};
			this.m_list.RowClick += OnRowClick;
			// CellClick is assigned, not subscribed, so this view is the list's single cell-click
			// delegate, and its return value decides whether row selection is cancelled.
			this.m_list.CellClick = this.OnCellClick;
			this.m_list.ButtonClick += OnButtonClick;
			this.m_list.SeparatorColor = Platform.AppStyle.ListSeparator;
			this.m_list.MoreDataNeeded += this.RenvarenListView_MoreDataNeeded;
			this.m_list.HeaderPositionChanged += this.m_list_HeaderPositionChanged;
			this.m_list.HeaderOffsetChanged += this.m_list_HeaderOffsetChanged;
			this.m_list.TemplateSelector = TemplateSelectorCallback;
			this.m_list.ViewChanged += this.m_list_ViewChanged;
			// Both fields start at 0, so these setters see a change and call UpdateHeaderOrFooter.
			// With no header or footer data that finds no template and adds nothing.
			this.HeaderTemplateIndex = this.FooterTemplateIndex = -1;

			this.SizeChanged += this.RenvarenListView_SizeChanged;
			this.Loaded += this.RenvarenListView_Loaded;

			this.Content = this._layoutRoot;
		}

		void IThemeable.OnThemeChanged()
		{
			// false keeps a separator line, taking its color from the current app style.
			this.ResetColors(false);
		}

		void m_list_ViewChanged(object sender, EventArgs e)
		{
			// _editRowIndex is -1 whenever no edit is open (see StopEdit). While an edit is open,
			// scrolling would leave the overlay TextBox at its old margin, so focus is moved to
			// the form. If that takes focus from the box, OnEditBoxLostFocus commits or drops the
			// value and hides the box.
			if (this._editRowIndex >= 0)
				BaseForm.Focus();
		}

		void RenvarenListView_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs the size logic once the control is loaded, so the clip, the list width and the
			// header and footer templates are set up then too. The handler reads only ActualWidth
			// and ActualHeight and ignores its arguments, so passing nulls is fine.
			this.RenvarenListView_SizeChanged(null, null);
		}

		void RenvarenListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Clips rendering to the control's bounds, so the search box pushed up by a negative
			// top margin and the header shifted left by HeaderOffset are not drawn outside it.
			// Header and footer templates are rebuilt because GetDataTemplate takes the width.
			double width = ActualWidth;
			this.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry() { Rect = new Rect(0, 0, width, ActualHeight) };
			this.m_list.Width = width;
			this.UpdateHeaderOrFooter(true, width);
			this.UpdateHeaderOrFooter(false, width);
		}

		/// <summary>
		/// Height in pixels that the list reserves at its top for the search box while the filter
		/// is shown.
		/// </summary>
		private const int SearchHeaderHeight = 40;

		internal AdvancedListEx AdvancedList => this.m_list;

		private void UpdateHeaderHeight()
		{
			// Reserves SearchHeaderHeight only while the search box shows its filter, otherwise 0.
			// On a change, the list scrolls to 0 to show the box if FilterInitiallyVisible is set,
			// or to h so the box starts scrolled out of view. With no change the scroll position
			// is left alone.
			int h = this._searchBox?.IsFilterVisible ?? false ? SearchHeaderHeight : 0;
			if (this.m_list.HeaderHeight != h)
			{
				this.m_list.HeaderHeight = h;
				this.m_list.SetScrollOffset(this.FilterInitiallyVisible ? 0 : h);
			}
		}

		void m_list_HeaderPositionChanged(object sender, EventArgs e)
		{
			// HeaderPosition minus ScrollOffset is where the reserved header area sits relative to
			// the viewport, and the search box follows it.
			this.SetSearchBoxOffset(this.m_list.HeaderPosition - this.m_list.ScrollOffset);
		}

		void m_list_HeaderOffsetChanged(object sender, EventArgs e)
		{
			// Moves the header row left by the list's HeaderOffset so it stays aligned with the
			// scrolled content; for example, HeaderOffset 120 gives a left margin of -120.
			if (this.m_header != null)
			{
				var margin = this.m_header.Margin;
				margin.Left = -this.m_list.HeaderOffset;
				this.m_header.Margin = margin;
			}
		}

		private void SetSearchBoxOffset(double offset)
		{
			// Applies only to vertical lists with a visible filter. The top margin is clamped to
			// at most 0, so the box never drops below the list top, and it is collapsed once it
			// has moved up by the full SearchHeaderHeight. For example, offset 15 gives top 0,
			// offset -25 gives top -25 and stays visible, and offset -40 collapses the box.
			if (this._searchBox?.IsFilterVisible ?? false)
			{
				if (this.m_list.IsVertical)
				{
					var margin = this._searchBox.Margin;
					double top = offset;
					if (top > 0)
						top = 0;
					margin.Top = top;
					this._searchBox.Margin = margin;
					if (top <= -SearchHeaderHeight)
					{
						this._searchBox.Visibility = Visibility.Collapsed;
					}
					else
					{
						this._searchBox.Visibility = Visibility.Visible;
					}
				}
			}
		}

		public new string Name
		{
			// Hides FrameworkElement.Name with the name registered through BaseForm. There is no
			// setter; TabLabel shows how the name and label are set together.
			get { return BaseForm.GetName(this); }
		}

		public event EventHandler<FilterChangedEventArgs> FilterChanged;

		private void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			// Re-raises search-box filter changes with this view as the sender, whatever the
			// original sender was.
			var filterChanged = this.FilterChanged;
			if (filterChanged != null)
				filterChanged(this, args);
		}

		void IInternalFilterView.OnFilterChanged(FilterChangeKind kind)
		{
			this.OnFilterChanged(this, new FilterChangedEventArgs(kind));
		}

		/// <summary>
		/// Used only as a switch: any value of 0 or more makes SetFilterText push the filter text
		/// into the text cells of every template.
		/// </summary>
		public int FilterCellIndex { get; set; }

		/// <summary>
		/// Holds filter text set before the search box exists. CreateSearchBox copies it into the
		/// box, and after that FilterText reads the box instead.
		/// </summary>
		private string _filteText = string.Empty;
		private string _emptyFilterText = string.Empty;
		private bool _isFilterVisible;

		public string FilterText
		{
			get { return this._searchBox != null ? this._searchBox.FilterText : this._filteText; }
		}

		public string EmptyFilterText
		{
			get { return this._emptyFilterText; }
			set
			{
				// Forwarded only to an existing search box; otherwise CreateSearchBox applies the
				// stored value when it builds the box.
				if (value != this._emptyFilterText)
				{
					this._emptyFilterText = value;
					if (this._searchBox != null)
					{
						this._searchBox.EmptyFilterText = value;
					}
				}
			}
		}

		public void SetFilterText(string text, bool raiseChangeEvent)
		{
			// Without a search box the text is only stored, and nothing here raises FilterChanged,
			// whatever raiseChangeEvent says.
			if (this._searchBox == null)
				this._filteText = text;
			else
				this._searchBox.SetFilterText(text, raiseChangeEvent);

			UpdateFilterCell();
		}

		public void RaiseFilterChanged(FilterChangeKind changeKind)
		{
			this.OnFilterChanged(this, new FilterChangedEventArgs(changeKind));
		}

		void UpdateFilterCell()
		{
			// Does nothing when FilterCellIndex is negative or there are no templates. Otherwise
			// every template is rewritten, not only one chosen by FilterCellIndex.
			if (this.FilterCellIndex >= 0 && this.m_list.Templates.Count > 0)
			{
				for (int i = 0; i < this.m_list.Templates.Count; i++)
				{
					this.SetCellSelectedText(i);
				}
			}
		}

		void SetCellSelectedText(int templateIndex)
		{
			// The template is cloned, each text cell of the clone gets the current FilterText as
			// SelectedText, and the clone is written back into the same slot. Image and button
			// cells are left unchanged. With no cell list, the original template stays.
			var template = this.m_list.Templates[templateIndex].Clone();
			var cells = template.CellTemplates;
			if (cells != null)
			{
				foreach (var cell in cells)
				{
					if (cell.Kind == ListCellKind.Text)
					{
						cell.SelectedText = this.FilterText;
					}
				}
				this.m_list.Templates[templateIndex] = template;
			}
		}

		/// <value>
		/// Specifies whether the filter is initially visible. Default value is true.
		/// </value>
		private bool FilterInitiallyVisible = true;

		public bool IsFilterVisible
		{
			get { return this._isFilterVisible; }
			set
			{
				// Only a real change does anything. Turning the filter on without a box hands
				// creation to CreateSearchBox through BaseApplication.RunOnUIThread. An existing
				// box is shown or hidden directly, and the reserved header height is updated to
				// match.
				if (value != this._isFilterVisible)
				{
					this._isFilterVisible = value;
					if (value && this._searchBox == null)
					{
						BaseApplication.RunOnUIThread(this.CreateSearchBox);
					}
					if (this._searchBox != null)
					{
						this._searchBox.IsFilterVisible = value;
						UpdateHeaderHeight();

					}
				}
			}
		}

		private void CreateSearchBox()
		{
			// Reads _isFilterVisible when it runs, not when it was queued. It then builds and
			// shows the box, hides an existing box, or returns early when the box already matches.
			// The box goes in row 2 at the top of the list area, over the space UpdateHeaderHeight
			// reserves. It takes the stored empty-text, filter text and search buttons.
			if (this._isFilterVisible)
			{
				if (this._searchBox == null)
				{
					this._searchBox = new RenvarenSearchBox()
					{
						Margin = new Thickness(0),
						Padding = new Thickness(0),
						VerticalAlignment = VerticalAlignment.Top,
						EmptyFilterText = this._emptyFilterText
					};
					this._searchBox.SetFilterText(this._filteText, false);
					Grid.SetRow(this._searchBox, 2);

					if (this._searchButtons != null)
						this._searchBox.SearchButtons = this._searchButtons;
					this._searchBox.FilterChanged += this.OnFilterChanged;
					this._searchBox.SearchButtonClick += this.OnSearchButtonClick;

					this._layoutRoot.Children.Add(this._searchBox);
				}
				else if (this._searchBox.IsFilterVisible)
					return;
				this._searchBox.IsFilterVisible = true;
			}
			else if (this._searchBox != null)
			{
				if (this._searchBox.IsFilterVisible)
					this._searchBox.IsFilterVisible = false;
				else
					return;
			}
			this.UpdateHeaderHeight();
		}

		public object DataSource
		{
			get
			{
				// Returns the caller's own enumerable rather than the DelayedList wrapper that the
				// list actually holds.
				object src = this.m_list.DataSource;
				DelayedList delayList = src as DelayedList;
				if (delayList != null)
					src = delayList.Source;
				return src;
			}
			set
			{
				// Closes any open edit first, because its row and cell indices point into the old
				// data.
				this.StopEdit();

				// An old DelayedList is unhooked from its source's MoveNextCompleted event before
				// it is disposed. Register reads the source from the current DataSource, so it
				// must run while the old wrapper is still set.
				if (this.m_list.DataSource is DelayedList oldDS)
				{
					this.Register(false);
					oldDS.Dispose();
				}

				if (this.m_list.DataSource is INotifyCollectionChanged oldCCS)
					oldCCS.CollectionChanged -= this.DataSource_CollectionChanged;
				
				// Worked out before the list gets the new data. The filter is shown (scroll offset
				// 0) only for non-null data with the filter enabled and either initially visible
				// or the search box focused. Otherwise the list starts scrolled past the reserved
				// header height.
				bool showFilter = value != null && this.IsFilterVisible && (this.FilterInitiallyVisible || this._searchBox?.HasFocus == true);
				double newScrollOffset = showFilter ? 0 : this.m_list.HeaderHeight;

				// An IList source is used as it is. Any other non-null value must be IEnumerable,
				// since the cast throws otherwise, and is wrapped in a DelayedList given the
				// list's LoadingFooter item. The waiting flag is cleared before Register and Load
				// so the first batch of 20 is requested at once.
				if (value is IList list)
					this.m_list.DataSource = list;
				else if (value != null)
				{
					IEnumerable enumerable = (IEnumerable)value;
					this.m_list.DataSource = new DelayedList(enumerable, this.m_list.LoadingFooter);
					m_waitingForData = false;
					this.Register(true);
					this.Load();
				}
				else
				{
					this.m_list.DataSource = null;
				}

				// Hooks change notifications of whatever the list now holds, so the empty text and
				// any open edit follow later changes.
				if (this.m_list.DataSource is INotifyCollectionChanged ccs)
					ccs.CollectionChanged += this.DataSource_CollectionChanged;

				this.m_list.SetScrollOffset(newScrollOffset);
				this.UpdateEmptyListText();
			}
		}

		private void DataSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Any collection change closes an open edit, because row indices may have shifted
			// under it.
			this.UpdateEmptyListText();
			this.StopEdit();
		}

		private void UpdateEmptyListText()
		{
			// The message TextBlock is created on first need in row 2, centred over the list. It
			// is not hit-testable, so releases still reach the list and can raise EmptyListClick.
			// Its text comes from GetEmptyListText, called with this view, or falls back to "No
			// Data".
			if (this.m_list.Items.Count > 0)
			{
				if (this._emptyListText != null)
				{
					this._emptyListText.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				if (this._emptyListText == null)
				{
					this._emptyListText = new TextBlock
					{
						IsHitTestVisible = false,
						Foreground = (SolidColorBrush)Platform.AppStyle.ListForeground,
						FontSize = 16,
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
						TextAlignment = TextAlignment.Center
					};
					Grid.SetRow(this._emptyListText, 2);
					this._layoutRoot.Children.Add(this._emptyListText);
				}
				this._emptyListText.Text = this.m_getEmptyListText != null ? this.m_getEmptyListText(this) : "No Data";
				this._emptyListText.Visibility = Visibility.Visible;
			}

		}

		private TextBlock _emptyListText;

		bool m_isHighlighting = false;

		public bool IsHighlighting
		{
			get { return this.m_isHighlighting; }
			set { this.m_isHighlighting = value; }
		}

		/// <summary>
		/// Set when a batch could not be completed right away. Load does nothing until
		/// AsyncEnumerable_MoveNextCompleted clears it.
		/// </summary>
		bool m_waitingForData;

		void Load()
		{
			// A false result from LoadBatch(20) sets the waiting flag, so later calls from
			// scrolling or GetItemValue return at once until the source reports MoveNextCompleted.
			// Once the DelayedList is finished the empty-list text is refreshed, for example shown
			// when the source yielded nothing.
			if (this.m_waitingForData)
				return;

			if (this.m_list.DataSource is DelayedList list)
			{
				if (!list.LoadBatch(20))
					this.m_waitingForData = true;
				if (list.IsFinished)
					this.UpdateEmptyListText();
			}
		}

		void Register(bool register)
		{
			// Uses reflection to find a public event named MoveNextCompleted on the source's
			// runtime type; a source without one is left alone. The handler is added through the
			// event's add method and removed with RemoveEventHandler.
			object src = this.m_list.DataSource is DelayedList ? ((DelayedList)this.m_list.DataSource).Source : null;
			if (src != null)
			{
				Type type = src.GetType();
				var eventInfo = type.GetEvent("MoveNextCompleted");
				if (eventInfo != null)
				{
					if (register)
						eventInfo.AddMethod.Invoke(src, new object[] { new EventHandler(this.AsyncEnumerable_MoveNextCompleted) });
					else
						eventInfo.RemoveEventHandler(src, new EventHandler(this.AsyncEnumerable_MoveNextCompleted));
				}
			}
		}

		private void AsyncEnumerable_MoveNextCompleted(object sender, EventArgs e)
		{
			// The flag is cleared before Load, or Load would return at once.
			this.m_waitingForData = false;
			this.Load();
		}

		public int GetTopVisibleIndex(out int topPixels)
		{
			return this.m_list.GetTopVisibleIndex(out topPixels);
		}

		public void SetTopVisibleIndex(int rowIndex, int topPixels, bool animate)
		{
			this.m_list.SetTopVisibleIndex(rowIndex, topPixels, animate);
		}

		public int SelectedIndex
		{
			get { return this.m_list.SelectedIndex; }
			set { this.m_list.SelectedIndex = value; }
		}

		public void SetSelectedIndex(int index, bool ensureVisible)
		{
			this.m_list.SetSelectedIndex(index, false, ensureVisible);
		}

		/// <summary>
		/// Negative rows give null. For a row past the loaded items, Load is called again until the
		/// count covers the row or stops growing. For example, with 20 items and rowIndex 30, one
		/// batch brings the count to 40 and the loop ends. The LoadingFooter placeholder is
		/// reported as null, as is a row still out of range.
		/// </summary>
		public object GetItemValue(int rowIndex)
		{
			if (rowIndex < 0)
				return null;

			IList li = this.m_list.Items;
			int cnt = li.Count;
			while (rowIndex >= cnt)
			{
				this.Load();
				if (cnt >= li.Count)
					break;
				cnt = li.Count;
			}

			object value = null;
			if (rowIndex < li.Count)
			{
				value = li[rowIndex];
				if (value == this.m_list.LoadingFooter)
					value = null;
			}
			return value;
		}

		public bool GetItemOffset(int index, out int top, out int bottom)
		{
			return this.m_list.GetItemOffset(index, out top, out bottom);
		}

		private void CreateTemplate(string templateName, int cloneIndex, int width, int height, int backColorArgb)
		{
			// A template named exactly "Selected" becomes the selected-row template; the match is
			// case-sensitive here, unlike in AddDropDownTemplate. With cloneIndex of 0 or more,
			// the new template gets the same Cell objects as the source template, not copies,
			// along with its AutoHeight.
			RowTemplate template = new RowTemplate(templateName);
			template.Background = backColorArgb;
			template.Height = height;
			template.Width = width;
			template.IsSelected = string.Equals(templateName, "Selected") ? true : false;

			if (cloneIndex >= 0)
			{
				template.CellTemplates.AddRange(this.m_list.Templates[cloneIndex].CellTemplates);
				template.AutoHeight = this.m_list.Templates[cloneIndex].AutoHeight;
			}
			this.m_list.Templates.Add(template);
		}

		public int ScrollOffset
		{
			get { return (int)this.m_list.ScrollOffset; }
			set { this.m_list.SetScrollOffset(value); }
		}

		public int ScrollPage
		{
			get { return (int)this.m_list.ScrollPage; }
		}

		#region IListView Members

		public event EventHandler MoreDataNeeded;

		private void RenvarenListView_MoreDataNeeded(object sender, EventArgs e)
		{
			this.Load();
			var moreDataNeeded = this.MoreDataNeeded;
			if (moreDataNeeded != null)
				moreDataNeeded(this, e);
		}

		public object LoadingIndicator => this.m_list.LoadingFooter;

		public int AddTemplate(string templateName, int cloneIndex, int width, int height, int backColorArgb)
		{
			this.CreateTemplate(templateName, cloneIndex, width, height, backColorArgb);

			// The new template is always last. The first template also sets the list background: a
			// nonzero ARGB value becomes a brush, and 0 means the app style's ListBackground.
			int index = this.m_list.Templates.Count - 1;

			if (index == 0)
				this.m_list.Background = backColorArgb != 0 ? Platform.GetColorBrush((uint)backColorArgb) : (SolidColorBrush)Platform.AppStyle.ListBackground;

			return index;
		}

		public void ClearTemplates()
		{
			this.m_list.ClearTemplates();
		}

		public int AddCell(int templateIndex, ListCellKind kind, string name, bool isDataConstant, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style)
		{
			Cell cellTemplate;
			ListCellKind kindcopy = kind;
			// kindcopy keeps the action bits for the cell's Kind, while kind keeps only the cell
			// type so the checks below match. Any other type throws InvalidOperationException.
			kind = (ListCellKind)((int)kind & ~CellActionMask);

			if (kind == ListCellKind.Text)
				cellTemplate = new TextCell() { IsHighlighting = this.IsHighlighting };
			else if (kind == ListCellKind.Image)
				cellTemplate = new ImageCell() ;
			else if (kind == ListCellKind.Button)
				cellTemplate = new ButtonCell();
			else
				throw new InvalidOperationException("Unknown cell type kind: " + kind.ToString());

			cellTemplate.Kind = kindcopy;
			RowTemplate rowTemplate = this.m_list.Templates[templateIndex];
			// One auto-height cell style makes the whole row template auto-height.
			if (style != null)
			{
				cellTemplate.ApplyStyle(style);
				if (style.AutoHeight)
					rowTemplate.AutoHeight = true;
			}

			cellTemplate.CellSource.IsConstant = isDataConstant;
			cellTemplate.CellSource.Data = data;

			// A bound data string that starts with a digit and parses as an int is rewritten to
			// indexer form. For example, "3" becomes "[3]", and outside header templates
			// SafeBindingData becomes "[10003]". Other strings, and constant data, are kept as
			// given.
			if (!isDataConstant)
			{
				string d = data as string;
				int index;
				if (!string.IsNullOrEmpty(d) && d[0] >= '0' && d[0] <= '9' && int.TryParse(d, out index))
				{
					cellTemplate.CellSource.Data = "[" + index.ToString() + "]";
					if (!rowTemplate.IsHeaderTemplate)
						cellTemplate.CellSource.SafeBindingData = $"[{index + 10000}]";
				}
			}

			rowTemplate.CellTemplates.Add(cellTemplate);
			cellTemplate.Name = name;
			cellTemplate.Anchor = anchor;
			// bounds must hold at least four values: left, top, width and height. The returned
			// index is the cell's position in the template, which GetCellElement also uses to pick
			// a grid child.
			cellTemplate.Bounds = new Rect(bounds[0], bounds[1], bounds[2], bounds[3]);
			return rowTemplate.CellTemplates.Count - 1;
		}

		#region Dropdown

		public void AddDropDownTemplate(string templateName, int width, int height, bool isMultiselect, DetailViewItemStyle<SolidColorBrush> style, bool isComboBox = false)
		{
			var appStyle = Platform.AppStyle;

			// Font size is 16 plus the style's relative size, floored at a tiny positive value so
			// a large negative offset cannot give zero or a negative size.
			double textFontSize = Math.Max(1E-10, (double)(16d + style.RelativeTextFontSize));

			// The index the new template will get, used by the AddCell calls below. Math.Max with
			// 0 never changes a count.
			int templateIndex = Math.Max(0, this.m_list.Templates.Count);

			ListCellAnchor labelAnchor = ListCellAnchor.LeftTopBottom | ListCellAnchor.RightTop;
			ListCellAnchor imageAnchot = ListCellAnchor.RightBottom | ListCellAnchor.LeftTopBottom;

			var template = new RowTemplateDropdown(templateName)
			{
				Height = height,
				Width = width,
				IsSelected = templateName.Equals("Selected", StringComparison.OrdinalIgnoreCase),
				ImageBasePath = style.ImageBasePath?.Replace('/', '.'),
				ImageAlignment = style.PickerImageStyle,
				TickMarkSize = 24 + style.RelativeTextFontSize,
				isMultiselect = isMultiselect,
				isComboBox = isComboBox
			};

			ListCellStyle textStyle = new ListCellStyle()
			{
				FontSize = (float)textFontSize,
				FontName = style.EditorFontName,
				FontWeight = style.EditorFontWeight,
				ImageQuery = style.ImageQuery,
				ImageFit = ImageFit.Fill,
			};

			if (template.IsSelected)
			{
				{
					// Each color prefers the PrimaryContainer, Primary or Background role and
					// falls back to the list color when that role is 0.
					template.Background = textStyle.BackColor = (int)(appStyle.PrimaryContainer != 0 ? appStyle.PrimaryContainer : appStyle.ListSelBackground);
					textStyle.ForeColor = (int)(appStyle.Primary != 0 ? appStyle.Primary : appStyle.ListSelForeground);
				}
			}
			else
			{
				template.Background = textStyle.BackColor = (int)(appStyle.Background != 0 ? appStyle.Background : appStyle.ListBackground);
			}

			this.m_list.Templates.Add(template);

			// The same textStyle object is changed between AddCell calls, so each cell is created
			// from the style as it stands at its own call. Multiselect first adds a 36-pixel image
			// cell bound to "SelectedImage", colored with the outline color in the unselected
			// template.
			if (isMultiselect)
			{
				textStyle.HorizontalAlignment = ContentAlignment.MiddleCenter;
				textStyle.VerticalAlignment = ContentAlignment.MiddleRight;
				textStyle.AutoHeight = false;

				if (!template.IsSelected)
					textStyle.ForeColor = (int)(appStyle.Outline != 0 ? appStyle.Outline : appStyle.ListSeparator);

				this.AddCell(templateIndex, ListCellKind.Image, "SelectedImage", false, "SelectedImage", new[] { 0, 0, 36, height }, imageAnchot, textStyle);
			}

			textStyle.HorizontalAlignment = style.EditorHorizontalAlignment;
			textStyle.VerticalAlignment = ContentAlignment.MiddleRight;

			textStyle.Folder = style.ImageBasePath;

			textStyle.AutoHeight = style.WrapText || style.IsMultiLine;

			if (!template.IsSelected)
				textStyle.ForeColor = (int)(appStyle.OnBackground != 0 ? appStyle.OnBackground : appStyle.ListForeground);

			// The value image cell is 150 wide with no anchor. The label cell is 260 wide, bound
			// to "Key" for combo boxes and "Label" otherwise, and is left out when the image
			// alignment is ImageOnly. With multiselect, each of these cell indices shifts up by
			// one.
			this.AddCell(templateIndex, ListCellKind.Image, "Image", false, "Value", new[] { 0, 0, 150, height }, 0, textStyle);
			if (template.ImageAlignment != ComboBoxImageAlignment.ImageOnly)
			{
				this.AddCell(templateIndex, ListCellKind.Text, "Label", false, isComboBox ? "Key" : "Label", new[] { 0, 0, 260, height }, labelAnchor, textStyle);
			}
		}

		#endregion

		public int TemplateIndex
		{
			get { return this.m_list.TemplateIndex; }
			set { this.m_list.TemplateIndex = value; }
		}

		public int SelectedTemplateIndex
		{
			get { return this.m_list.SelectedTemplateIndex; }
			set { this.m_list.SelectedTemplateIndex = value; }
		}

		public static FrameworkElement FindChild(FrameworkElement parent, Type itemType, string name)
		{
			// A depth-first search that returns the first element, the parent included, whose name
			// equals name or whose type is itemType or derives from it. A null argument disables
			// that test. Every visual child is cast to FrameworkElement, so a child of another
			// kind throws.
			if ((name != null && parent.Name == name) || (itemType != null && (parent.GetType().Equals(itemType) || parent.GetType().GetTypeInfo().IsSubclassOf(itemType))))
				return parent;

			int childCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childCount; i++)
			{
				FrameworkElement fe = FindChild((FrameworkElement)VisualTreeHelper.GetChild(parent, i), itemType, name);
				if (fe != null)
					return fe;
			}

			return null;
		}

		#region Editing

		private TextBox m_numericTextBox;
		private bool m_numericTextBoxStartedEmpty;
		private object m_numericDefaultValue = null;
		private object _EditedCell;
		private int _editRowIndex;
		private int _editCellIndex;
		private bool _editNumeric;
		private bool _legacyEditMode;

		public void EditCell(int cellIndex, int rowIndex, string format, bool numeric)
			=> this.EditCell(cellIndex, rowIndex, null, format, numeric, true);

		async private void EditCell(int cellIndex, int rowIndex, string value, string format, bool numeric, bool legacyEditMode = false)
		{
			// When the row's container is not realized there is no template yet. The method then
			// yields once, waits for the container's Loaded event, and gives up if the cell is
			// still missing or is not a TextCell.
			TextCell cell = this.FindCellTemplate(rowIndex, cellIndex) as TextCell;
			if (cell == null)
			{
				await Task.Yield();
				await WaitForElement(rowIndex);
				cell = this.FindCellTemplate(rowIndex, cellIndex) as TextCell;
				if (cell == null)
					return;
			}

			const int borderWidth = 1;

			// One TextBox is created lazily and reused for all edits, in a light theme with black
			// text on white. Its row span, the list's row plus one, is 3, so it covers rows 0 to 2
			// and is placed over the cell by margin.
			if (this.m_numericTextBox == null)
			{
				this.m_numericTextBox = new TextBox();
				this.m_numericTextBox.Foreground = (SolidColorBrush)Platform.AppStyle.BlackColor;
				this.m_numericTextBox.Background = (SolidColorBrush)Platform.AppStyle.WhiteColor;

				this.m_numericTextBox.RequestedTheme = ElementTheme.Light;
				this._layoutRoot.Children.Add(m_numericTextBox);
				this.m_numericTextBox.GotFocus += OnEditBoxGotFocus;
				this.m_numericTextBox.LostFocus += OnEditBoxLostFocus;
				this.m_numericTextBox.KeyUp += m_numericTextBox_KeyUp;
				this.m_numericTextBox.Visibility = Visibility.Collapsed;
				this.m_numericTextBox.HorizontalAlignment = HorizontalAlignment.Left;
				this.m_numericTextBox.VerticalAlignment = VerticalAlignment.Top;
				this.m_numericTextBox.BorderThickness = new Thickness(borderWidth);
				this.m_numericTextBox.BorderBrush = (SolidColorBrush)Platform.AppStyle.BlackColor;
				this.m_numericTextBox.Padding = new Thickness(0);
				this.m_numericTextBox.TextWrapping = TextWrapping.Wrap;
				Grid.SetRowSpan(this.m_numericTextBox, Grid.GetRow(this.m_list) + 1);
			}

			this._editRowIndex = rowIndex;
			this._editCellIndex = cellIndex;
			this._editNumeric = numeric;
			this._legacyEditMode = legacyEditMode;

			if (numeric)
			{
				InputScope inputScope = new InputScope();
				inputScope.Names.Add(new InputScopeName() { NameValue = InputScopeNameValue.Number });
				this.m_numericTextBox.InputScope = inputScope;
			}

			FrameworkElement element = this.GetCellElement(rowIndex, cellIndex);

			if (element != null)
			{
				if (legacyEditMode) //looks like this is only special for legacy edit mode
				{
					// Legacy mode takes the starting text from the cell's displayed TextBlock,
					// replacing the value argument, which is null on that path.
					TextBlock txt = FindChild(element, typeof(TextBlock), null) as TextBlock;

					if (txt != null)
						value = txt.Text;
				}

				// Remembered so that clearing a numeric edit that began empty commits null rather
				// than the default value.
				this.m_numericTextBoxStartedEmpty = string.IsNullOrEmpty(value);

				this.m_numericTextBox.Text = value ?? string.Empty;

				// In legacy mode the commit writes into this selected row object, not the row
				// found by rowIndex.
				this._EditedCell = this.m_list.SelectedItem;

				Rect r = new Rect(0, 0, element.ActualWidth, element.ActualHeight); //origin element

				Rect transRect = element.TransformToVisual(this._layoutRoot).TransformBounds(r); //translated element

				this.m_numericTextBox.Tag = cell.CellSource.Data;

				// copy formatting
				this.m_numericTextBox.FontSize = cell.FontSize;
				this.m_numericTextBox.FontWeight = cell.UIFontWeight;

				// position apropriately
				this.m_numericTextBox.Margin = new Thickness(transRect.X - 1, transRect.Y - borderWidth - 1, 0, 0);
				this.m_numericTextBox.MinHeight = transRect.Height;
				this.m_numericTextBox.Width = transRect.Width;

				// A very high z-index keeps the box above the list, the header and the other
				// overlays in the same grid.
				Canvas.SetZIndex(this.m_numericTextBox, 100000);

				// make visible
				this.m_numericTextBox.Visibility = Visibility.Visible;
				this._layoutRoot.InvalidateArrange();
				this._layoutRoot.InvalidateMeasure();
				// Layout is forced before focusing, so the box is measured and arranged at its new
				// place when it takes focus.
				this.UpdateLayout();
				this.m_numericTextBox.Focus(FocusState.Programmatic);
			}
		}

		private FrameworkElement GetCellElement(int rowIndex, int cellIndex)
		{
			FrameworkElement container = (FrameworkElement)this.m_list.ContainerFromIndex(rowIndex);
			Grid grid = container != null ? FindChild(container, typeof(Grid), null) as Grid : null;
			if (grid != null)
			{
				return (FrameworkElement)grid.Children[cellIndex]; //assuming the cell order is the same for cell templates and grid children
			}
			return null;
		}


		private Task WaitForElement(int rowIndex)
		{
			// Completes when a realized but not yet loaded container raises Loaded, and the
			// handler removes itself. A missing or already loaded container gives a completed task
			// at once.
			FrameworkElement item = (FrameworkElement)this.m_list.ContainerFromIndex(rowIndex);
			if (item?.IsLoaded == false)
			{
				var tcs = new TaskCompletionSource<bool>();
				RoutedEventHandler handler = null;
				handler = (s, e) =>
				{
					item.Loaded -= handler;
					tcs.SetResult(true);
				};
				item.Loaded += handler;
				return tcs.Task;
			}
			return Task.CompletedTask;
		}

		private void m_numericTextBox_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter)
			{
				decimal dummy;
				// Enter ends the edit by calling BaseForm.Focus. For numeric edits this happens
				// only when the text parses as a decimal in the current culture.
				if (!this._editNumeric || decimal.TryParse(this.m_numericTextBox.Text, out dummy))
					BaseForm.Focus();
			}
		}

		void OnEditBoxGotFocus(object sender, RoutedEventArgs e)
		{
			var txtEdit = sender as TextBox;
			// Selecting all the text on focus lets typing replace the old value.
			txtEdit?.SelectAll();
		}

		private void OnEditBoxLostFocus(object sender, RoutedEventArgs e)
		{
			if (this._editRowIndex < 0)// event during disposing
				return;

			string text = this.m_numericTextBox.Text;
			bool validTextInput = true;
			object value = text;

			// Empty text that was also empty at the start commits null. Emptied text commits the
			// default from StartNumericEdit, which is 0 unless one is given. Text containing the
			// culture's group separator is rejected, for example "1,000" where that separator is a
			// comma. Anything else must parse as a decimal. Rejected input is dropped, and the
			// edit is still closed by StopEdit.
			if (this._editNumeric)
			{
				if (string.IsNullOrEmpty(text) && this.m_numericTextBoxStartedEmpty)
					value = null;
				else
				{
					string groupSep = NumberFormatInfo.CurrentInfo.NumberGroupSeparator;

					if (string.IsNullOrEmpty(text))
						value = this.m_numericDefaultValue;
					else if (text.Contains(groupSep))
					{
						validTextInput = false;
					}
					else
					{
						decimal dec;
						if (decimal.TryParse(text, out dec))
							value = dec;
						else
							validTextInput = false;
					}
				}

			}

			if (validTextInput)
				if (this._legacyEditMode)
				{
					// Tag holds the cell's binding data. An indexer form such as "[3]" is written
					// through the Item[int] indexer at index 3, and any other string is used as a
					// property name. A missing member means nothing is written.
					string binding = (string)this.m_numericTextBox.Tag;
					Type itemType = this._EditedCell.GetType();
					int index;
					if (binding.StartsWith("[") && binding.EndsWith("]") && int.TryParse(binding.Substring(1, binding.Length - 2), out index))
						itemType.GetProperty("Item", new[] { typeof(int) })?.SetValue(this._EditedCell, value, new object[] { index });
					else
						itemType.GetProperty(binding)?.SetValue(this._EditedCell, value, null);
				}
				else
				{
					this.OnEditingFinished(this._editRowIndex, this._editCellIndex, value);
				}
			this.StopEdit();
		}

		private void OnEditingFinished(int editRowIndex, int editCellIndex, object value)
		{
			// Raised only when someone listens and the row's cell template can still be found.
			// Action carries the full cell kind, action bits included.
			var onEditingFinish = this.EditingFinish;
			if (onEditingFinish != null)
			{
				Cell cell = this.FindCellTemplate(editRowIndex, editCellIndex);
				if (cell != null)
				{
					object cellBinding = cell.Binding;
					var args = new EditingFinishEventArgs() { Binding = cellBinding, Cell = editCellIndex, Row = editRowIndex, Action = cell.Kind };
					args.EditValue = value;
					onEditingFinish(this, args);
				}
			}			
		}

		private void StopEdit()
		{
			// -1 in _editRowIndex marks that no edit is open; m_list_ViewChanged and
			// OnEditBoxLostFocus test for it.
			this._editRowIndex = -1;
			this._editCellIndex = -1;
			this._EditedCell = null;

			if (this.m_numericTextBox != null)
				this.m_numericTextBox.Visibility = Visibility.Collapsed;
		}

		#endregion

		#region IFormChild Members

		private bool m_isVisible = true;

		public bool IsVisible
		{
			get
			{
				return this.m_isVisible;
			}
			set
			{
				// The form is notified on every set, even when the value does not change.
				this.m_isVisible = value;
				((BaseForm)this.Form).NotifyChildVisibleChanged(this, value);
			}
		}

		public IForm Form { get; set; }

		FilterGroup _filterGroup;

		public FilterGroup FilterGroup
		{
			get => this._filterGroup;
			set
			{
				// TitleChanged is raised only on an actual change, here and in Caption.
				if (value != this._filterGroup)
				{
					this._filterGroup = value;
					this.OnTitleChanged();
				}
			}
		}

		public event EventHandler TitleChanged;

		void OnTitleChanged()
		{
			this.TitleChanged?.Invoke(this, EventArgs.Empty);
		}

		string _caption;
		public string Caption
		{
			get => this._caption;
			set
			{
				if (value != this._caption)
				{
					this._caption = value;
					this.OnTitleChanged();
				}
			}
		}

		public event EventHandler RowClick;

		void OnRowClick(object sender, EventArgs args)
		{
			// Ignores clicks with no selection and clicks on the LoadingFooter placeholder row.
			if ((this.SelectedIndex >= 0) && (this.m_list.SelectedItem != this.m_list.LoadingFooter))
			{
				var rowClick = this.RowClick;
				if (rowClick != null)
					rowClick(this, args);
			}
		}

		bool OnCellClick(AdvancedListExItem item, int cellIndex)
		{
			// Returns true to cancel row selection. A cell whose kind has action bits raises
			// EditingStart when it has listeners and returns its CancelRowSelect without raising
			// CellClick. Without EditingStart listeners, the click falls through to CellClick. An
			// unknown template or cell index returns false.
			if ((object)item != this.m_list.LoadingFooter)
			{
				int row = this.GetRowIndex(item);
				RowTemplate template = this.m_list.FindItemTemplate(item);
				if (template == null || cellIndex >= template.CellTemplates.Count)
					return false;

				Cell cell = template.CellTemplates[cellIndex];
				ListCellKind kind = cell.Kind & (ListCellKind)CellActionMask;

				if (kind != 0)
				{
					EventHandler<EditingStartEventArgs> onEditingStart = this.EditingStart;
					if (onEditingStart != null)
					{
						var editArgs = new EditingStartEventArgs
						{
							Binding = cell.Binding,
							Cell = cellIndex,
							Row = row,
							Action = kind
						};

						onEditingStart(this, editArgs);
						return editArgs.CancelRowSelect;
					}
				}

				EventHandler<CellClickEventArgs> cellClick = this.CellClick;
				if (cellClick != null)
				{
					var args = new CellClickEventArgs();
					args.Binding = cell.CellSource.Data;
					args.Data = item.Content;
					args.Row = row;
					cellClick(this, args);
					return args.CancelRowSelect;
				}
			}
			return false;
		}

		void OnButtonClick(object sender, EventArgs e)
		{
			var buttonClick = this.ButtonClick;
			if (buttonClick != null)
			{
				Button button = (Button)sender;
				DependencyObject p = button;
				AdvancedListExItem item = null;

				// Walks up the visual tree from the button to its row container. A button outside
				// any row raises nothing.
				while (p != null)
				{
					item = p as AdvancedListExItem;
					if (item != null)
						break;
					p = VisualTreeHelper.GetParent(p);
				}

				if (p != null)
					buttonClick(this, new ListButtonEventArgs() { Name = button.Name, Row = this.GetRowIndex(item) });
			}
		}

		#endregion

		public event EventHandler<ListButtonEventArgs> ButtonClick;

		private int GetRowIndex(AdvancedListExItem item)
		{
			return this.m_list.IndexFromContainer(item);
		}

		Func<object, string> m_getEmptyListText;

		public Func<object, string> GetEmptyListText
		{
			get { return this.m_getEmptyListText; }
			set { this.m_getEmptyListText = value; }
		}

		#region Empty list clicked

		public event EventHandler EmptyListClick;

		protected void OnEmptyListClick()
		{
			var onClick = this.EmptyListClick;
			if (onClick != null)
				onClick(this, EventArgs.Empty);
		}

		#endregion

		#region Diagnostics

		public int LogicalWidth
		{
			get { return (int)this.ActualWidth; }
		}

		public void ResetColors(bool forceNoSeparator)
		{
			// A separator color of 0 means no separator line, as the comment on SetSeparatorColors
			// states.
			this.m_list.SeparatorColor = forceNoSeparator ? new AppColor<SolidColorBrush>(0) : Platform.AppStyle.ListSeparator;
			this._searchBox?.ResetColors(true);
			if (this._emptyListText != null)
				this._emptyListText.Foreground = (SolidColorBrush)Platform.AppStyle.ListForeground;
		}
		#endregion


		public bool IsScrollEnabled
		{
			// Only vertical scrollbar visibility is affected: Auto when enabled, Disabled
			// otherwise.
			get { return ScrollViewer.GetVerticalScrollBarVisibility(this.m_list) != ScrollBarVisibility.Disabled; }
			set { ScrollViewer.SetVerticalScrollBarVisibility(this.m_list, value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled); }
		}

		public static T FindChild<T>(DependencyObject parent)
			where T : DependencyObject
		{
			// Depth-first, checking each child before descending into it. Unlike the other
			// FindChild, the parent itself is never matched.
			int childCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childCount; i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(parent, i);
				if (child is T)
					return (T)child;
				else
				{
					T descendent = FindChild<T>(child);
					if (descendent != null)
						return descendent;
				}
			}
			return null;
		}

		public Func<object, object, bool, IList<ListViewCell>, int> TemplateSelector { get; set; }

		private int TemplateSelectorCallback(object rowData, bool selected, IList<ListViewCell> cells)
		{
			// A custom selector receives this view as its first argument. Without one, selected
			// rows use SelectedTemplateIndex and other rows use TemplateIndex.
			return this.TemplateSelector != null ? this.TemplateSelector(this, rowData, selected, cells) : selected ? this.SelectedTemplateIndex : this.TemplateIndex;
		}

		#region Custom API

		#region IListView Members

		#region Custom API
		public event EventHandler<CellClickEventArgs> CellClick;

		public bool IsVertical
		{
			get { return this.m_list.IsVertical; }
			set { this.m_list.IsVertical = value; }
		}

		public int MaxColumns
		{
			get { return this.m_list.MaxColumns; }
			set { this.m_list.MaxColumns = value; }
		}
		public int MaxRows
		{
			get { return this.m_list.MaxRows; }
			set { this.m_list.MaxRows = value; }
		}
		public bool IsHorizontalScrollEnabled
		{
			get { return this.m_list.IsHorizontalScrollEnabled; }
			set { this.m_list.IsHorizontalScrollEnabled = value; }
		}

		public void UpdateRowTemplate(int rowIndex)
		{
			this.m_list.UpdateItemTemplate(rowIndex, true);
		}

		public int AddListTemplate(string templateName, int width, int height, int backColorArgb, int innerBackColorArgb, int[] margin, int templateIndex, object binding)
		{
			RowTemplate template = new RowTemplate(templateName) { Width = width, Height = height, Background = backColorArgb };
			// margin holds left, top, right and bottom. For example, width 300, height 100 and
			// margin {10, 5, 10, 5} give an inner cell at (10, 5) sized 280 by 90, anchored on all
			// sides.
			var bounds = new Rect(margin[0], margin[1], width - margin[2] - margin[0], height - margin[3] - margin[1]);
			var innerTemplate = new InnerListCell() { Background = innerBackColorArgb, TemplateIndex = templateIndex, ItemSource = binding, Anchor = ListCellAnchor.All, Bounds = bounds };
			template.CellTemplates.Add(innerTemplate);
			this.m_list.Templates.Add(template);
			return this.m_list.Templates.Count - 1;
		}

		public event EventHandler<InnerRowClickEventArgs> InnerRowClick;

		public event EventHandler<EditingStartEventArgs> EditingStart;

		public event EventHandler<EditingFinishEventArgs> EditingFinish;

		/// <summary>
		/// Exposes the list's LongTap event under this name; subscribers are attached directly to
		/// the list.
		/// </summary>
		public event EventHandler MultiSelectChanged
		{
			add { this.m_list.LongTap += value; }
			remove { this.m_list.LongTap -= value; }
		}

		public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;
		private void OnSearchButtonClick(object sender, SearchButtonClickEventArgs args) => SearchButtonClick?.Invoke(sender, args);

		#endregion
		#endregion

		public void OnInnerRowClick(int rowIndex, int innerRowIndex)
		{
			var onInnerClick = this.InnerRowClick;
			if (onInnerClick != null)
				onInnerClick(this, new InnerRowClickEventArgs() { Row = rowIndex, InnerRow = innerRowIndex });
		}

		public void StartTextEdit(int rowIndex, int cellIndex, string value, int maxLength)
		{
			// NOTE maxLength not supported
			this.EditCell(cellIndex, rowIndex, value ?? string.Empty, "{0}", false, false);
		}

		public void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces)
		{
			StartNumericEdit(rowIndex, cellIndex, value, minimum, maximum, decimalPlaces, null);
		}

		/// <summary>
		/// Rows draw one separator line, in topColor; 0 means no separator.
		/// </summary>
		public void SetSeparatorColors(int topColor, int bottomColor)
		{
			this.m_list.SeparatorColor = topColor;
		}

		public void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces, object defaultValue)
		{
			// NOTE minimum and maximum not supported
			string format = "{0:0." + new string('0', decimalPlaces) + "}";
			string strValue = string.Empty;
			this.m_numericDefaultValue = (defaultValue as decimal?) ?? 0;
			if (value.HasValue)
				strValue = string.Format(CultureInfo.CurrentCulture, format, value.Value);


			this.EditCell(cellIndex, rowIndex, strValue, format, true, false);
		}

		public void StartDateTimeEdit(int rowIndex, int cellIndex, DateTime? value, ItemDateTimeParts parts, bool nullable)
		{
			FrameworkElement cellElement = this.GetCellElement(rowIndex, cellIndex);

			if (cellElement != null)
			{
				// Both date and time use a DateTimePicker that commits once when the popup closes.
				// Any other parts value uses a DatePicker that commits on every ValueChanged while
				// it is open. In both cases the picker's own Closed event closes the popup, and
				// nothing happens if the cell element is not realized.
				if (parts == ItemDateTimeParts.Both) //using datetimepicker in popup
				{
					var picker = new DateTimePicker.DateTimePicker()
					{
						VerticalAlignment = VerticalAlignment.Stretch,
						HorizontalAlignment = HorizontalAlignment.Stretch,
						MinWidth = 300
					};
					picker.IsNullable = nullable;
					picker.Value = value;
					var popup = DateTimePicker.PickerPopup.Show(cellElement, picker, 240);

					EventHandler<object> closeHandler = null;
					closeHandler = (a, b) =>
					{
						// The handler removes itself, so the commit happens once per popup.
						popup.Closed -= closeHandler;
						var val = picker.Value;
						this.OnEditingFinished(rowIndex, cellIndex, val);
					};
					popup.Closed += closeHandler;
					picker.Closed += (a, b) =>
					{
						popup.IsOpen = false;
					};
				}
				else
				{
					var picker = new DateTimePicker.DatePicker(null)
					{
						VerticalAlignment = VerticalAlignment.Stretch,
						HorizontalAlignment = HorizontalAlignment.Stretch,
						MinWidth = 300,
					};
					picker.IsNullable = nullable;
					picker.Value = value;
					picker.ValueChanged += (a, b) =>
					{
						var val = picker.Value;
						this.OnEditingFinished(rowIndex, cellIndex, val);
					};

					var popup = DateTimePicker.PickerPopup.Show(cellElement, picker, 240);
					picker.Closed += (a, b) =>
					{
						popup.IsOpen = false;
					};
				}
			}
		}

		public void StartComboEdit(int rowIndex, int cellIndex, object value, IList dataSource, string displayMember, string valueMember)
		{
			Cell cell = this.FindCellTemplate(rowIndex, cellIndex);
			// Only editable cells of realized rows are edited. Each item is shown by its
			// displayMember property, and a null, missing or empty value shows as a single space.
			if (cell == null || !cell.IsEditable)
				return;

			string cancelCaption = Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel");
			string[] items = new string[dataSource.Count];

			for (int i = 0; i < dataSource.Count; i++)
			{
				object item = dataSource[i];
				string itemString = null;

				if (!string.IsNullOrEmpty(displayMember) && item != null)
				{
					PropertyInfo prop = item.GetType().GetProperty(displayMember);
					if (prop != null)
					{
						object propValue = prop.GetValue(item, null);
						if (propValue != null)
							itemString = propValue.ToString();
					}
				}

				if (string.IsNullOrEmpty(itemString))
					itemString = " ";

				items[i] = itemString;
			}

			// The callback receives the chosen item's index. It maps the item through valueMember
			// when that property is given and exists, otherwise it uses the item itself. It then
			// raises EditingFinish and redraws the row.
			this.Form.MessageBox((int z) =>
			{
				object editValue = dataSource[z];
				if (!string.IsNullOrEmpty(valueMember) && editValue != null)
				{
					PropertyInfo prop = editValue.GetType().GetProperty(valueMember);
					if (prop != null)
						editValue = prop.GetValue(editValue, null);
				}

				EventHandler<EditingFinishEventArgs> editFinished = this.EditingFinish;
				if (editFinished != null)
				{
					var args = new EditingFinishEventArgs() { Binding = cell.Binding, Cell = cellIndex, Row = rowIndex, Action = cell.Kind };
					args.EditValue = editValue;
					editFinished(this, args);
				}

				this.UpdateRowTemplate(rowIndex);
			}
			, " ", false, cancelCaption, items);
		}

		private Cell FindCellTemplate(int rowIndex, int cellIndex)
		{
			// Returns null when the row has no realized container, no template, or cellIndex is
			// out of range; the edit starters treat null as a row that is not ready.
			AdvancedListExItem item = this.m_list.ContainerFromIndex(rowIndex) as AdvancedListExItem;

			if (item != null)
			{
				RowTemplate template = this.m_list.FindItemTemplate(item);
				if (template != null)
				{
					List<Cell> cells = template.CellTemplates;
					if (cellIndex >= 0 && cellIndex < cells.Count)
						return cells[cellIndex];
				}
			}
			return null;
		}

		public void UpdateAllTemplates()
		{
			this.m_list.InvalidateLayout();
		}

		public bool ShrinkToFit
		{
			get { return this.m_list.ShrinkToFit; }
			set { this.m_list.ShrinkToFit = value; }
		}
		#endregion

		#endregion

		//converted - controls - AdvListView
		int m_headerTemplateIndex;
		int m_footerTemplateIndex;
		object m_headerData;
		object m_footerData;
		AdvancedListExItem m_footer;
		AdvancedListExItem m_header;

		public int HeaderTemplateIndex
		{
			get
			{
				return this.m_headerTemplateIndex;
			}
			set
			{
				if (this.m_headerTemplateIndex != value)
				{
					this.m_headerTemplateIndex = value;
					this.UpdateHeaderOrFooter(true, this.ActualWidth);
				}
			}
		}

		public int FooterTemplateIndex
		{
			get { return m_footerTemplateIndex; }
			set
			{
				if (m_footerTemplateIndex != value)
				{
					m_footerTemplateIndex = value;
					UpdateHeaderOrFooter(false, ActualWidth);
				}
			}
		}

		public object HeaderData
		{
			get { return m_headerData; }
			set
			{
				m_headerData = value;
				UpdateHeaderOrFooter(true, ActualWidth);
			}
		}

		public object FooterData
		{
			get { return m_footerData; }
			set
			{
				m_footerData = value;
				UpdateHeaderOrFooter(false, ActualWidth);
			}
		}

		void UpdateHeaderOrFooter(bool header, double width)
		{
			RowTemplate template = this.GetHeaderorFooterTemplate(header);
			AdvancedListExItem frameWork = header ? this.m_header : this.m_footer;

			// There are three cases. A template with no element yet adds one, the header in row 0
			// and the footer in row 3. A template whose element already has a ContentTemplate
			// rebuilds it at the given width. No template removes the element. Tag marks the
			// element as header or footer.
			bool addNew = frameWork == null && template != null;
			bool updateExisting = frameWork != null && template != null && frameWork.ContentTemplate != null;
			bool removeOld = frameWork != null && template == null;

			if (addNew)
			{
				int gridRow = 0;
				frameWork = new AdvancedListExItem(this.m_list, this.m_list.OnCellClick);
				if (header)
				{
					this.m_header = frameWork;
					frameWork.Tag = ListViewTags.HeaderFooter.Header;
				}
				else
				{
					this.m_footer = frameWork;
					gridRow = 3;
					frameWork.Tag = ListViewTags.HeaderFooter.Footer;
				}
				Grid.SetRow(frameWork, gridRow);
				this._layoutRoot.Children.Add(frameWork);
			}
			if (updateExisting || addNew)
			{
				frameWork.ContentTemplate = template.GetDataTemplate(width);
				frameWork.Content = header ? m_headerData : m_footerData;
			}
			else if (removeOld)
			{
				this._layoutRoot.Children.Remove(frameWork);
				if (header)
					this.m_header = null;
				else
					this.m_footer = null;
			}
		}

		RowTemplate GetHeaderorFooterTemplate(bool header)
		{
			int index = -1;
			object data = header ? m_headerData : m_footerData;
			// No data means no template, so clearing HeaderData or FooterData removes the element.
			// With a TemplateSelector, the index comes from it (selected false, no cells) and
			// Header/FooterTemplateIndex is ignored.
			if (data != null)
			{

				if (this.TemplateSelector != null)
				{
					index = this.TemplateSelector(this, data, false, null);
				}
				else
				{
					index = header ? this.HeaderTemplateIndex : this.FooterTemplateIndex;
				}
			}			

			return this.GetRowTemplate(index);
		}


		#region AdvList
		internal RowTemplate GetRowTemplate(int index)
		{
			// Out-of-range indices, -1 included, give null.
			if (index < 0 || index >= m_list.Templates.Count)
				return null;
			return m_list.Templates[index];
		}
		#endregion

		public void StartCustomEdit(int rowIndex, int cellIndex, object value, int maxValue, ICustomEditor customEditor)
		{
			// Each call attaches a new OnSave handler that reports the editor's Text through
			// EditingFinish for this row and cell.
			customEditor.OnSave += (object sender, EventArgs e) =>
			{
				ICustomEditor editor = (ICustomEditor)sender;
				OnEditingFinished(rowIndex, cellIndex, editor.Text);
			};
			customEditor.ShowModal(this.Form);
		}

		//converted - controls - AdvListView

		List<IListSearchButton> _searchButtons;

		public List<IListSearchButton> SearchButtons
		{
			get { return this._searchButtons; }
			set
			{
				// Stored for a search box created later and forwarded to an existing one.
				this._searchButtons = value;

				if (this._searchBox != null)
					this._searchBox.SearchButtons = value;
			}
		}

		public string IconName { get; set; }

		public bool HideIcon { get; set; } = false;

		public string TabLabel
		{
			get { return BaseForm.GetLabel(this); }
			// Keeps the current name and replaces only the label.
			set { BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value); }
		}
	}
}

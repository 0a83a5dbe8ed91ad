/*
 * Wraps an inner UIAdvancedList in a Windows Forms user control and exposes it through the filter,
 * list, form-tab and theme view interfaces. Callers build row templates with AddTemplate or
 * AddListTemplate, fill them with AddCell, then assign DataSource. Each row's template is then
 * chosen through TemplateSelectorCallback. Clicks, long presses, keys and search-panel changes on
 * the inner list are raised again as this view's events, with the view as sender. In-place editing
 * puts a text or numeric editor over a label cell and ends on Return, on focus loss or at the end
 * of a touch scroll, reporting through EditingFinish. Date, combo and custom edits report the same
 * way from their popups, and optional header and footer rows are docked wrappers rebuilt from a
 * template whenever their data is set.
 */
namespace Renvaren.UI.WindowsMobile
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using System.Collections;
	using System.Collections.Generic;
	using UIElements;
	using Renvaren.UIElements;
	using Renvaren.Controls.AdvancedList;
	using System.Reflection;
	using System.ComponentModel;



	public class ListView : UserControl, IInternalFilterView, IListSearchButtons, IFormKeyEvents, IFilterListView, IListView, IView, IFilterView, IFormTabView, IThemeable, Renvaren.UI.DalveRo.IWSListView
	{
		/// <summary>
		/// Initial control width in 96-dpi units, used by InitializeComponent together with a
		/// height of 163.
		/// </summary>
		private const int DefaultListWidth = 320;
		/// <summary>
		/// The top four bits of a ListCellKind carry the edit action. AddCell strips them to choose
		/// the cell type but stores the full value on the cell, and header or footer clicks forward
		/// only these bits.
		/// </summary>
		private const ListCellKind EditActionMask = (ListCellKind)0xF000;

		/// <summary>
		/// Last value accepted by IsFilterVisible. It stays unchanged while AlwaysShowFilter is
		/// set.
		/// </summary>
		private bool m_isFilterVisible;
		/// <summary>
		/// internal use only - always display filter control, even if IsFilterVisible == false
		/// </summary>
		internal bool AlwaysShowFilter;

		/// <summary>
		/// Index of the child cell in every template whose SelectedText mirrors the filter text; a
		/// negative value turns this off. As an auto-property it starts at 0, so cell 0 of each
		/// template is updated unless a negative value is assigned.
		/// </summary>
		public int FilterCellIndex
		{
			get; set;
		}
		public FilterGroup FilterGroup
		{
			get { return m_uiList.SearchPanel.FilterGroup; }
			set { m_uiList.SearchPanel.FilterGroup = value; }
		}
		public string FilterText { get { return m_uiList.SearchPanel.Text; } }		


		/// <summary>
		/// UpdateFilterCell runs here as well as from OnFilterChanged, so template cells follow the
		/// new text whichever value raiseChangeEvent has.
		/// </summary>
		public void SetFilterText(string text, bool raiseChangeEvent)
		{
			m_uiList.SearchPanel.SetText(text, raiseChangeEvent);
			UpdateFilterCell();
		}

		/// <summary>
		/// Raises FilterChanged as the search panel would, then refreshes the filter cells through
		/// OnFilterChanged.
		/// </summary>
		public void RaiseFilterChanged(FilterChangeKind changeKind)
		{
			OnFilterChanged(this, new FilterChangedEventArgs(changeKind));
		}

		public string EmptyFilterText
		{
			get{ return m_uiList.SearchPanel.PlaceHolderText; }
			set{ m_uiList.SearchPanel.PlaceHolderText = value; }
		}

		/// <summary>
		/// While AlwaysShowFilter is true the setter does nothing at all. Otherwise the chained
		/// assignment stores the value and pushes it to the inner list in one step.
		/// </summary>
		public bool IsFilterVisible
		{
			get { return m_isFilterVisible; }
			set
			{
				if( !AlwaysShowFilter )
					m_isFilterVisible = m_uiList.FilterVisible = value;
			}
		}

		public event System.EventHandler<FilterChangedEventArgs> FilterChanged;

		/// <summary>
		/// Subscribed to the search panel's FilterChanged in the constructor. It raises the event
		/// again with this view as sender, then copies the filter text into the template cells.
		/// </summary>
		public void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			if ( FilterChanged != null )
				FilterChanged( this, args );
			UpdateFilterCell();
		}

		/// <summary>
		/// Does nothing when FilterCellIndex is negative or no template exists yet; otherwise it
		/// visits every template.
		/// </summary>
		void UpdateFilterCell()
		{
			if(FilterCellIndex >= 0 && m_uiList.Templates.Count > 0)
			{
				for(int i = 0; i < m_uiList.Templates.Count; i++)
				{
					SetCellSelectedText(i);
				}
			}
		}

		/// <summary>
		/// Skips templates with too few cells and cells that are not UILabelCell. For example, with
		/// FilterCellIndex 2 a template holding two cells is left untouched.
		/// </summary>
		void SetCellSelectedText(int templateIndex)
		{
			UIElement.UIElementCollection cells = m_uiList.Templates[templateIndex].Children;			
			if(FilterCellIndex < cells.Count)
			{
				UILabelCell cell = cells[FilterCellIndex] as UILabelCell;
				if(cell != null)
					cell.SelectedText = FilterText;
			}
		}

		/// <summary>
		/// Converts the pixel width to 96-dpi units and rounds down. For example, a width of 480 at
		/// ScreenDpi 192 gives 240.
		/// </summary>
		public int LogicalWidth
		{
			get { return (int)Math.Floor(this.Width * 96f / BaseForm.ScreenDpi); }
		}

		/// <summary>
		/// InitializeComponent has to run first, because it creates m_uiList, whose search panel is
		/// subscribed next.
		/// </summary>
		public ListView()
		{
			InitializeComponent();
			m_uiList.SearchPanel.FilterChanged += OnFilterChanged;
		}

		/// <summary>
		/// The inner list. It is created in InitializeComponent, and nearly every member of this
		/// view delegates to it.
		/// </summary>
		UIAdvancedList m_uiList;
		internal UIAdvancedList AdvancedList { get { return m_uiList; } }

		public object LoadingIndicator
		{
			get
			{
				return m_uiList.ListView.LoadingIndicator;
			}
		}

		/// <summary>
		/// Hooks every inner-list event to a handler of this view and routes the list's template
		/// choice through TemplateSelectorCallback, then docks the list to fill the control at a
		/// 96-dpi design scale.
		/// </summary>
		private void InitializeComponent()
		{
			this.BackColor = System.Drawing.Color.FromArgb( 0x33, 0x33, 0x33 );

			m_uiList = new UIAdvancedList();

			this.SuspendLayout();
			// 
			// m_list
			// 
			m_uiList.Dock = DockStyle.Fill;
			m_uiList.ListClick += new System.EventHandler(OnListClick);
			m_uiList.RowClick += OnRowClick;
			m_uiList.LongClick += OnLongClick;
			m_uiList.InnerRowClick += new EventHandler<InnerRowClickEventArgs>(OnInnerRowClick);
			m_uiList.ButtonClick += new System.EventHandler<ListButtonEventArgs>(OnListButtonClick);
			m_uiList.ListKeyDown += OnListKeyDown;
			m_uiList.TemplateSelector = TemplateSelectorCallback;
			// 
			// ListFrame
			// 
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoScaleDimensions = new System.Drawing.SizeF( 96F, 96F );
			this.Controls.Add( m_uiList );		
			this.Size = new System.Drawing.Size( DefaultListWidth, 163);
			this.Name = "AbstractListFrame";
			this.ResumeLayout( false );
		}

		public Func<object, string> GetEmptyListText { get { return m_uiList.GetEmptyListText; } set { m_uiList.GetEmptyListText = value; } }
		/// <summary>
		/// Raised only from OnListClick, and only while the list holds no data objects.
		/// </summary>
		public event System.EventHandler EmptyListClick;

		/// <summary>
		/// Handlers are attached straight to the inner list, so they receive whatever sender the
		/// inner list supplies rather than this view.
		/// </summary>
		public event EventHandler MoreDataNeeded
		{
			add { m_uiList.MoreDataNeeded += value; }
			remove { m_uiList.MoreDataNeeded -= value; }
		}

		public Action<bool> HorizontalSwipeGesture
		{
			get { return m_uiList.HorizontalSwipeGesture; }
			set { m_uiList.HorizontalSwipeGesture = value; } 
		}


		/// <summary>
		/// When the list holds one or more data objects the click is ignored here.
		/// </summary>
		void OnListClick(object sender, System.EventArgs e)
		{
			if (m_uiList.DataObjectCount <= 0)
			{
				if (EmptyListClick != null)
					EmptyListClick(this, System.EventArgs.Empty);
			}
		}

		public event EventHandler RowClick;
		public event EventHandler<InnerRowClickEventArgs> InnerRowClick;

		public event System.EventHandler<ListButtonEventArgs> ButtonClick;
		static ListButtonEventArgs ListButtonEventArgs = new ListButtonEventArgs();
		void OnListButtonClick(object sender, CellEventArgs e)
		{
			if (ButtonClick != null)
			{
				ListButtonEventArgs.Row = e.RowIndex;
				ListButtonEventArgs.Name = e.Cell.Name;
				ButtonClick(this, ListButtonEventArgs);
			}
		}

		/// <summary>
		/// This overload is the one bound in InitializeComponent. It passes the inner list's
		/// arguments on unchanged, with this view as sender.
		/// </summary>
		void OnListButtonClick(object sender, ListButtonEventArgs e)
		{
			if (ButtonClick != null)
			{
				ButtonClick(this, e);
			}
		}

		/// <summary>
		/// With the Control key held, a row click is reported as MultiSelectChanged instead of
		/// RowClick. With no RowClick subscriber nothing happens, and otherwise the list repaints
		/// any pending area before the handlers run.
		/// </summary>
		protected virtual void OnRowClick(object sender, EventArgs e)
		{
			if ((Control.ModifierKeys & Keys.Control) != 0)
			{
				OnMultiSelectChanged();
			}
			else
				if (RowClick != null)
				{
					m_uiList.Update();
					RowClick(this, EventArgs.Empty);
				}
		}

		/// <summary>
		/// A long press is reported the same way as a Ctrl+click.
		/// </summary>
		void OnLongClick(object sender, EventArgs e)
		{
			OnMultiSelectChanged();
		}

		void OnInnerRowClick(object sender, InnerRowClickEventArgs e)
		{
			if (InnerRowClick != null)
				InnerRowClick(this, e);
		}

		public int SelectedIndex
		{
			get { return m_uiList.SelectedIndex; }
			set { m_uiList.SelectedIndex = value; }
		}

		public object GetItemValue(int index)
		{
			return m_uiList.GetObject( index );
		}

		/// <summary>
		/// Returns the new template's index, which is the template count before the add. A
		/// non-negative cloneIndex copies that template; otherwise a new one gets the separator
		/// color (the theme color while m_separatorColor is -1) and the horizontal scroll flag. A
		/// backColorArgb of 0 selects the theme list background.
		/// </summary>
		public int AddTemplate( string templateName, int cloneIndex, int width, int height, int backColorArgb )
		{
			Color separatorColor = (m_separatorColor != -1 ? Color.FromArgb(m_separatorColor) : (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSeparator);
			UIRowTemplate template;
			if (cloneIndex >= 0)
				template = m_uiList.Templates[cloneIndex].Clone();
			else
				template = new UIRowTemplate(width, height) { SeparatorColor = separatorColor, IsHorizontalScrollEnabled = m_isHorizontalScrollEnabled };
			template.Name = templateName;
			if (backColorArgb == 0)
				template.BackColor = (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListBackground;
			else
				template.BackColor = Color.FromArgb(backColorArgb);
			int rowIndex = m_uiList.Templates.Count;
			m_uiList.Templates.Add( template );
			// The first template's back color also becomes the list background, so empty space
			// matches the rows.
			if ( rowIndex == 0 )
			{
				m_uiList.BackColor = template.BackColor;
			}
			return rowIndex;
		}

		/// <summary>
		/// Adds a template whose rows hold an inner list. margin needs at least four entries, used
		/// as the left, top, right and bottom offsets of that list, which is anchored to the bottom
		/// right. A 0 color selects the theme background, and unlike AddTemplate this never changes
		/// the list background.
		/// </summary>
		public int AddListTemplate(string templateName, int width, int height, int backColorArgb, int innerListBackColor, int[] margin, int templateIndex, object binding)
		{
			Color separatorColor = (m_separatorColor != -1 ? Color.FromArgb(m_separatorColor) : (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSeparator);
			UIListRowTemplate template;
			template = new UIListRowTemplate(width, height) {SeparatorColor = separatorColor };
			template.Name = templateName;
			if (backColorArgb == 0)
				template.BackColor = (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListBackground;
			else
				template.BackColor = Color.FromArgb(backColorArgb);
			if (innerListBackColor == 0)
				template.ListBackColor = (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListBackground;
			else
				template.ListBackColor = Color.FromArgb(innerListBackColor);

			template.ListLayout = new Renvaren.UIElements.ElementLayout(Renvaren.UIElements.HAlignment.Right, Renvaren.UIElements.VAlignment.Bottom, margin[0], margin[1], margin[2], margin[3], 0, 0);
			template.TemplateIndex = templateIndex;
			template.DataBind(binding);

			int rowIndex = m_uiList.Templates.Count;
			m_uiList.Templates.Add( template );
			return rowIndex;
		}

		/// <summary>
		/// Indices returned by earlier AddTemplate calls no longer refer to anything. Header and
		/// footer wrappers keep their templates until UpdateHeaderOrFooter runs again.
		/// </summary>
		public void ClearTemplates()
		{
			m_uiList.Templates.Clear();
		}

		/// <summary>
		/// Called with the view, the row data, the selected flag and the cells, and returns a
		/// template index. GetHeaderorFooterTemplate also calls it, with selected false and cells
		/// null.
		/// </summary>
		public Func<object, object, bool, IList<ListViewCell>, int> TemplateSelector { get; set;}

		/// <summary>
		/// Without a custom selector, selected rows use SelectedTemplateIndex and all others use
		/// TemplateIndex. In vertical scrolling the chosen template is given the list's width to
		/// render at. The index is not range-checked here.
		/// </summary>
		int TemplateSelectorCallback(object rowData, bool selected, IList<ListViewCell> cells )
		{
			int templateIndex = TemplateSelector != null ? TemplateSelector(this, rowData, selected, cells) : selected ? SelectedTemplateIndex : TemplateIndex;
			if (IsVertical)
				m_uiList.Templates[templateIndex].SetRenderWidth(m_uiList.Width);
			return templateIndex;
		}

		/// <summary>
		/// isEditable keeps the full kind including the edit bits, while the masked kind picks
		/// Label, Image or Button; any other kind throws. For example, Label combined with any bit
		/// of 0xF000 builds a label cell whose Kind still carries those bits.
		/// </summary>
		public int AddCell(int templateIndex, ListCellKind kind, string name, bool constant, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style)
		{
			var isEditable = kind;
			kind &= ~EditActionMask;
			IUICell cell = null;
			if (kind == ListCellKind.Label)
			{
				cell = new UILabelCell();
			}
			else if (kind == ListCellKind.Image)
			{
				// ImageFit values are mapped to ImageSizeMode, and Normal stays in place when
				// there is no style or another fit is given. Only a positive corner radius is
				// used.
				ImageSizeMode mode = ImageSizeMode.Normal;
				int cornerRadius = 0;
				if (style != null)
				{
					if (style.ImageFit == ImageFit.UniformFill)
						mode = ImageSizeMode.UniformFill;
					else if (style.ImageFit == ImageFit.UniformToFill)
						mode = ImageSizeMode.UniformToFill;
					else if (style.ImageFit == ImageFit.AdjustToBounds)
						mode = ImageSizeMode.AdjustToBounds;
					if (style.CornerRadius > 0)
						cornerRadius = style.CornerRadius;
				}
				cell = new UIImageCell() { ImageSizeMode = mode, ForeColor = Color.FromArgb(0x00000000), RoundedCornerRadius = cornerRadius };
			}
			else if (kind == ListCellKind.Button)
			{
				// The button's text comes from data, which must be a string, and is bound as
				// constant. The cell is drawn flat and transparent in the theme's selected
				// foreground color.
				var button = new UIButtonCell();
				button.Font = BaseForm.CreateFont(8, System.Drawing.FontStyle.Bold);
				button.DataBind((string)data, true);
				button.ForeColor = (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSelForeground;
				button.BackColor = Color.Transparent;
				button.NormalBackground.MakeNULL();
				button.BorderColor = Color.Transparent;
				button.BorderThickness = 0;
				button.PressedText.ForeColor = (Color)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSelForeground;
				button.PressedBackground.MakeNULL();
				button.FocusedBackground.MakeNULL();
				button.TextAlignment = Renvaren.Drawing.Alignment.MiddleCenter;
				button.ImageAlignment = Renvaren.Drawing.Alignment.MiddleLeft;
				button.TextImageRelation = Renvaren.UIElements.TextImageRelation.Overlay;
				button.Padding = new Thickness(2);

				// A name with ';' after its first character loads the shared "Action" image from
				// the "Cmd" group; any other name is looked up under "Buttons". For example,
				// "Save;x" uses Cmd/Action, while ";x" uses Buttons/";x".
				var modImg = "Buttons";
				var imgName = name;
				if (imgName.IndexOf(';') > 0)
				{
					imgName = "Action";
					modImg = "Cmd";
				}

				var image = BaseForm.ImageProvider.GetImage(modImg, imgName, (int)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSelForeground);
				// When an image is found, the left padding grows by 10 and the text shifts 20 to
				// the right, so the text clears the image.
				if (image != null)
				{
					button.Image = image;
					button.Padding = new Thickness(button.Padding.Left + 10, button.Padding.Top, button.Padding.Right, button.Padding.Bottom);
					button.TextPadding = new Thickness(20, 0, 0, 0);
				}
				cell = button;
			}
			else
			{
				throw new InvalidOperationException("Unknown cell type kind: " + kind.ToString());
			}

			if (style != null)
				cell.AssignStyle(style);
			
			cell.Kind = isEditable;
			// -1 appends the cell after the template's existing children.
			return AddCell(cell, templateIndex, -1, name, constant, data, bounds, anchor);
		}

		/// <summary>
		/// Returns -1 for a null cell and otherwise the index the cell was inserted at; -1 as
		/// cellIndex means append. data is cast to string, and bounds holds x, y, width and height
		/// in template design coordinates.
		/// </summary>
		int AddCell(IUICell cell, int templateIndex, int cellIndex, string name, bool constant, object data, int[] bounds, ListCellAnchor anchor )
		{
			if ( cell == null ) 
				return -1;

			UIRowTemplate template = m_uiList.Templates[ templateIndex ];

			string text = (string)data;
			cell.DataBind (text, constant);
			cell.Name = name;

			Rectangle r = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);

			// normalize alignment
			VAlignment vertAlignment = (VAlignment)((int)anchor & 3);
			// Bits 0-1 of anchor give the vertical alignment and bits 2-3 the horizontal one. For
			// example, anchor 6 yields vertical value 2 and horizontal value 1, and Middle is
			// folded into Top or Left.
			if (vertAlignment == VAlignment.Middle) vertAlignment = VAlignment.Top;
			HAlignment horzAlignment = (HAlignment)(((int)anchor & 12) >> 2);
			if (horzAlignment == HAlignment.Middle) horzAlignment = HAlignment.Left;

			// add cell to template
			UIElement.UIElementCollection cells = template.Children;
			if ( cellIndex < 0 ) cellIndex = cells.Count;
			cells.Insert( cellIndex, ( UIElement ) cell );

			// The right and bottom gaps are measured from the template size. For example, bounds
			// {10, 5, 100, 20} in a template 320 wide give a left offset of 10 and a right gap of
			// 210.
			cell.DesignBounds = r;
			cell.Layout = new Renvaren.UIElements.ElementLayout( horzAlignment, vertAlignment,
				r.Left, r.Top, template.Width - r.Right, template.Height - r.Bottom, r.Width, r.Height );
			return cellIndex;
		}

		public int TemplateIndex
		{
			get { return m_uiList.TemplateIndex; }
			set { m_uiList.TemplateIndex = value; }
		}

		public int SelectedTemplateIndex
		{
			get { return m_uiList.SelectedTemplateIndex; }
			set { m_uiList.SelectedTemplateIndex = value; }
		}

		/// <summary>
		/// The value must be IEnumerable or the cast throws. Assigning null clears the connector
		/// without reloading.
		/// </summary>
		public object DataSource
		{
			get { return m_uiList.ObjectConnector; }
			set
			{
				m_uiList.ObjectConnector = (IEnumerable)value;
				if (value != null)
					m_uiList.ReloadData();
			}
		}

		public void EditCell( int cellIndex, int rowIndex, string format, bool numeric )
		{
		}

		bool m_isVisible = true;

		/// <summary>
		/// Sets Visible as well and tells BaseForm that a child's visibility changed.
		/// </summary>
		public bool IsVisible
		{
			get { return m_isVisible; }
			set { this.Visible = m_isVisible = value; BaseForm.NotifyChildVisibleChanged(this); }
		}

		IForm m_form;

		/// <summary>
		/// Resolved through BaseForm.GetForm on first read and cached. A null result is looked up
		/// again on the next read, and the setter replaces the cached form.
		/// </summary>
		public IForm Form
		{
			get { return m_form ?? (m_form = BaseForm.GetForm(this)); }
			set { m_form = value; }
		}

		public event System.EventHandler CaptionChanged;

		string m_caption;
		/// <summary>
		/// CaptionChanged fires only when the text really changes.
		/// </summary>
		public string Caption
		{
			get { return m_caption; }
			set
			{
				if (m_caption != value)
				{
					m_caption = value;
					if (CaptionChanged != null)
						CaptionChanged(this, System.EventArgs.Empty);
				}
			}
		}

		public IFilterView View { get { return this; } }

		/// <summary>
		/// -1 means the theme separator color is read each time a template is created; 0 means no
		/// separator. Only templates created after a change pick up the new value.
		/// </summary>
		int m_separatorColor = -1;

		/// <summary>
		/// Stores 0 for no separator, or the theme color as it is at the time of the call. After
		/// this the -1 state is never restored.
		/// </summary>
		public void ResetColors(bool forceNoSeparator)
		{
			m_separatorColor = forceNoSeparator ? 0 : (int)Renvaren.UI.WindowsMobile.Platform.AppStyle.ListSeparator;
			m_uiList.SearchPanel.ResetColors();
		}

		/// <summary>
		/// Rows draw one separator line, in topColor; 0 means no separator. The bottom color has no
		/// line of its own here.
		/// </summary>
		public void SetSeparatorColors(int topColor, int bottomColor)
		{
			m_separatorColor = topColor;
		}

		public void SetListBackgroundColor( Color col )
		{
			m_uiList.BackColor = col;
		}

		/// <summary>
		/// A theme change only updates the stored separator color and the search panel; templates
		/// already built keep their colors.
		/// </summary>
		void IThemeable.OnThemeChanged()
		{
			ResetColors(false);
		}

		public bool IsScrollEnabled
		{
			get
			{
				return m_uiList.TouchScrolling;
			}
			set
			{
				// The assigned value switches touch scrolling on or off.
				m_uiList.TouchScrolling = value;
			}
		}

		public event System.EventHandler<EditChangedEventArgs> EditChanged;

		public void OnEditableCellValueChanged(int rowIndex, object cellData, object binding)
		{
			if (EditChanged != null)
				EditChanged(this, new EditChangedEventArgs() { Binding = binding, Data = cellData, Row = rowIndex});
		}

		public event EventHandler<StartingEditEventArgs> StartingEdit;

		/// <summary>
		/// Returns the Cancel flag left by the handlers, or false when no one subscribes.
		/// </summary>
		public bool OnEditableCellStartingEdit(int rowIndex, object cellData, object binding)
		{
			if (StartingEdit != null)
			{
				var args = new StartingEditEventArgs() { Binding = binding, Data = cellData, Row = rowIndex};
				StartingEdit(this, args);
				return args.Cancel;
			}
			return false;
		}

		public event System.EventHandler<CellClickEventArgs> CellClick;

		/// <summary>
		/// A non-Label action goes to EditingStart if anyone subscribes; otherwise, or for Label,
		/// CellClick is raised. The return value is the handlers' CancelRowSelect flag. Header and
		/// footer clicks arrive with row -1 or -2.
		/// </summary>
		public bool OnCellClick(int rowIndex, int cellIndex, object cellData, object binding, ListCellKind cellAction)
		{
			if (cellAction != ListCellKind.Label && EditingStart != null)
			{
				var args = new EditingStartEventArgs() { Binding = binding, Cell = cellIndex, Row = rowIndex, Action = cellAction };
				EditingStart(this, args);
				return args.CancelRowSelect;
			}
			else if (CellClick != null)
			{
				var args = new CellClickEventArgs() { Binding = binding, Data = cellData, Row = rowIndex, Cell = cellIndex};
				CellClick(this, args);
				return args.CancelRowSelect;
			}
			return false;
		}

		public bool IsVertical
		{
			get { return m_uiList.ScrollOrientation == System.Windows.Forms.Orientation.Vertical; }
			set { m_uiList.ScrollOrientation = value ? System.Windows.Forms.Orientation.Vertical : System.Windows.Forms.Orientation.Horizontal; }
		}

		/// <summary>
		/// Only repaints the row; the template is chosen again when the row is drawn.
		/// </summary>
		public void UpdateRowTemplate(int rowIndex)
		{
			m_uiList.Invalidate(rowIndex);
		}

		public int MaxColumns
		{
			get { return m_uiList.MaxColumns; }
			set { m_uiList.MaxColumns = value; }
		}

		public int MaxRows
		{
			get { return m_uiList.MaxRows; }
			set { m_uiList.MaxRows = value; }
		}

		public bool ShrinkToFit { get; set; }

		/// <summary>
		/// Besides the inner list, AddTemplate copies this flag into each template it creates
		/// without cloning.
		/// </summary>
		bool m_isHorizontalScrollEnabled = false;
		public bool IsHorizontalScrollEnabled
		{
			get { return m_isHorizontalScrollEnabled; }
			set
			{
				if (m_isHorizontalScrollEnabled != value)
				{
					m_isHorizontalScrollEnabled = value;
					m_uiList.IsHorizontalScrollEnabled = value;
				}
			}
		}

		/// <summary>
		/// Cell whose editor is currently shown, or null when no in-place edit is running.
		/// OnEditingFinished and OnListTouchScroll both check it first.
		/// </summary>
		UILabelCell m_editedCell;
		/// <summary>
		/// True when a numeric edit began without a value, so that empty text on commit reports
		/// null.
		/// </summary>
		bool m_startedEmpty = false;
		object m_numericDefaultValue;

		public event System.EventHandler<EditingStartEventArgs> EditingStart;
		public event System.EventHandler<EditingFinishEventArgs> EditingFinish;

		/// <summary>
		/// Works only on editable label cells. A UITextBox already on the cell is reused; any other
		/// editor is detached and replaced. Return commits through the same key handler as the
		/// numeric editor, and a null value shows as empty text.
		/// </summary>
		public void StartTextEdit(int rowIndex, int cellIndex, string value, int maxLength)
		{
			var row = m_uiList.GetTemplate(rowIndex);
			var editorCell = row.Children[cellIndex] as UILabelCell;
			if (editorCell != null && editorCell.IsEditable)
			{
				var editor = editorCell.Editor as UITextBox;
				if (editor == null)
				{
					OnEditorDestroyed(editorCell.Editor);
					editorCell.Editor = editor = new UITextBox { MaxLength = maxLength };
					editor.TextAlignment = editorCell.TextAlignment;
					editor.Font = editorCell.Font;
					editor.KeyUp += NumericEditorOnKeyUp;
					OnEditorCreated(editor);
				}

				editor.Text = value == null ? string.Empty : value;
				ShowEditor(editorCell, rowIndex, 4, 2);
			}
		}

		/// <summary>
		/// Same as the longer overload with no default value, so a cleared field commits 0.
		/// </summary>
		public void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces)
		{
			StartNumericEdit(rowIndex, cellIndex, value, minimum, maximum, decimalPlaces, null);
		}

		/// <summary>
		/// Only a boxed decimal is kept as the default for a cleared field; anything else becomes
		/// 0. For example, a boxed int 5 gives 0. A null value shows empty text and is stored as 0
		/// in the editor.
		/// </summary>
		public void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces, object defaultValue)
		{
			m_numericDefaultValue = (defaultValue as decimal?).GetValueOrDefault();
			var row = m_uiList.GetTemplate(rowIndex);
			var editorCell = row.Children[cellIndex] as UILabelCell;
			if (editorCell != null && editorCell.IsEditable)
			{
				var editor = editorCell.Editor as UINumericUpDown;
				if (editor == null)
				{
					OnEditorDestroyed(editorCell.Editor);
					editorCell.Editor = editor = new UINumericUpDown() { Minimum = minimum, Maximum = maximum, DecimalPlaces = decimalPlaces, UpDownAlign = UpDownAlignment.RightLeft, AllowNoneValue = true, NoneText = string.Empty };
					editor.TextAlignment = editorCell.TextAlignment;
					editor.FormatString = editorCell.TextFormat == null ? string.Empty : editorCell.TextFormat;
					editor.Font = editorCell.Font;
					editor.KeyUp += NumericEditorOnKeyUp;
					OnEditorCreated(editor);
				}

				if (value.HasValue)
				{
					m_startedEmpty = false;
					editor.NoneValue = false;
				}
				else
				{
					m_startedEmpty = true;
					editor.NoneValue = true;
				}
				editor.Value = value.GetValueOrDefault();
				ShowEditor(editorCell, rowIndex);
			}
		}

		/// <summary>
		/// Return commits the edit. If committing throws, the exception is discarded and e.Handled
		/// stays false.
		/// </summary>
		void NumericEditorOnKeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				try
				{
					OnEditingFinished(true);
					e.Handled = true;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// With setValue false the editor is hidden without raising EditingFinish. The numeric
		/// value is null if the edit started empty and ends empty, the stored default if the editor
		/// is otherwise in its none state, and Value in every other case. Refocusing the list can
		/// raise LostFocus again, but by then m_editedCell is null, so the second call returns at
		/// once.
		/// </summary>
		void OnEditingFinished(bool setValue)
		{
			if (m_editedCell == null)
				return;

			var editor = m_editedCell.Editor;
			if (editor != null && editor.Visible)
			{
				if (setValue && EditingFinish != null)
				{
					var args = new EditingFinishEventArgs()
					{
						Binding = m_editedCell.DataMember,
						Cell = -1,
						Row = m_uiList.FocusedRow,
						Action = m_editedCell.Kind,
					};
					var nud = editor as UINumericUpDown;
					var tb = editor as UITextBox;
					if (nud != null)
					{
						if (String.IsNullOrEmpty(nud.Text) && m_startedEmpty)
							args.EditValue = null;
						else if (nud.NoneValue)
						{
							args.EditValue = m_numericDefaultValue;
						}
						else
						{
							args.EditValue = nud.Value;
						}
					}
					else if (tb != null)
						args.EditValue = tb.Text;
					EditingFinish.Invoke(this, args);
				}
				editor.Visible = false;
				m_uiList.FocusedRow = -1;
				m_editedCell = null;
				var ls = m_uiList.ListView;
				if (ls != null)
				{
					ls.Focus();
					m_uiList.Invalidate();
				}
			}
		}

		/// <summary>
		/// The new editor starts hidden and is added to the panel holding the list view, so it can
		/// overlay rows. Removing the TouchScroll handler before adding it keeps a single
		/// subscription.
		/// </summary>
		void OnEditorCreated(UIControl editor)
		{
			editor.Visible = false;
			editor.BorderThickness = 0;
			editor.FocusedBackground.BorderThickness = 1;
			editor.LostFocus += OnEditorLostFocus;
			((UIPanel)m_uiList.ListView.Parent).Children.Add(editor);
			m_uiList.ListView.TouchScroll -= OnListTouchScroll;
			m_uiList.ListView.TouchScroll += OnListTouchScroll;
		}

		/// <summary>
		/// Detaches a cell's previous editor of another type. Both callers create a new editor
		/// right after, and its OnEditorCreated adds the TouchScroll handler back.
		/// </summary>
		void OnEditorDestroyed(UIControl editor)
		{
			if (editor != null)
			{
				editor.LostFocus -= OnEditorLostFocus;
				((UIPanel)m_uiList.ListView.Parent).Children.Remove(editor);
				m_uiList.ListView.TouchScroll -= OnListTouchScroll;
			}
		}

		/// <summary>
		/// Row bounds come in content coordinates; subtracting the scroll position turns them into
		/// viewport coordinates before the cell layout is applied.
		/// </summary>
		Rectangle GetCellBounds(UILabelCell cell, int rowIndex)
		{
			var r = m_uiList.ListView.GetCellBounds(rowIndex);
			var scroll = m_uiList.ListView.ScrollPosition;
			r.Offset(-scroll.X, -scroll.Y);
			return cell.Layout.GetBounds(r);
		}

		/// <summary>
		/// The row is scrolled into view before its bounds are measured. FocusedRow set here is the
		/// Row that OnEditingFinished reports later.
		/// </summary>
		void ShowEditor(UILabelCell cell, int rowIndex, int dx = 0, int dy = 0)
		{
			m_uiList.ListView.EnsureVisible(rowIndex, 0);
			m_uiList.FocusedRow = rowIndex;
			m_editedCell = cell;
			var editor = cell.Editor;
			var r = GetCellBounds(cell, rowIndex);
			editor.Bounds = r;
			editor.Visible = true;
			editor.BringToFront();
			editor.Focus();
		}

		/// <summary>
		/// When a scroll ends, the edit is dropped without committing. During vertical movement the
		/// editor shifts by the scroll delta; for example, going from Y 100 to 130 moves it up by
		/// 30.
		/// </summary>
		void OnListTouchScroll(object sender, UIScrollEventArgs e)
		{
			if (m_editedCell == null)
				return;
			var editor = m_editedCell.Editor;
			if (editor != null && editor.Visible)
			{
				if (e.Type == ScrollType.ScrollEnd)
				{
					OnEditingFinished(false);
				}
				else if (e.Type != ScrollType.ScrollHorizontal)
				{
					// moved
					var dy = e.NewScrollPosition.Y - e.OldScrollPosition.Y;
					if (dy != 0)
					{
						var r = editor.Bounds;
						r.Offset(0, -dy);
						editor.Bounds = r;
					}
				}
			}
		}

		void OnEditorLostFocus(object sender, EventArgs e)
		{
			OnEditingFinished(true);
		}

		/// <summary>
		/// Each call builds a new DayPicker on the top-level control and shows it over the cell's
		/// screen rectangle, with today's date when value is null. The popup callback reports the
		/// picked date with Cell -1 and does not use m_editedCell.
		/// </summary>
		public void StartDateTimeEdit(int rowIndex, int cellIndex, DateTime? value, ItemDateTimeParts parts, bool nullable)
		{
			var row = m_uiList.GetTemplate(rowIndex);
			var cell = row.Children[cellIndex] as UILabelCell;
			if (cell != null && cell.IsEditable)
			{
				var picker = new DayPicker();
				picker.IsNullable = nullable;
				picker.Parent = this.Parent.TopLevelControl;
				picker.Parent.Controls.Add(picker);
				picker.Date = value.HasValue ? value.GetValueOrDefault() : DateTime.Today;
				var r = GetCellBounds(cell, rowIndex);
				var screenRect = RectangleToScreen(r);
				picker.Popup(d =>
				{
					if (EditingFinish != null)
					{
						var args = new EditingFinishEventArgs()
						{
							Binding = cell.DataMember,
							Cell = -1,
							Row = rowIndex,
							Action = cell.Kind,
						};
						args.EditValue = d;
						EditingFinish(this, args);
					}
				}, screenRect);
			}
		}

		/// <summary>
		/// Editability is read from the Editable bit of the cell's Kind. Each label comes from the
		/// displayMember property by reflection, and a missing or empty value becomes a single
		/// space.
		/// </summary>
		public void StartComboEdit(int rowIndex, int cellIndex, object value, IList dataSource, string displayMember, string valueMember)
		{
			var cell = m_uiList.GetTemplate(rowIndex).Children[cellIndex] as IUICell;
			var isEditable = cell != null && (cell.Kind & ListCellKind.Editable) != 0;
			if (cell == null || isEditable == false)
				return;

			var backString = Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel");
			var labels = new string[dataSource.Count];
			for (int ndx = 0; ndx < dataSource.Count; ndx++)
			{
				var obj = dataSource[ndx];
				string displayString = null;
				if (!string.IsNullOrEmpty(displayMember) && obj != null)
				{
					var pi = obj.GetType().GetProperty(displayMember);
					if (pi != null)
					{
						var v = pi.GetValue(obj, null);
						if (v != null)
							displayString = v.ToString();
					}
				}
				if (string.IsNullOrEmpty(displayString))
					displayString = " ";
				labels[ndx] = displayString;
			}

			// The selected index z picks the item, and its valueMember property replaces it when
			// that property exists. Unlike the other edits, the real cellIndex is reported.
			Form.MessageBox(z =>
								{
									// find the value
									var obj = dataSource[z];
									if (!string.IsNullOrEmpty(valueMember) && obj != null)
									{
										var pi = obj.GetType().GetProperty(valueMember);
										if (pi != null)
											obj = pi.GetValue(obj, null);
									}

									if (EditingFinish != null)
									{
										var args = new EditingFinishEventArgs()
										{
											Binding = cell.DataMember,
											Cell = cellIndex,
											Row = rowIndex,
											Action = cell.Kind,
										};
										args.EditValue = obj;
										EditingFinish(this, args);
									}

									m_uiList.Invalidate();
								}, " ", false, backString, labels);
		}

		/// <summary>
		/// Header and footer are rebuilt, and their templates rescaled, before the base class lays
		/// out the docked controls.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			UpdateHeaderOrFooter(true);
			UpdateHeaderOrFooter(false);
			base.OnResize(e);
			m_uiList.SearchPanel.Invalidate();
		}

		public List<IListSearchButton> SearchButtons 
		{ 
			get{ return m_uiList.SearchPanel.SearchButtons; } 
			set{ m_uiList.SearchPanel.SearchButtons = value; } 
		}

		/// <summary>
		/// Only the vertical offset is read; the setter always resets the horizontal offset to 0.
		/// </summary>
		public int ScrollOffset
		{
			get { return m_uiList.ListView.ScrollPosition.Y; }
			set { m_uiList.ListView.SetScrollPosition(new Point(0, value), true);  }
		}

		public int ScrollPage
		{
			get { return m_uiList.ListView.Height; }
		}

		public event System.EventHandler<SearchButtonClickEventArgs> SearchButtonClick
		{
			add { m_uiList.SearchPanel.SearchButtonClick += value; }
			remove { m_uiList.SearchPanel.SearchButtonClick -= value; }
		}
	
		public event System.EventHandler<FormKeyEventArgs> FormKeyDown;

		/// <summary>
		/// Passes the full key data, modifiers included, as an int.
		/// </summary>
		protected virtual void OnListKeyDown(object sender, KeyEventArgs e)
		{
			if (FormKeyDown != null)
				FormKeyDown(this, new FormKeyEventArgs() { KeyData = (int)e.KeyData});
		}


		public event EventHandler MultiSelectChanged;
		private void OnMultiSelectChanged()
		{
			if (MultiSelectChanged != null)
				MultiSelectChanged(this, EventArgs.Empty);
		}

		public void UpdateAllTemplates()
		{			
			m_uiList.Invalidate();

		}

		/// <summary>
		/// Measures rows 0 to index one by one and reports the content-pixel top and bottom of row
		/// index; it always returns true. For example, with heights 40 and 60, index 1 gives top 40
		/// and bottom 100, and a negative index gives 0 and 0.
		/// </summary>
		public bool GetItemOffset(int index, out int top, out int bottom)
		{
			int margin = 0;
			top = 0; bottom = 0;
			using(var graphics = CreateGraphics())
			{
				for (int i = 0; i <= index; i++)
				{
					UIControl rowData = null;
					var rowSize = m_uiList.ListView.CalculateRowSize(graphics, ref rowData, i, 1, false);
					top = margin;
					bottom = margin + rowSize.Height;
					margin += rowSize.Height;
				}
				return true;
			}
		}

		/// <summary>
		/// The search panel here has no barcode button; the flag is kept for the controllers that set it.
		/// </summary>
		public bool UseBarcodeButton { get; set; }

		/// <summary>
		/// Brings the selected row into view after a barcode picked it.
		/// </summary>
		public void OnRowEntered()
		{
			// Selects the current row again with ensure-visible set.
			SetSelectedIndex(SelectedIndex, true);
		}

		public void SetSelectedIndex(int index, bool ensureVisbile)
		{
			m_uiList.SetSelectedIndex(index, ensureVisbile);
		}

		/// <summary>
		/// Docked header and footer controls, or null while the matching row is not shown.
		/// </summary>
		HeaderRowWrapper m_header;
		HeaderRowWrapper m_footer;

		int m_headerTemplateIndex = -1;
		/// <summary>
		/// template index for header row or -1 if no header shall be used
		/// </summary>
		public int HeaderTemplateIndex
		{
			get { return m_headerTemplateIndex; }
			set
			{
				if (m_headerTemplateIndex != value)
				{
					m_headerTemplateIndex = value;
					UpdateHeaderOrFooter(true);
				}
			}
		}
		int m_footerTemplateIndex = -1;
		/// <summary>
		/// template index for footer row or -1 if no footer shall be used
		/// </summary>
		public int FooterTemplateIndex
		{
			get { return m_footerTemplateIndex; }
			set
			{
				if (m_footerTemplateIndex != value)
				{
					m_footerTemplateIndex = value;
					UpdateHeaderOrFooter(false);
				}
			}
		}

		/// <summary>
		/// data context for header row
		/// </summary>
		object m_headerData;
		public object HeaderData
		{
			get { return m_headerData; }
			set
			{
				m_headerData = value;
				UpdateHeaderOrFooter(true);
			}
		}
		/// <summary>
		/// data context for footer row
		/// </summary>
		object m_footerData;
		public object FooterData
		{
			get { return m_footerData; }
			set
			{
				m_footerData = value;
				UpdateHeaderOrFooter(false);
			}
		}

		/// <summary>
		/// Creates new header or footer row when data is attached / detached or destroyes row when data is removed
		/// </summary>
		/// <param name="header"></param>
		private void UpdateHeaderOrFooter(bool header)
		{
			Renvaren.UI.WindowsMobile.UIElements.UIRowTemplate template = GetHeaderorFooterTemplate(header);
			HeaderRowWrapper wrapper = header ? m_header : m_footer;
			bool newWrapper = wrapper == null && template != null;
			bool updatetWrapper = wrapper != null && template != null;
			bool deleteWrapper = wrapper != null && template == null;
			if (newWrapper)
			{
				// Header cells report row -1 and footer cells row -2, which keeps them apart from
				// data rows.
				var rowIndex = header ? -1 : -2;
				var ctx = header ? m_headerData : m_footerData;
				// rowIndex and the click handler are captured once, when the wrapper is
				// created; the header or footer data passed to OnCellClick is read at click
				// time. Only the edit-action bits of the cell kind are
				// forwarded, so a plain label cell reaches OnCellClick with zero rather than
				// Label.
				wrapper = new HeaderRowWrapper(template, new HeaderCellClickHandler((cellIndex, cell) => OnCellClick(rowIndex, cellIndex, header ? m_headerData : m_footerData, cell.DataMember, cell.Kind & EditActionMask)));
				// Only the header listens for splitter changes; the footer follows them only if it
				// uses the same cell layout.
				if (header)
				{
					m_header = wrapper;
					m_header.SplitterChanged += HeaderSplitterChanged;
					wrapper.Dock = DockStyle.Top;
				}
				else
				{
					m_footer = wrapper;
					wrapper.Dock = DockStyle.Bottom;
				}
				Controls.Add(wrapper);
				// WinForms docks in reverse z-order, so bringing the fill-docked list to the front
				// makes it take only the space left between header and footer.
				m_uiList.BringToFront();
			}

			// The template is scaled by the ratio of AutoScaleDimensions to 96 dpi. The wrapper
			// height follows the template's default height, and the data is bound as a
			// single-element array.
			if (updatetWrapper || newWrapper)
			{
				var scale = new SizeF(AutoScaleDimensions.Width / 96f, AutoScaleDimensions.Height / 96f);
				template.Scale(scale, scale);
				wrapper.Control = template;
				wrapper.Height = wrapper.Control.DefaultSize.Height;
				wrapper.Control.DataContext = new object[] { header ? m_headerData : m_footerData };
			}
			else if (deleteWrapper)
			{
				Controls.Remove(wrapper);
				if (header)
					m_header = null;
				else
					m_footer = null;
			}
		}

		/// <summary>
		/// Each row template with the header's width, other than the header and footer templates,
		/// is updated. Any cell whose X and width matched an old header cell's bounds takes that
		/// header cell's new X and width; for example {0, 100} becomes {0, 140} after a drag. Only
		/// the first match counts.
		/// </summary>
		private void HeaderSplitterChanged(object sender, EventArgs e)
		{
			if (m_header == null)
				return;

			var oldBounds = m_header.OldBounds;
			var headerCells = m_header.Control.Children;
			var templates = m_uiList.Templates;
			for (int t=0; t<templates.Count; t++)
			{
				if (templates[t].DesiredSize.Width == m_header.Control.DesiredSize.Width)
				{
					var template = templates[t];
					if (m_header.Control != template)
					{
						if (m_footer == null || m_footer.Control != template)
						{
							var columns = template.Children;
							for (int c = 0; c < columns.Count; c++)
							{
								var column = columns[c];
								for (int h = 0; h < headerCells.Count; h++)
								{
									var bounds = column.Bounds;
									if (bounds.X == oldBounds[h].X && bounds.Width == oldBounds[h].Width)
									{
										bounds.X = headerCells[h].Bounds.X;
										bounds.Width = headerCells[h].Bounds.Width;
										HeaderRowWrapper.UpdateLayout(column, template, bounds);
										break;
									}
								}
							}
						}
					}
				}				
			}
			this.Refresh();
		}

		/// <summary>
		/// Returns null when the header or footer has no data. Otherwise the index comes from the
		/// custom selector or from the header or footer template index.
		/// </summary>
		private Renvaren.UI.WindowsMobile.UIElements.UIRowTemplate GetHeaderorFooterTemplate(bool header)
		{
			var templateIndex = -1;
			var ctx = header ? m_headerData : m_footerData;
			if (ctx != null)
			{
				if (TemplateSelector != null)
					templateIndex = TemplateSelector(this, ctx, false, null);
				else
					templateIndex = header ? this.HeaderTemplateIndex : this.FooterTemplateIndex;
			}
			return GetRowTemplate(templateIndex);
		}
		
		/// <summary>
		/// Returns null instead of throwing for an out-of-range index, including the -1 used for
		/// "none".
		/// </summary>
		internal Renvaren.UI.WindowsMobile.UIElements.UIRowTemplate GetRowTemplate(int index)
		{
			if (index < 0 || index >= m_uiList.Templates.Count)
				return null;
			return m_uiList.Templates[index];
		}

		/// <summary>
		/// Shows the editor modally on this view's form. Its save event reports the editor's Text
		/// through EditingFinish with Cell -1.
		/// </summary>
		public void StartCustomEdit(int rowIndex, int cellIndex, object value, int maxLength, ICustomEditor customEditor)
		{
			var row = m_uiList.GetTemplate(rowIndex);
			var cell = row.Children[cellIndex] as UILabelCell;
			customEditor.OnSave += (object sender, EventArgs e) =>
			{
				var f = sender as ICustomEditor;
				var args = new EditingFinishEventArgs()
				{
					Binding = cell.DataMember,
					Cell = -1,
					Row = rowIndex,
					Action = cell.Kind,
					EditValue = f.Text,
				};
				if (EditingFinish != null)
					EditingFinish(this, args);
			};
			customEditor.ShowModal(Form);
		}

		public string IconName { get; set; }
		public bool HideIcon { get; set; }

		/// <summary>
		/// The tab label is stored in the control's Text.
		/// </summary>
		string IFormTabView.TabLabel
		{
			get { return Text; }
			set { Text = value; }
		}

		string IView.Name
		{
			get { return Name; }
		}
	}
}

namespace Renvaren.UI.WindowsMobile.UIElements
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;
	using Renvaren.UIElements;

	/// <summary>
	/// The list control of ListView: a search panel over a list of rows. Each row is drawn by one of
	/// the row templates, chosen by TemplateSelector (or TemplateIndex / SelectedTemplateIndex) and
	/// bound to the row's object from ObjectConnector.
	/// </summary>
	public class UIAdvancedList : UIElementControl
	{
		const ListCellKind EditActionMask = (ListCellKind)0xF000;

		readonly UIPanel m_root;
		readonly UISearchPanel m_searchPanel;
		readonly UIStackListView m_list;
		readonly DataTemplateSelector m_selector = new DataTemplateSelector();
		IEnumerable m_connector;
		readonly Dictionary<int, Hashtable> m_itemData = new Dictionary<int, Hashtable>();
		bool m_filterVisible = true;
		int m_focusedRow = -1;

		public UIAdvancedList()
			: this(new UIPanel())
		{
		}

		UIAdvancedList(UIPanel root)
			: base(root)
		{
			m_root = root;
			m_searchPanel = new UISearchPanel { Name = "searchPanel" };
			m_list = new UIStackListView { Name = "list", AutoEnsureVisible = true };
			m_selector.SelectTamplate += OnSelectTemplate;
			m_list.DataTemplateSelector = m_selector;
			m_list.CellClick += OnListCellClick;
			m_list.RowClick += (s, e) => RowClick?.Invoke(this, e);
			m_list.TouchScroll += OnListTouchScroll;
			m_list.KeyDown += (s, e) => ListKeyDown?.Invoke(this, e);
			m_root.Children.Add(m_searchPanel);
			m_root.Children.Add(m_list);
			UpdateChildLayout();
		}

		public UISearchPanel SearchPanel => m_searchPanel;
		public UIStackListView ListView => m_list;
		public List<UIRowTemplate> Templates { get; } = new List<UIRowTemplate>();
		public int TemplateIndex { get; set; }
		public int SelectedTemplateIndex { get; set; }

		/// <summary>
		/// Returns the template index for a row: (row data, is selected, per-cell style overrides the
		/// selector may fill).
		/// </summary>
		public Func<object, bool, IList<ListViewCell>, int> TemplateSelector { get; set; }
		public Func<object, string> GetEmptyListText { get; set; }
		public Action<bool> HorizontalSwipeGesture { get; set; }
		public bool TouchScrolling { get; set; } = true;
		public int MaxColumns { get; set; }
		public int MaxRows { get; set; }
		public bool IsHorizontalScrollEnabled { get; set; }

		public event EventHandler ListClick;
		public event EventHandler<RowClickEventArgs> RowClick;
		public event EventHandler LongClick;
		public event EventHandler MoreDataNeeded;
		public event EventHandler<InnerRowClickEventArgs> InnerRowClick;
		public event EventHandler<ListButtonEventArgs> ButtonClick;
		public event KeyEventHandler ListKeyDown;

		public bool FilterVisible
		{
			get { return m_filterVisible; }
			set
			{
				m_filterVisible = value;
				m_searchPanel.Visible = value;
				UpdateChildLayout();
			}
		}

		public Orientation ScrollOrientation
		{
			get { return m_list.Orientation; }
			set { m_list.Orientation = value; m_list.ResetRowSizes(); }
		}

		public IEnumerable ObjectConnector
		{
			get { return m_connector; }
			set { m_connector = value; }
		}

		/// <summary>
		/// Binds the list to the current ObjectConnector; a plain enumeration is copied into a list.
		/// </summary>
		public void ReloadData()
		{
			IList items = m_connector as IList;
			if (items == null && m_connector != null)
			{
				var copy = new ArrayList();
				foreach (object o in m_connector)
					copy.Add(o);
				items = copy;
			}
			m_list.DataSource = items;
			m_itemData.Clear();
			m_focusedRow = -1;
			Invalidate();
		}

		public int DataObjectCount => m_list.Count;

		public object GetObject(int index)
		{
			IList items = m_list.Items;
			return items != null && index >= 0 && index < items.Count ? items[index] : null;
		}

		public int SelectedIndex
		{
			get { return m_list.SelectedIndex; }
			set { m_list.SelectedIndex = value; }
		}

		public void SetSelectedIndex(int index, bool ensureVisible)
		{
			bool auto = m_list.AutoEnsureVisible;
			m_list.AutoEnsureVisible = ensureVisible;
			m_list.SelectedIndex = index;
			m_list.AutoEnsureVisible = auto;
		}

		public int FocusedRow
		{
			get { return m_focusedRow; }
			set
			{
				int old = m_focusedRow;
				m_focusedRow = value;
				if (old >= 0)
					m_list.Invalidate(old);
				if (value >= 0)
					m_list.Invalidate(value);
			}
		}

		/// <summary>
		/// The template of the row at rowIndex, bound to that row's object.
		/// </summary>
		public UIRowTemplate GetTemplate(int rowIndex)
		{
			return m_list.GetTemplate(rowIndex) as UIRowTemplate;
		}

		public void Invalidate(int rowIndex)
		{
			m_list.Invalidate(rowIndex);
		}

		/// <summary>
		/// Values a row keeps while the data stays loaded (such as an inner list's scroll position).
		/// </summary>
		public Hashtable GetItemData(int index)
		{
			return m_itemData.TryGetValue(index, out Hashtable data) ? data : null;
		}

		public void SetItemData(int index, Hashtable data)
		{
			m_itemData[index] = data;
		}

		public void OnInnerRowClick(InnerRowClickEventArgs e)
		{
			InnerRowClick?.Invoke(this, e);
		}

		void UpdateChildLayout()
		{
			int h = m_filterVisible ? m_searchPanel.Height : 0;
			m_searchPanel.Layout = new ElementLayout(HAlignment.Stretch, VAlignment.Top, 0, 0, 0, 0, 0, Math.Max(1, m_searchPanel.Height));
			m_list.Layout = new ElementLayout(HAlignment.Stretch, VAlignment.Stretch, 0, h, 0, 0, 0, 0);
			m_root.PerformLayout();
			Invalidate();
		}

		void OnSelectTemplate(object sender, SelectTemplateEventArgs e)
		{
			if (Templates.Count == 0)
				return;
			bool selected = e.Index == m_list.SelectedIndex;
			int count = Templates[Math.Max(0, Math.Min(TemplateIndex, Templates.Count - 1))].Children.Count;
			var cells = new List<ListViewCell>(count);
			for (int i = 0; i < count; i++)
				cells.Add(new ListViewCell());
			int index = TemplateSelector != null ? TemplateSelector(e.DataItem, selected, cells) : selected ? SelectedTemplateIndex : TemplateIndex;
			if (index < 0 || index >= Templates.Count)
				index = 0;
			UIRowTemplate template = Templates[index];
			// Style overrides apply to this row only; the other cells get their own style back.
			for (int i = 0; i < template.Children.Count; i++)
			{
				if (template.Children[i] is IUICell cell)
				{
					var style = i < cells.Count ? cells[i].Style : null;
					cell.AssignStyle(style);
				}
			}
			e.UIControl = template;
		}

		/// <summary>
		/// A click on an editable or label cell goes to the owning ListView first; it may cancel the
		/// row selection. A button cell raises ButtonClick; any other click raises RowClick.
		/// </summary>
		void OnListCellClick(object sender, CellClickEventArgs e)
		{
			var owner = Parent as Renvaren.UI.WindowsMobile.ListView;
			if (e.Element is IUICell cell && owner != null && (cell.Kind & EditActionMask) != 0)
			{
				if (owner.OnCellClick(e.Row, e.Cell, GetObject(e.Row), cell.DataMember, cell.Kind & EditActionMask))
					return;
			}
			if (e.Element is UIButtonCell button)
			{
				ButtonClick?.Invoke(this, new ListButtonEventArgs { Row = e.Row, Name = button.Name });
				return;
			}
			m_list.OnRowClick(new RowClickEventArgs(e.Row));
		}

		void OnListTouchScroll(object sender, UIScrollEventArgs e)
		{
			if (!TouchScrolling)
				return;
			if (e.Type == ScrollType.EndScroll || e.Type == ScrollType.ScrollEnd)
			{
				Size doc = m_list.DocumentSize;
				Point pos = m_list.ScrollPosition;
				bool atEnd = m_list.Orientation == Orientation.Vertical ? pos.Y + m_list.Height >= doc.Height : pos.X + m_list.Width >= doc.Width;
				if (atEnd)
					MoreDataNeeded?.Invoke(this, EventArgs.Empty);
				int dx = e.NewScrollPosition.X - e.OldScrollPosition.X;
				if (HorizontalSwipeGesture != null && m_list.Orientation == Orientation.Vertical && dx != 0)
					HorizontalSwipeGesture(dx > 0);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			UpdateChildLayout();
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			ListClick?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Right)
				LongClick?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (m_list.Count == 0 && GetEmptyListText != null)
			{
				string text = GetEmptyListText(Parent);
				if (!string.IsNullOrEmpty(text))
				{
					var r = new Rectangle(m_list.Left, m_list.Top, m_list.Width, m_list.Height);
					TextRenderer.DrawText(e.Graphics, text, Font, r, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
				}
			}
		}

		public class RowClickEventArgs : EventArgs
		{
			public RowClickEventArgs(int row)
			{
				Row = row;
			}

			public int Row { get; }
		}

		public class CellClickEventArgs : EventArgs
		{
			public CellClickEventArgs(int row, int cell, UIElement element)
			{
				Row = row;
				Cell = cell;
				Element = element;
			}

			public int Row { get; }
			/// <summary>Index of the clicked cell in the row template, or -1.</summary>
			public int Cell { get; }
			public UIElement Element { get; }
		}

		/// <summary>
		/// The scrolling list of rows. A click raises CellClick; RowClick is raised through
		/// OnRowClick by whoever decides the click selects the row.
		/// </summary>
		public class UIStackListView : UIListView
		{
			UIElement m_activeTemplate;

			public event EventHandler<RowClickEventArgs> RowClick;
			public event EventHandler<CellClickEventArgs> CellClick;

			public void OnRowClick(RowClickEventArgs e)
			{
				RowClick?.Invoke(this, e);
			}

			protected override void OnItemClick(UIListItemEventArgs e)
			{
				base.OnItemClick(e);
				UIElement template = GetTemplate(e.Index);
				UIElement cell = e.Element;
				while (cell != null && cell.Parent != template)
					cell = cell.Parent;
				int cellIndex = cell != null && template != null ? template.Children.IndexOf(cell) : -1;
				m_activeTemplate = template;
				CellClick?.Invoke(this, new CellClickEventArgs(e.Index, cellIndex, cell ?? e.Element));
			}

			/// <summary>
			/// Releases the template that handled the last click or horizontal scroll.
			/// </summary>
			public void ResetActiveTemplate()
			{
				if (m_activeTemplate != null)
				{
					m_activeTemplate = null;
					Invalidate();
				}
			}

			public Size CalculateRowSize(Graphics g, ref UIControl rowData, int index, int count, bool selected)
			{
				object data = rowData;
				Size size = CalculateRowSize(g, ref data, index, count, selected);
				rowData = data as UIControl;
				return size;
			}

			/// <summary>
			/// Refreshes the bound values of a template that is drawn outside a list (a header or
			/// footer row) before it paints.
			/// </summary>
			public static void PushTemplateData(UIElement template)
			{
				template?.UpdateBindings();
			}
		}
	}
}

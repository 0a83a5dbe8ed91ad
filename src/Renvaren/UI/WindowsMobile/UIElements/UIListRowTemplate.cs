/*
 * Shows a row whose content is a nested list laid out horizontally and bound to a list-valued
 * member of the outer row. DataBind binds the inner list's DataSource, and Format wraps each bound
 * IList in a DataSourceList that is cached per list instance. Inner rows take their template from
 * the enclosing UIAdvancedList's Templates at TemplateIndex. Clicks are reported to that outer
 * list as inner-row clicks tagged with the outer row's binding position. The nested scroll
 * position is saved in the outer list's item data under "ScrollPosition" when a touch scroll ends
 * and restored when the inner data source changes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace Renvaren.UI.WindowsMobile.UIElements
{
	using System.Drawing;
	using System.Windows.Forms;
	using Renvaren.Controls.AdvancedList;
	using Renvaren.UIElements;


	public class UIListRowTemplate : UIRowTemplate, IElementBindingValueConverter
	{
		#region Public properties

		public int TemplateIndex { get; set; }
		#endregion

		#region Member Variables

		UIAdvancedList.UIStackListView m_list;
		List<UIRowTemplate> m_templates;
		string m_dataMember;
        /// <summary>
        /// This flag is set while a stored scroll position is being applied, so OnListTouchScroll
        /// does not save that position back.
        /// </summary>
        private bool m_inSetScrollPosition;
        /// <summary>
        /// Maps each bound IList to its DataSourceList wrapper, so formatting the same list again
        /// returns the same wrapper.
        /// </summary>
        Hashtable m_dataSourceTable = new Hashtable();

		#endregion

		#region Constructors and Destructor
		public UIListRowTemplate(int width, int height)
			: base(width, height)
		{
			// The inner list fills the template, uses 10-pixel scrollers with thumbs at least 50
			// long, and does not scroll automatically to keep its selection visible.
			m_list = new UIAdvancedList.UIStackListView();
			m_list.BounceMode = BounceMode.Directional;
			m_list.BorderThickness = 0;
            m_list.BackColor = (Color)Platform.AppStyle.ListBackground;
			m_list.Layout = new ElementLayout(ElementAnchor.Fill);
			m_list.Name = "alSubItems";
			m_list.VerticalScroller.Width = 10;
			((UIScrollIndicator)m_list.VerticalScroller).MinimalThumbSize = 50;
			m_list.HorizontalScroller.Height = 10;
			((UIScrollIndicator)m_list.HorizontalScroller).MinimalThumbSize = 50;
			m_list.TabIndex = 0;
			m_list.AutoEnsureVisible = false;
			m_list.Orientation = System.Windows.Forms.Orientation.Horizontal;
			m_list.RowClick += new EventHandler<UIAdvancedList.RowClickEventArgs>(OnRowClick);
			m_list.CellClick += new EventHandler<UIAdvancedList.CellClickEventArgs>(OnCellClick);
            m_list.DataTemplateSelector = new DataTemplateSelector();
			m_list.DataTemplateSelector.SelectTamplate += new SelectTemplateEventHandler(DataTemplateSelector_SelectTamplate);
			m_list.Invalidated += new UIInvalidateEventHandler(OnListInvalidated);
			m_list.DoInvalidate = false;
			m_list.DataSourceChanged += new EventHandler(OnListDataSourceChanged);
            m_list.TouchScroll += new UIScrollEventHandler(OnListTouchScroll);
            m_list.LostFocus += new EventHandler(OnListLostFocus);
			this.Children.Add(m_list);
		}

		/// <summary>
		/// Builds the copy from DefaultSize and rebinds it to the same data member. DataBind reads
		/// that member's Length, so it must have been called on this template first.
		/// </summary>
		public virtual UIRowTemplate Clone()
		{
			UIListRowTemplate clone = new UIListRowTemplate(DefaultSize.Width, DefaultSize.Height);
			clone.Name = Name;
			clone.BackColor = BackColor;
			clone.ListLayout = this.ListLayout;
			clone.ListBackColor = this.ListBackColor;
			clone.TemplateIndex = TemplateIndex;
			clone.DataBind(m_dataMember);
			return clone;
		}

		#endregion


		#region Scroller in designer mode

		public void HideListAutoScrollers()
		{
			// The inner list's HideAutoScrollers is reached through reflection in Helper.
			Helper.InvokeHideAutoScrollers(m_list);
		}
		#endregion

		#region Event handler

        private void OnListDataSourceChanged(object sender, EventArgs e)
        {
            int index = -1;
            UIAdvancedList parentList = this.ElementContainer as UIAdvancedList;
            // The outer row is identified by this template's binding position, which is also the
            // key under which OnListTouchScroll stored the item data.
            if (parentList != null && DataContext != null)
            {
                index = BindingContext[DataContext].Position;
                var data = parentList.GetItemData(index);
                if (data != null)
                {
                    var p = data["ScrollPosition"];
                    if ((p is Point))
                    {
                        m_list.HasFlags(ElementInternalFlags.Updated);
                        m_inSetScrollPosition = true;
                        m_list.ScrollPosition = (Point)p;
                        m_inSetScrollPosition = false;
                    }
                }
            }
        }
        private void OnListTouchScroll(object sender, UIScrollEventArgs e)
        {
            // Only the end of a touch scroll is saved, and the outer list's item table for that
            // row is created when the row has none yet.
            if (!m_inSetScrollPosition && e.Type == ScrollType.EndScroll)
            {
                UIAdvancedList parentList = this.ElementContainer as UIAdvancedList;
                if (parentList != null && DataContext != null)
                {
                    int index = BindingContext[DataContext].Position;
                    var data = parentList.GetItemData(index);
                    if (data == null)
                    {
                        data = new Hashtable();
                    }
                    data["ScrollPosition"] = e.NewScrollPosition;
                    parentList.SetItemData(index, data);
                }
            }
        }
        private void OnListLostFocus(object sender, EventArgs e)
        {
            //hide scroll indicators
            HideListAutoScrollers();
        }

		private void OnListInvalidated(object sender, UIInvalidateEventArgs e)
		{
			// Works only for a template hosted directly in a stack list that allows invalidation;
			// it repaints just the row at this template's binding position, and a negative
			// position means there is no current row to repaint.
			if (base.IsTemplate && this.Parent is UIAdvancedList.UIStackListView && Parent.CanInvalidate)
			{
				System.Windows.Forms.BindingManagerBase binding = BindingContext[DataContext];
				int index = binding.Position;
				if (index >= 0)
				{
					((UIAdvancedList.UIStackListView)Parent).Invalidate(index);
				}
			}
		}

		private void OnRowClick(object sender, UIAdvancedList.RowClickEventArgs e)
		{
			UIAdvancedList list = this.ElementContainer as UIAdvancedList;
			if (list != null)
			{
				// The event carries the inner row that was clicked and the outer row from this
				// template's binding position.
				list.OnInnerRowClick(new InnerRowClickEventArgs()
				{
					InnerRow = e.Row,
					Row = BindingContext[DataContext].Position
				});
			}
		}

		private void OnCellClick(object sender, UIAdvancedList.CellClickEventArgs e)
		{
			// A click on a cell of the row that is already selected is sent again as a row click
			// on the inner list, so it also reaches the outer list through OnRowClick.
			if (e.Row == m_list.SelectedIndex)
			{
				m_list.OnRowClick(new UIAdvancedList.RowClickEventArgs(e.Row));
			}
		}

		#endregion

        #region Data binding
        /// <summary>
        /// The member must be a string. A member starting with a digit, such as "3", binds by
        /// column index, and the parsed value is captured in a local for the descriptor. Both
        /// update directions are off, and formatting is on.
        /// </summary>
        public void DataBind(object data)
        {
            m_dataMember = (string)data;
            ElementBinding binding = new ElementBinding("DataSource", m_dataMember, this);
            binding.DataSourceUpdateMode = DataSourceUpdateMode.Never;
            binding.ControlUpdateMode = ControlUpdateMode.Never;
            binding.FormattingEnabled = true;

            if (m_dataMember.Length > 0 && m_dataMember[0] >= '0' && m_dataMember[0] <= '9')
            {
                int dataMemberInt = int.Parse(m_dataMember);
                binding.GetCustomPropertyDescriptor = delegate(String m) { return new IndexPropertyDescriptor(dataMemberInt); };
            }
            m_list.DataBindings.Add(binding);
        }

		private void DataTemplateSelector_SelectTamplate(object sender, SelectTemplateEventArgs e)
		{
			// The outer list's template collection is looked up once and cached. If no
			// UIAdvancedList contains this template yet, the lookup is tried again next time and
			// no template is set for now. TemplateIndex must be a valid index into that
			// collection.
			if (m_templates == null)
			{
				UIAdvancedList list = this.ElementContainer as UIAdvancedList;
				if (list != null)
				{
					m_templates = list.Templates;
				}
			}
			if (m_templates != null)
			{
				e.UIControl = m_templates[TemplateIndex];
			}
		}
		#endregion

		#region Element properties

		/// <summary>
		/// Returns or sets the current layout of the list.
		/// </summary>
		public ElementLayout ListLayout
		{
			get { return m_list.Layout; }
			set { m_list.Layout = value; }
		}

		/// <summary>
		/// Returns or sets the background color of the list.
		/// </summary>
		public Color ListBackColor
		{
			get { return m_list.BackColor; }
			set { m_list.BackColor = value; }
		}
		#endregion




		#region IElementBindingValueConverter Members

		object IElementBindingValueConverter.Format(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Values that are not IList pass through unchanged. A list gets one DataSourceList,
			// created on first use and found in the table afterwards, which Hashtable matches with
			// the list's own Equals and GetHashCode.
			IList forList = value as IList;
			if (forList == null)
			{
				return value;
			}
			else
			{
                DataSourceList dsList = m_dataSourceTable[forList] as DataSourceList;
				if (dsList == null)
				{
					m_dataSourceTable[forList] = dsList = new DataSourceList(forList);
				}
				return dsList;
			}
		}

		object IElementBindingValueConverter.Parse(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}

		#endregion
	}

	public static class IUICellExtension
	{
		/// <summary>
		/// Picks the style for the cell: a null style means the cell's own CellStyle. The style is
		/// applied only when it differs from CurrentStyle. The first style applied also becomes
		/// CellStyle if none was set, so a later null style goes back to it.
		/// </summary>
		public static void AssignStyle(this IUICell cell, ListCellStyle style)
		{
			//use the cell's own style when no style is specified
			if (style == null)
			{
				style = cell.CellStyle;
			}

			if (cell.CurrentStyle != style)//if current style is different from new style then apply new style specified by row style
			{
				cell.ApplyStyle(style);	//sets the style values (eg. text color, font) to the cell

				cell.CurrentStyle = style;//save current style for comparison with next row style
				if (cell.CellStyle == null)
				{
					cell.CellStyle = style;
				}
			}
		}

		public static void SetDataIndex(this IUICell cell, int rowIndex)
		{
			if (cell.DataContext != null)
			{
				System.Windows.Forms.BindingManagerBase binding = cell.BindingContext[cell.DataContext];
				// The position is set only when it differs, which avoids redundant moves of the
				// shared binding manager.
				if (binding != null && binding.Position != rowIndex)
				{
					binding.Position = rowIndex;
				}
			}
		}

		public static object GetDataObject(this IUICell cell)
		{
			if (cell.DataContext != null)
			{
				return cell.BindingContext[cell.DataContext].Current;
			}
			return null;
		}
		/// <summary>
		/// Returns null unless the manager for the data context is a CurrencyManager. The index is
		/// not range-checked here.
		/// </summary>
		public static object GetDataObject(this IUICell cell, int index)
		{
			if (cell.DataContext != null)
			{
				var mgr = cell.BindingContext[cell.DataContext] as CurrencyManager;
				if (mgr != null)
				{
					return mgr.List[index];
				}
			}
			return null;
		}
	}
}

/*
 * A list control that picks a row template for each item, measures rows and sends cell and button
 * clicks back to handlers. Each container is an AdvancedListExItem wired to OnCellClick. Template
 * lookup and measuring both go through GetItemRowTemplate. That method uses TemplateSelector when
 * it is set, otherwise TemplateIndex or SelectedTemplateIndex into Templates. When the selector
 * supplies cell styles, a styled clone is built and cached in m_dynamicTemplates, and
 * ClearTemplates empties both stores. The LoadingFooter sentinel object gets one shared footer
 * template and a fixed height.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renvaren.UI.WindowsRT
    {
    public class AdvancedListEx : UltimateList.UltimateList
        {
        /// <summary>
        /// Public delegate field rather than an event, so callers can assign or invoke it directly.
        /// </summary>
        public EventHandler LongTap;
        AppColor<Microsoft.UI.Xaml.Media.SolidColorBrush> m_separatorColor;
        
        public Action<bool> HorizontalSwipeGesture { get; set; }
        
        public Func<AdvancedListExItem, int, bool> CellClick { get; set; }

        /// <summary>
        /// CellClick gets the first say for a non-negative cell index, and returning true consumes
        /// the click. A negative index, no handler, or a false result all fall through to
        /// OnRowClick.
        /// </summary>
        internal virtual void OnCellClick(AdvancedListExItem item, int cellIndex)
            {
            // Copied to a local so the handler cannot become null between the check and the call.
            var func = this.CellClick;
            if (cellIndex >= 0 && func != null)
                {
                if (func(item, cellIndex))
                    return;
                }
            this.OnRowClick(item);
            }

        public event EventHandler ButtonClick;

        /// <summary>
        /// Raises ButtonClick with the clicked element as sender, not the list.
        /// </summary>
        public void OnButtonClick(FrameworkElement sender)
            {
			var func = this.ButtonClick;
			if (func != null)
				func(sender, EventArgs.Empty);
            }

		List<RowTemplate> m_templates = new List<RowTemplate>();
		public IList<RowTemplate> Templates { 
				get { return this.m_templates; } 
				}

		public void ClearTemplates()
            {
			this.Templates.Clear();
			// Cache keys start with a template index, so clones made from removed templates must
			// not outlive them.
			this.m_dynamicTemplates = null;
            }

		/// <summary>
		/// Used for unselected items when no selector supplies cells. The default of 0 means
		/// Templates needs at least one entry.
		/// </summary>
		public static readonly DependencyProperty TemplateIndexProperty = DependencyProperty.Register("TemplateIndex", typeof(int), typeof(AdvancedListEx), new PropertyMetadata(0));
		public int TemplateIndex
            {
			get { return (int)this.GetValue(AdvancedListEx.TemplateIndexProperty); }
			set { this.SetValue(AdvancedListEx.TemplateIndexProperty, value); }
            }

		public static readonly DependencyProperty SelectedTemplateIndexProperty = DependencyProperty.Register("SelectedTemplateIndex", typeof(int), typeof(AdvancedListEx), new PropertyMetadata(0));
		public int SelectedTemplateIndex
            {
			get { return (int)this.GetValue(AdvancedListEx.SelectedTemplateIndexProperty); }
			set { this.SetValue(AdvancedListEx.SelectedTemplateIndexProperty, value); }
            }

		public static readonly DependencyProperty ItemPaddingProperty = DependencyProperty.Register("ItemPadding", typeof(Thickness), typeof(AdvancedListEx), new PropertyMetadata(new Thickness(0)));

		public AppColor<Microsoft.UI.Xaml.Media.SolidColorBrush> SeparatorColor
            {
			get { return this.m_separatorColor; }
			set {
                // Precalculate runs only when a different value is assigned.
                if (this.m_separatorColor != value)
                    {
                    this.m_separatorColor = value;
                    this.m_separatorColor.Precalculate();
                    }
                }
            }

        protected override void SetContainerBorders(ContentControl control, bool right, bool bottom)
            {
            // An ARGB of 0 means no separators are drawn, and the container's borders are left as
            // they are.
            if (this.SeparatorColor.ARGB != 0)
                {
                var item = (AdvancedListExItem)control;
                // Only the right and bottom edges get a 1-pixel line, so adjacent items share one
                // line instead of drawing two.
                item.BorderThickness = new Thickness(0, 0, right ? 1 : 0, bottom ? 1 : 0);
                item.BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)this.m_separatorColor;
                }
            }

        protected override DependencyObject GetContainerForItemOverride()
            {
            // The list and its OnCellClick are passed in so clicks inside a row reach CellClick
            // and OnRowClick.
            return new AdvancedListExItem(this, this.OnCellClick);
            }

		protected override DataTemplate GetItemTemplate(object item, double width, bool isSelected)
            {
            return this.GetItemTemplate(width, item, isSelected);
            }

		/// <summary>
		/// The footer is a fixed 80 by 48 size, and rows without AutoHeight use their template's
		/// fixed size. Otherwise each cell is wrapped in a Border, loaded from XAML, bound to the
		/// item and measured, and the result is raised to at least row.Height.
		/// </summary>
		protected override Windows.Foundation.Size MeasureItem(object item, double width, bool isSelected)
            {
			if (item == this.LoadingFooter)
                return new Windows.Foundation.Size(80.0f, LoadingFooterHeight);
                var row = this.GetItemRowTemplate(item, width, isSelected);
				var dropdown = row as RowTemplateDropdown;
                if (dropdown != null)
					row = dropdown;
                if (row.AutoHeight)
                    {
                    // The negated comparison also catches NaN, so a zero, negative or NaN width
                    // falls back to row.Width.
                    if (!(width > 0))
                        width = row.Width;
                    var size = new Windows.Foundation.Size();
                    int index = 0;
                    double imageSeparatorOffset = 0;
                    foreach (var cell in row.CellTemplates)
                        {
                        cell.Row = row;
                        // XamlReader.Load needs the XAML namespaces declared on the root element.
                        // The src prefix lets cell XAML refer to types in this namespace.
                        var builder = new StringBuilder("<Border BorderThickness='0,0,0,1' Padding='0' Margin='0' \r\n\t\t\t\t\txmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\nxmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\nxmlns:src=\"using:Renvaren.UI.WindowsRT\"\r\n>");
                        cell.ToXaml(builder, index);
                        builder.Append("</Border>");

                        var border = (Border)XamlReader.Load(builder.ToString());
                        // Bindings then resolve against the real item, so the measured size
                        // reflects its actual content.
                        border.DataContext = item;
                        if (dropdown != null)
                            {
                            width = this.ActualWidth;
                            // Each dropdown cell is measured in the width left over after the
                            // cells before it.
                            border.Measure(new Windows.Foundation.Size(width - imageSeparatorOffset, double.PositiveInfinity));

                            var prevOffset = imageSeparatorOffset;
                            // For example, with a TickMarkSize of 20, a 12-wide first cell in a
                            // multiselect dropdown still reserves 20, so the next cell is measured
                            // at width minus 20.
                            imageSeparatorOffset += (dropdown.isMultiselect && index == 0 && border.DesiredSize.Width < dropdown.TickMarkSize) ? dropdown.TickMarkSize : border.DesiredSize.Width;
                            if (dropdown.ImageAlignment == ComboBoxImageAlignment.Left || dropdown.ImageAlignment == ComboBoxImageAlignment.Right)
                                {
                                // With a left or right image, a plain dropdown keeps height 0 and
                                // ends up at row.Height. A multiselect adds up the heights of
                                // cells after the first, and a combo box adds up the heights of
                                // all cells.
                                var height = (!(dropdown.isMultiselect && index > 0) && !dropdown.isComboBox) ? 0 : size.Height + border.DesiredSize.Height;
                                size = new Windows.Foundation.Size(width, height);
                                }
                            else
                                {
                                // Other alignments lay cells side by side, so the tallest cell
                                // decides the height.
                                size = new Windows.Foundation.Size(width, Math.Max(size.Height, border.DesiredSize.Height));
                                }
                            
                            }
                        else if (cell.AutoHeight)
                            {
							// The first non-dropdown AutoHeight cell settles the row: later cells
							// are not measured, and MinHeight supplies the row.Height floor.
							border.Width = width;
							border.MinHeight = row.Height;
                            border.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
                            return border.DesiredSize;
                        }
                        index++;
                        
                        }
                    if (size.Height < row.Height)
                        size = new Windows.Foundation.Size(size.Width, row.Height);
                    return size;
                    }
                return new Windows.Foundation.Size((float)row.Width, (float)row.Height);
            }

		/// <summary>
		/// Built once and shared by all lists. The foreground and localized text are baked in at
		/// the first call.
		/// </summary>
		private static DataTemplate GetFooterTemplate()
            {
            if (AdvancedListEx.LoadingFooterTemplate == null)
                {
                AdvancedListEx.LoadingFooterTemplate = (DataTemplate)XamlReader.Load(string.Format(
					"<DataTemplate" +
					"\txmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
					"\txmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">\r\n" +
					"<TextBlock Text='{1}' FontSize='18' Margin='5,5,5,5' Foreground='{0}' HorizontalAlignment='Center' VerticalAlignment='Center' Height='{2}'/>\r\n" +
					"</DataTemplate>",
					(string)Platform.AppStyle.ListForeground, Renvaren.UI.Platform.GetLocalizedString("Msg.Loading"), LoadingFooterHeight));
                }
            return AdvancedListEx.LoadingFooterTemplate;
            }

		/// <summary>
		/// Gets the content, the selected flag and an empty list to fill with cells, and returns a
		/// template index. Filling the list selects a styled clone of that template.
		/// </summary>
		public Func<object, bool, IList<ListViewCell>, int> TemplateSelector { get; set; }

		/// <summary>
		/// A sentinel object that callers add as an item; it is recognized by reference.
		/// </summary>
		public object LoadingFooter = new object();

		private DataTemplate GetItemTemplate(double width, object content, bool selected)
            {
			if (content == this.LoadingFooter)
                return AdvancedListEx.GetFooterTemplate();
            return this.GetItemRowTemplate(content, width, selected).GetDataTemplate(width);
            }

		private RowTemplate GetItemRowTemplate(object content, double width, bool selected)
            {
			var func = this.TemplateSelector;
			int index = selected ? this.SelectedTemplateIndex : this.TemplateIndex;
			if (func != null && content != null)
                {
				var cells = new List<ListViewCell>();
				index = func(content, selected, cells);
				if (cells.Count > 0)
					{
					return this.GetItemDynamicTemplate(index, cells);
                }
				}
			// The index must lie within Templates, otherwise the list indexer throws.
			var template = m_templates[index];
            // Dynamic clones return earlier and skip this layout pass.
            if (width > 0)
                {
                template.ComputeLayout(width);
                }
            return template;
            }

		Dictionary<string, RowTemplate> m_dynamicTemplates = null;

		/// <summary>
		/// The key joins the index with each cell's style hash, using "!" when a cell or its style
		/// is missing. For example, index 2 with cells [styled, null] gives "2_&lt;hash&gt;_!".
		/// </summary>
		private RowTemplate GetItemDynamicTemplate(int index, List<ListViewCell> cells)
            {
            StringBuilder builder = new StringBuilder(100);
            builder.Append(index);
            foreach (var cell in cells)
                {
                builder.Append('_');
                if (cell != null && cell.Style != null)
                    builder.Append(cell.Style.GetHashCode());
                else
                    builder.Append("!");
                }

            var key = builder.ToString();
            if (m_dynamicTemplates == null)
                m_dynamicTemplates = new Dictionary<string, RowTemplate>();

            RowTemplate template;
            if (!m_dynamicTemplates.TryGetValue(key, out template))
                {
                template = this.m_templates[index].Clone();
                for (int i = 0; i < template.CellTemplates.Count; i++)
                    {
                    // Returns null when the selector supplied fewer cells than the template has,
                    // leaving those cells unstyled. Extra supplied cells are ignored.
                    var style = cells.ElementAtOrDefault(i);
                    if (style != null && style.Style != null)
                        template.CellTemplates[i].ApplyStyle(style.Style);
                    }
                m_dynamicTemplates[key] = template;
                }
            return template;
            }

		/// <summary>
		/// Maps a container back to its RowTemplate by matching its ContentTemplate, checking
		/// static templates before dynamic clones. Only loaded templates are checked, and null is
		/// returned when none match.
		/// </summary>
		public RowTemplate FindItemTemplate(AdvancedListExItem item)
            {
            var content = ((ContentControl)item).ContentTemplate;
            for (int i = 0; i < m_templates.Count; i++)
                {
                var template = m_templates[i];
                if (template.TemplateLoaded && template.HasDataTemplate(content))
                    return template;
                }

            if (this.m_dynamicTemplates != null)
                {
                foreach (RowTemplate template in this.m_dynamicTemplates.Values)
                    {
                    if (template.TemplateLoaded && template.HasDataTemplate(content))
                        return template;
                    }
                }
            return null;
            }

		static DataTemplate LoadingFooterTemplate;
		/// <summary>
		/// Shared by the footer XAML and MeasureItem so the drawn and measured heights agree.
		/// </summary>
		const int LoadingFooterHeight = 48;
        }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A row template of a list: its cells with their design bounds (for the design Width and
	/// Height), laid out for the actual width by ListCellLayout and turned into a XAML data
	/// template, one per width.
	/// </summary>
	public class RowTemplate
	{
		Dictionary<double, DataTemplate> m_templates = new Dictionary<double, DataTemplate>();
		double m_layoutWidth = -1;

		public RowTemplate() : this(null)
		{
		}

		public RowTemplate(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public List<Cell> CellTemplates { get; private set; } = new List<Cell>();
		public int Background { get; set; }
		public int Height { get; set; }
		public int Width { get; set; }
		public bool AutoHeight { get; set; }
		public bool IsSelected { get; set; }
		public bool IsHeaderTemplate { get; set; }

		public string BackgroundColor => "#" + ((uint)Background).ToString("X8");

		/// <summary>The XAML of the last data template built.</summary>
		public string XamlText { get; private set; }

		/// <summary>Whether a data template has been built from this row.</summary>
		public bool TemplateLoaded => m_templates.Count > 0;

		public bool HasDataTemplate(DataTemplate template) => template != null && m_templates.ContainsValue(template);

		/// <summary>Places the cells for the given width (anchored cells stretch or move).</summary>
		public void ComputeLayout(double width)
		{
			if (width == m_layoutWidth)
				return;
			m_layoutWidth = width;
			var layout = new ListCellLayout(Width, Height);
			foreach (var cell in CellTemplates)
				layout.AddCell(cell, cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, cell.Anchor);
			var frames = layout.Layout(width, Height);
			foreach (var cell in CellTemplates)
			{
				ListCellLayout.Rect frame;
				if (frames.TryGetValue(cell, out frame))
					cell.LayoutFrame = frame;
			}
		}

		public DataTemplate GetDataTemplate(double width)
		{
			if (!(width > 0))
				width = Width;
			DataTemplate template;
			if (m_templates.TryGetValue(width, out template))
				return template;
			ComputeLayout(width);
			var builder = new StringBuilder();
			builder.Append("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:src=\"using:Renvaren.UI.WindowsRT\">");
			builder.Append("<Grid");
			if (!AutoHeight)
				builder.AppendFormat(CultureInfo.InvariantCulture, " Height='{0}'", Height);
			else
				builder.AppendFormat(CultureInfo.InvariantCulture, " MinHeight='{0}'", Height);
			if (Background != 0)
				builder.AppendFormat(" Background='{0}'", BackgroundColor);
			builder.Append("><Grid.Resources><src:CellFormatConverter x:Key='CellFormatter'/></Grid.Resources>");
			for (int i = 0; i < CellTemplates.Count; i++)
			{
				CellTemplates[i].Row = this;
				CellTemplates[i].ToXaml(builder, i);
			}
			builder.Append("</Grid></DataTemplate>");
			XamlText = builder.ToString();
			template = (DataTemplate)XamlReader.Load(XamlText);
			m_templates[width] = template;
			return template;
		}

		/// <summary>A copy with its own cells (so their style can change) and no built templates.</summary>
		public virtual RowTemplate Clone()
		{
			var clone = (RowTemplate)MemberwiseClone();
			clone.m_templates = new Dictionary<double, DataTemplate>();
			clone.m_layoutWidth = -1;
			clone.CellTemplates = CellTemplates.Select(c => c.Clone()).ToList();
			return clone;
		}
	}
}

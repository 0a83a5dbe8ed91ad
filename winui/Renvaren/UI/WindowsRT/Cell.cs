using System;
using System.Globalization;
using System.Text;
using Windows.Foundation;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// One cell of a list row template: kind, design bounds and anchors, style, and the source of
	/// its value. ToXaml writes the cell's element into the row's data template at the position the
	/// row layout computed (LayoutFrame).
	/// </summary>
	public abstract class Cell
	{
		public ListCellKind Kind { get; set; }
		public string Name { get; set; }
		public ListCellAnchor Anchor { get; set; }
		public Rect Bounds { get; set; }
		public ListCellLayout.Rect LayoutFrame { get; set; }
		public RowTemplate Row { get; set; }
		public ListCellSource CellSource { get; set; } = new ListCellSource();
		public string SelectedText { get; set; }
		public string FormatString { get; set; }
		public int Background { get; set; }
		public int Foreground { get; set; }
		public bool AutoHeight { get; set; }
		public ContentAlignment HorizontalAlignment { get; set; }
		public ContentAlignment VerticalAlignment { get; set; } = ContentAlignment.Center;
		public ListCellBackgroundStyle BackgroundStyle { get; set; }
		public double FontSize { get; set; } = 15;
		public Windows.UI.Text.FontWeight UIFontWeight { get; set; } = Microsoft.UI.Text.FontWeights.Normal;
		public string FontName { get; set; }
		public int CornerRadius { get; set; }
		public string Folder { get; set; }
		public string ImageQuery { get; set; }

		/// <summary>The binding of the cell's value (a property name or an indexer of the row item).</summary>
		public object Binding => CellSource.Data;

		public bool IsEditable => (Kind & ListCellKind.Editable) == ListCellKind.Editable;

		public bool IsClickable => (Kind & ListCellKind.Clickable) == ListCellKind.Clickable;

		public virtual void ApplyStyle(ListCellStyle style)
		{
			if (style.FontSize > 0)
				FontSize = style.FontSize;
			UIFontWeight = (style.FontWeight & Renvaren.UI.FontWeight.Bold) != 0 ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
			Foreground = style.ForeColor;
			Background = style.BackColor;
			HorizontalAlignment = style.HorizontalAlignment;
			VerticalAlignment = style.VerticalAlignment;
			FormatString = style.FormatString;
			AutoHeight = style.AutoHeight;
			Folder = style.Folder;
			ImageQuery = style.ImageQuery;
			CornerRadius = style.CornerRadius;
			BackgroundStyle = style.BackgroundStyle;
			FontName = style.FontName;
		}

		public virtual Cell Clone()
		{
			var clone = (Cell)MemberwiseClone();
			clone.CellSource = CellSource.Clone();
			return clone;
		}

		public abstract void ToXaml(StringBuilder builder, int index);

		/// <summary>Position, size, alignment and tag attributes every cell element carries.</summary>
		protected void AppendFrame(StringBuilder builder, int index)
		{
			var f = LayoutFrame.IsEmpty ? new ListCellLayout.Rect(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height) : LayoutFrame;
			builder.AppendFormat(CultureInfo.InvariantCulture, " Tag='{0}' HorizontalAlignment='Left' VerticalAlignment='Top' Margin='{1},{2},0,0' Width='{3}'", index, f.X, f.Y, Math.Max(0, f.Width));
			if (!AutoHeight)
				builder.AppendFormat(CultureInfo.InvariantCulture, " Height='{0}'", Math.Max(0, f.Height));
		}

		protected static string Color(int argb) => "#" + ((uint)argb).ToString("X8");

		protected static string Horizontal(ContentAlignment a) => a == ContentAlignment.Center ? "Center" : a == ContentAlignment.Far ? "Right" : "Left";

		protected static string Vertical(ContentAlignment a) => a == ContentAlignment.Near ? "Top" : a == ContentAlignment.Far ? "Bottom" : "Center";
	}
}

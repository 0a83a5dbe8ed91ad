using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Style of the table <c>list</c> cell.
	/// </summary> 
	public class ListCellStyle
	{
		/// <summary>
		/// Name of the style that the cell has.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Font size of text in the cell.
		/// </summary>
		public float FontSize { get; set; }
		/// <summary>
		/// Font weight of text in the cell.
		/// </summary>
		public FontWeight FontWeight { get; set; }
		/// <summary>
		/// Color of the text in the cell.
		/// </summary>
		public int ForeColor { get; set; }
		/// <summary>
		/// Color of the cell's background.
		/// </summary>
		public int BackColor { get; set; }
		/// <summary>
		/// Horizontal align of text in the cell.
		/// </summary>
		public ContentAlignment HorizontalAlignment { get; set; }
		/// <summary>
		/// Vertical align of text in the cell.
		/// </summary>
		public ContentAlignment VerticalAlignment { get; set; }
		/// <summary>
		/// Format string that is applied to the cell value.
		/// </summary>
		public string FormatString { get; set; }
		/// <summary>
		/// Method to convert value for each cell.
		/// </summary>
		public Func<object, object, object> ValueConverter { get; set; }
		/// <summary>
		/// Indicates that height of the row should be adjusted automatically.
		/// </summary>
		public bool AutoHeight { get; set; }
		/// <summary>
		/// Border adjustment of the cell.
		/// </summary>
		public ListCellBorder Border { get; set; }
		/// <summary>
		/// Border color.
		/// </summary>
		public int BorderColor { get; set; }
		/// <summary>
		/// Indicates the folder from which the image has to be loaded.
		/// </summary>
		public string Folder { get; set; }
		/// <summary>
		/// Image query string with the image name.
		/// </summary>
		public string ImageQuery { get; set; }
		/// <summary>
		/// Corner radius of the cell in pixels.
		/// </summary>
		public int CornerRadius { get; set; }
		/// <summary>
		/// Fit of the image (if cell contains an image).
		/// </summary>
		public ImageFit ImageFit { get; set; }
		/// <summary>
		/// Background style of the cells with internal images.
		/// </summary>
		public ListCellBackgroundStyle BackgroundStyle { get; set; }
		/// <summary>
		/// Indicates whether the cell is visible.
		/// </summary>
		public bool IsVisible { get; set; }
		/// <summary>
		/// Indicates text elision position for the cell text. If unspecified (None), ellipsis are not used (iOS/Android).
		/// </summary>
		public EllipsisPosition EllipsisPosition { get; set; }
		/// <summary>
		/// Name of the font that should be used for cell's text.
		/// </summary>
		public string FontName { get; set; }

		/// <summary>
		/// Creates a shallow copy of the current <see cref="ListCellStyle"/> object.
		/// </summary>
		public ListCellStyle Clone()
		{
			// A shallow copy: the ValueConverter delegate and other references are shared with the
			// original.
			return (ListCellStyle)this.MemberwiseClone();
		}

		/// <summary>
		/// Creates new instance of the <see cref="ListCellStyle"/> class.
		/// </summary>
		public ListCellStyle()
		{
			// Cells are visible by default; every other property starts at its type default.
			IsVisible = true;
		}
	}
}

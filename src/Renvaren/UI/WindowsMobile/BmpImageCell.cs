/*
 * Finds the picture an image cell shows for its bound value. When ImageQuery is set, the current
 * row's data goes through the platform query, sized to the cell bounds and coloured with
 * ForeColor. An Image that comes back is used as it is. Any other value is turned into an icon
 * name, either by FormatString or as a plain string, and loaded from Folder through the image
 * provider. The copy constructor copies all three settings, so Clone keeps them.
 */
using Renvaren.Controls.AdvancedList;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Renvaren.UI.WindowsMobile
{
	public class BmpImageCell : ImageCell
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:BmpImageCell"/> class.
		/// </summary>
		public BmpImageCell()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:BmpImageCell"/> class.
		/// </summary>
		/// <param name="copy">a <see cref="T:BmpImageCell"/> to copy properties from.</param>
		public BmpImageCell(BmpImageCell copy)
			: base(copy)
		{
			this.Folder = copy.Folder;
			this.FormatString = copy.FormatString;
			this.ImageQuery = copy.ImageQuery;
		}

		public string Folder { get; set; }
		public string FormatString { get; set; }
		public string ImageQuery { get; set; }

		#region Node overrides

		public override Cell Clone()
		{
			return new BmpImageCell(this);
		}

		#endregion

		protected override Image GetImage(object data)
		{
			Image image;
			string iconName;

			if (!string.IsNullOrEmpty(ImageQuery))
			{
				// A BoundRow's data replaces the value passed in; otherwise the passed value is
				// queried.
				BoundRow currentRow = CurrentRow as BoundRow;
				if (currentRow != null)
					data = currentRow.Data;

				data = Platform.ExecuteImageQuery(data, ImageQuery, Bounds.Width, Bounds.Height, ForeColor.ToArgb());
			}

			if (data == null)
				return null;

			image = data as Image;
			if (image != null)
				return image;

			if (!string.IsNullOrEmpty(FormatString))
				iconName = string.Format(CultureInfo.InvariantCulture, FormatString, data);
			else
				iconName = data as string;

			if (iconName != null)
			{
				Color color = this.ForeColor;
                return BaseForm.ImageProvider.GetImage(this.Folder, iconName, color.ToArgb());
			}
			return null;
		}
	}
}

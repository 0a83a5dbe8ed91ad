/*
 * Emits an ImageContainer element into a row's XAML data template, with the cell frame, a bound or
 * constant Source, and optional Folder, ImageQuery and Colorize attributes.
 */
using System.Globalization;
using System.Text;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>An image cell: the value names (or is) the image, shown by an ImageContainer.</summary>
	public class ImageCell : Cell
	{
		public override void ToXaml(StringBuilder builder, int index)
		{
			builder.Append("<src:ImageContainer");
			AppendFrame(builder, index);
			builder.AppendFormat(" Source=\"{0}\"", CellSource.ToXamlValue());
			if (!string.IsNullOrEmpty(Folder))
				builder.AppendFormat(" Folder='{0}'", System.Security.SecurityElement.Escape(Folder));
			if (!string.IsNullOrEmpty(ImageQuery))
				builder.AppendFormat(" ImageQuery='{0}'", System.Security.SecurityElement.Escape(ImageQuery));
			// A zero Foreground means no tint, so Colorize is left at the container's default of
			// 0.
			if (Foreground != 0)
				builder.AppendFormat(CultureInfo.InvariantCulture, " Colorize='{0}'", Foreground);
			builder.Append(" Stretch='Uniform'/>");
		}
	}
}

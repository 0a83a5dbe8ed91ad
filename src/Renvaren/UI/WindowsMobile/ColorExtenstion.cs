/*
 * Blends each RGB channel linearly, toward white in Adjust and toward black in Darken, and returns
 * an opaque color.
 */
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
	public static class ColorExtenstion
	{
		/// <summary>
		/// With t = 0.5, a channel of 100 becomes 0.5*100 + 0.5*255 = 177 after truncation, and t =
		/// 1 keeps the color.
		/// </summary>
		public static Color Adjust(this Color color, float t)
		{
			int red = (int)(t * color.R + (1.0f - t) * 255.0f);
			int green = (int)(t * color.G + (1.0f - t) * 255.0f);
			int blue = (int)(t * color.B + (1.0f - t) * 255.0f);
			return Color.FromArgb((int)(byte)red, (int)(byte)green, (int)(byte)blue);
		}

		public static Color Darken(this Color color, float t)
		{
			int red = (int)(t * color.R);
			int green = (int)(t * color.G);
			int blue = (int)(t * color.B);
			return Color.FromArgb((int)(byte)red, (int)(byte)green, (int)(byte)blue);
		}

	}
}

using Windows.UI;

namespace Microsoft.UI.Xaml
{
	/// <summary>
	/// Color helpers of this platform: packing a color into an ARGB int, and a lighter or darker
	/// variant of a color for pressed and hover states.
	/// </summary>
	public static class ColorExt
	{
		public static int ToInt(this Color color)
		{
			return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
		}

		/// <summary>
		/// A dark color is moved towards white, a light one towards black, by amount (0..1); the
		/// result gets the given alpha.
		/// </summary>
		public static Color LightenOrDarken(uint argb, float amount, byte alpha)
		{
			byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
			double luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
			byte target = luminance < 0.5 ? (byte)255 : (byte)0;
			byte Mix(byte c) => (byte)(c + (target - c) * amount);
			return Color.FromArgb(alpha, Mix(r), Mix(g), Mix(b));
		}
	}
}

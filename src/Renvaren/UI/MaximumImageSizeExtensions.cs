/*
 * Converts each MaximumImageSize value to a pixel width and height through two matching switches;
 * a value not named in a switch falls to its default of 0.
 */
namespace Renvaren.UI
{
	/// <summary>
	/// Pixel bounds of a <see cref="MaximumImageSize"/>; 0 when the size sets no bound.
	/// </summary>
	public static class MaximumImageSizeExtensions
	{
		public static int GetWidth(this MaximumImageSize size)
		{
			switch (size)
			{
				case MaximumImageSize.Max_640x480: return 640;
				case MaximumImageSize.Max_1024x768: return 1024;
				case MaximumImageSize.Max_1600x1200: return 1600;
				case MaximumImageSize.Max_2048x1536: return 2048;
				case MaximumImageSize.Max_2592x1936: return 2592;
				default: return 0;
			}
		}

		/// <summary>
		/// Its cases pair with those of GetWidth, so Max_1024x768 gives 1024 there and 768 here.
		/// </summary>
		public static int GetHeight(this MaximumImageSize size)
		{
			switch (size)
			{
				case MaximumImageSize.Max_640x480: return 480;
				case MaximumImageSize.Max_1024x768: return 768;
				case MaximumImageSize.Max_1600x1200: return 1200;
				case MaximumImageSize.Max_2048x1536: return 1536;
				case MaximumImageSize.Max_2592x1936: return 1936;
				default: return 0;
			}
		}
	}
}

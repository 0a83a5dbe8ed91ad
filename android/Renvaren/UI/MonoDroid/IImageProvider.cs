using Android.Graphics;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Supplies bitmaps by path or name, optionally colorized, with a cache that ClearCache
	/// empties.
	/// </summary>
	public interface IImageProvider
	{
		/// <param name="path">
		/// If the path is neither an absoute path nor an embedded resource, the method returns null.</param>
		
		Bitmap GetImage(string path, int color);

		Bitmap GetImage(string directory, string imageName, int color);

		Bitmap GetTaggedImage(string path, string tag, float textSize);

		/// <summary>
		/// A colorize value of 0 is the default.
		/// </summary>
		string GetImageAsDataUrl(string name, int colorize = 0);

		Rect GetImagePadding(Bitmap image);

		void ClearCache();

		bool ImageExists(string path);
	}
}

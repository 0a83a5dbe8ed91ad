/*
 * Gets bitmaps by resource path or by directory and name, each with a colorize value that defaults
 * to 0, which matters for callers that omit it. Also returns data URLs and temp paths, checks
 * existence, and clears a cache.
 */
namespace Renvaren.UI.WindowsMobile
{
    using System.Drawing;

    public interface IImageProvider
    {               
        Bitmap GetImage(string resPath, int colorize=0);
        Bitmap GetImage(string directory, string imageName, int colorize = 0);
        string GetImageAsDataUrl(string name, int colorize = 0);
        bool ImageExists(string name);
        bool ImageExists(string directory, string name);
        string GetTmpImagePath(string name, int colorize = 0);
        void ClearCache();
    }
    
}

/*
 * Checks a MIME type or a bare extension against a list of image extensions, and holds a shared
 * static Bitmap value.
 */
using System;
using System.Linq;


namespace Renvaren.UI
{
    public class MarkupViewUtils
    {
        public static object Bitmap { get; set; }

        public static bool IsSupportedMimeType(string mimetype)
        {
            if (string.IsNullOrEmpty(mimetype))
                return false;

            // Keeps only the text after the first slash, so "image/png" becomes "png" and then
            // matches "PNG" ignoring case, while input without a slash is compared whole.
            mimetype = mimetype.Contains("/") ? mimetype.Substring(mimetype.IndexOf("/", StringComparison.Ordinal) + 1) : mimetype;

            return ListValidExtensions.Any(ext => string.Compare(ext, mimetype, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public static string[] ListValidExtensions = new string[] { "JPG", "PNG", "GIF", "JPEG" };

    }
}

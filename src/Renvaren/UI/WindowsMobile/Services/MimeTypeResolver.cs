using System.Web;

namespace Renvaren.UI.WindowsMobile.Services
{
	internal static class MimeTypeResolver
	{
		/// <summary>
		/// Returns the MIME type known for the file's extension, or null when the extension is
		/// unknown.
		/// </summary>
		public static string TryGetMimeType(string file)
		{
			if (string.IsNullOrEmpty(file))
				return null;
			string mime = MimeMapping.GetMimeMapping(file);
			return mime == "application/octet-stream" ? null : mime;
		}
	}
}

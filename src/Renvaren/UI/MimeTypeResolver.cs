using System;
using System.Collections.Generic;
using System.IO;

namespace Renvaren.UI
{
	/// <summary>
	/// MIME types of files by their extension, from a table of the common document, image, audio and video types.
	/// </summary>
	public static class MimeTypeResolver
	{
		static readonly Dictionary<string, string> s_types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
			{ ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".svg", "image/svg+xml" },
			{ ".webp", "image/webp" }, { ".heic", "image/heic" }, { ".ico", "image/x-icon" },
			{ ".pdf", "application/pdf" }, { ".txt", "text/plain" }, { ".csv", "text/csv" }, { ".xml", "text/xml" },
			{ ".htm", "text/html" }, { ".html", "text/html" }, { ".json", "application/json" }, { ".rtf", "application/rtf" },
			{ ".zip", "application/zip" }, { ".xps", "application/vnd.ms-xpsdocument" }, { ".msg", "application/vnd.ms-outlook" },
			{ ".eml", "message/rfc822" }, { ".ics", "text/calendar" }, { ".vcf", "text/vcard" },
			{ ".doc", "application/msword" }, { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
			{ ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
			{ ".ppt", "application/vnd.ms-powerpoint" }, { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
			{ ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".m4a", "audio/mp4" }, { ".aac", "audio/aac" }, { ".wma", "audio/x-ms-wma" },
			{ ".mp4", "video/mp4" }, { ".mov", "video/quicktime" }, { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" },
			{ ".3gp", "video/3gpp" },
		};

		/// <summary>
		/// Returns the MIME type known for the file's extension, or defaultMimeType when the extension is unknown.
		/// </summary>
		public static string TryGetMimeType(string fileName, string defaultMimeType = null)
		{
			string ext = string.IsNullOrEmpty(fileName) ? null : Path.GetExtension(fileName);
			return ext != null && s_types.TryGetValue(ext, out var mime) ? mime : defaultMimeType;
		}

		/// <summary>
		/// Returns the extension (with its dot) of the first file type of mimeType, or null when none is known.
		/// </summary>
		public static string TryGetExtension(string mimeType)
		{
			if (string.IsNullOrEmpty(mimeType))
				return null;
			foreach (var kv in s_types)
				if (string.Equals(kv.Value, mimeType, StringComparison.OrdinalIgnoreCase))
					return kv.Key;
			return null;
		}

		public static bool IsImageMimeType(string mimeType)
		{
			return mimeType != null && mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
		}
	}
}

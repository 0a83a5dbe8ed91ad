// Stand-in for the AntiXSS library's Sanitizer (Microsoft.Security.Application): the HTML is
// cleaned by the HtmlSanitizer package.
using System;
using Ganss.Xss;

namespace Microsoft.Security.Application
{
	public static class Sanitizer
	{
		[ThreadStatic]
		static bool s_allowExternalImages;

		/// <summary>
		/// Whether the next GetSafeHtml calls on this thread keep images loaded from the web.
		/// </summary>
		public static void SetupImageException(bool allowExternalImages)
		{
			s_allowExternalImages = allowExternalImages;
		}

		/// <summary>
		/// Removes scripts and other unsafe content; the body content is returned inside a div
		/// with the given id.
		/// </summary>
		public static string GetSafeHtml(string html, string bodyElementId)
		{
			var sanitizer = new HtmlSanitizer();
			sanitizer.AllowedSchemes.Add("cid");
			sanitizer.AllowedSchemes.Add("data");
			bool allowExternalImages = s_allowExternalImages;
			sanitizer.FilterUrl += (sender, e) =>
			{
				if (!allowExternalImages && string.Equals(e.Tag.TagName, "IMG", StringComparison.OrdinalIgnoreCase) &&
					(e.OriginalUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || e.OriginalUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase)))
					e.SanitizedUrl = null;
			};
			string body = sanitizer.Sanitize(html ?? string.Empty);
			return "<div id=\"" + bodyElementId + "\">" + body + "</div>";
		}
	}
}

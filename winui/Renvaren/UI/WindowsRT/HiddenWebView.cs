using System;
using Newtonsoft.Json.Linq;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Message format of the iframes that the hidden web views place in the application's hidden
	/// container page: a message from an iframe is a JSON object {"iframeId": guid, "data": command},
	/// and an iframe's address carries its id as the query parameter iframeId.
	/// </summary>
	internal static class HiddenWebView
	{
		const string IdName = "iframeId";

		public static bool IsHiddenIframeMessage(string message, out Guid iFrameId, out string commandData)
		{
			iFrameId = Guid.Empty;
			commandData = null;
			if (string.IsNullOrEmpty(message) || message[0] != '{')
				return false;
			try
			{
				var json = JObject.Parse(message);
				if (!Guid.TryParse((string)json[IdName], out iFrameId))
					return false;
				var data = json["data"];
				commandData = data == null ? null : data.Type == JTokenType.String ? (string)data : data.ToString(Newtonsoft.Json.Formatting.None);
				return true;
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				return false;
			}
		}

		public static Guid ExtractIFrameIdFromUrl(string url)
		{
			if (string.IsNullOrEmpty(url))
				return Guid.Empty;
			int query = url.IndexOf('?');
			if (query < 0)
				return Guid.Empty;
			foreach (var part in url.Substring(query + 1).Split('&', '#'))
			{
				int eq = part.IndexOf('=');
				if (eq > 0 && part.Substring(0, eq) == IdName && Guid.TryParse(Uri.UnescapeDataString(part.Substring(eq + 1)), out Guid id))
					return id;
			}
			return Guid.Empty;
		}
	}
}

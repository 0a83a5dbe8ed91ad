namespace Renvaren.Net
{
	/// <summary>
	/// Decodes HTML character references (&amp;amp;, &amp;#39;, ...) in text.
	/// </summary>
	public static class HttpDecoder
	{
		public static string HtmlDecode(string s)
		{
			return System.Net.WebUtility.HtmlDecode(s);
		}
	}
}

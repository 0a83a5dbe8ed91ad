namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Creates the platform's native web view. Callers ask for the Edge (WebView2) one; it is the only
	/// web view of this platform, so it is created either way.
	/// </summary>
	internal static class WebViewFactory
	{
		public static INativeWebView Create(bool useEdge)
		{
			return new EdgeWebView();
		}
	}
}

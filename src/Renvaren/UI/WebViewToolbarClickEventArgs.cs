using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents a  content data structure used in <see cref="IWebView.ToolbarClick"/> event.
	/// </summary>
	public class WebViewToolbarClickEventArgs : EventArgs
	{
		/// <summary>
		/// specifies the button which was clicked by user.
		/// </summary>
		public int Index { get; set; }
	}
}

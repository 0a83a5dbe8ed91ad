namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Values of the platform's view layout settings.
	/// </summary>
	public static class Gui
	{
		/// <summary>How a dashboard view shows its header (the layout's IsHeaderVisible number).</summary>
		public enum ShowHeader
		{
			Hide = 0,
			Show = 1,
		}
	}
}

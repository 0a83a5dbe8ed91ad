namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Tags that mark the list's own elements (header and footer rows outside the item list).
	/// </summary>
	public static class ListViewTags
	{
		public enum HeaderFooter
		{
			Header,
			Footer,
		}
	}
}

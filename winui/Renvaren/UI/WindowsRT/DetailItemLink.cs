namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Link (lookup) field: the dropdown field whose handler formats the value and opens the
	/// linked record or picker on click; a multi-line link wraps its text.
	/// </summary>
	internal class DetailItemLink : DetailItemDropdownBase, IDetailItemLink
	{
		public bool IsMultiline
		{
			get { return WrapText; }
			set { WrapText = value; }
		}
	}
}

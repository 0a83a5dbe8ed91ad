namespace MobileCrm.UI.FilterEditor
{
	/// <summary>
	/// Sort direction.
	/// </summary>
	public enum SortDirection
	{
		/// <summary>
		/// Sort ascending
		/// </summary>
		Ascending,
		/// <summary>
		/// Sort descending
		/// </summary>
		Descending
	}
}

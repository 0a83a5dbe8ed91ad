namespace Renvaren.UI.MonoDroid.UltimateList
{
	/// <summary>
	/// Where a cell's value comes from.
	/// </summary>
	public enum CellSourceType
	{
		Constant = 0,
		Index, // index in the underlying ListAdapter
		Name, // column name
	}
}

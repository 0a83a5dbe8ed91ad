namespace MobileCrm.Model
{
	/// <summary>
	/// Product indicator of inventory lines: 2 for job lines, 3 for service call lines (as consumed inventory sets them).
	/// </summary>
	public enum GpProductIndicatorCode
	{
		Inventory = 2,
		Maintenance = 3
	}
}

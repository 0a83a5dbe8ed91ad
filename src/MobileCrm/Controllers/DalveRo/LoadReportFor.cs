namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Whose labor and expense records the previous week report loads.
	/// </summary>
	public enum LoadReportFor
	{
		All,
		CurrentUser,
		SelectedEmployee
	}
}

namespace MobileCrm.UI
{
	/// <summary>
	/// Controller registration kinds; the values match the ControllerFactory kinds.
	/// </summary>
	public enum FormMode
	{
		List = 0,
		Form = 1,
		Detail = 2,
		Chart = 3,
	}
}

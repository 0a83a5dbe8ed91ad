namespace Renvaren.UI.WindowsRT.DateTimePicker
{
	/// <summary>
	/// The buttons under a picker, in the order they are added (their index is the button's tag).
	/// </summary>
	public enum DatePickerButton
	{
		Today,
		None,
		Done,
	}
}

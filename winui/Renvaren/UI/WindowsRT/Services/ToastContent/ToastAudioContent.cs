namespace Renvaren.UI.WindowsRT.Services.ToastContent
{
	/// <summary>
	/// Sounds a toast can play.
	/// </summary>
	public enum ToastAudioContent
	{
		Default,
		Mail,
		SMS,
		IM,
		Reminder,
		Silent,
	}
}

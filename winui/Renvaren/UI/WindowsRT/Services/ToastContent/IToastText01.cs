namespace Renvaren.UI.WindowsRT.Services.ToastContent
{
	/// <summary>
	/// Toast with one wrapped body text.
	/// </summary>
	public interface IToastText01 : IToastNotificationContent
	{
		INotificationContentText TextBodyWrap { get; }
	}
}

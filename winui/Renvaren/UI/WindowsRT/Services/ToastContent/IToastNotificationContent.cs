using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT.Services.ToastContent
{
	/// <summary>
	/// Toast content that can build its own toast notification.
	/// </summary>
	public interface IToastNotificationContent : INotificationContent
	{
		IToastAudio Audio { get; }

		ToastNotification CreateNotification();
	}
}

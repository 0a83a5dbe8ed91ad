using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	/// <summary>
	/// Tile content that can build its own tile notification.
	/// </summary>
	public interface ITileNotificationContent : INotificationContent
	{
		TileNotification CreateNotification();
	}
}

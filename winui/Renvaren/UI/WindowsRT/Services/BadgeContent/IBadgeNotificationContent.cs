/*
 * Badge content that can also build a platform BadgeNotification.
 */
using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT.Services.BadgeContent
{
	public interface IBadgeNotificationContent : INotificationContent
	{
		BadgeNotification CreateNotification();
	}
}

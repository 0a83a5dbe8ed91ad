/*
 * Fixed notification IDs, plus the bounds of a dynamic pool that spans 1024 IDs well above the
 * fixed ones.
 */
namespace Renvaren.UI.MonoDroid
{
	public static class NotificationIds
	{
		public const int ChatNotification = 1;
		public const int SyncNotification = 2;
		public const int EntityNotification = 3;
		public const int ReminderNotification = 4;
		public const int DynamicNotificationPoolStart = 65536;
		public const int DynamicNotificationPoolEnd = 66560;
	}
}

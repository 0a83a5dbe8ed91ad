/*
 * Defines a toast content type that exposes its first text field as the wrapping body text.
 */
using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT.Services
{
	using ToastContent;

	internal class ToastText01 : ToastNotificationBase, IToastText01
	{
		public ToastText01() : base("ToastText01", 0, 1 ) { }

		public INotificationContentText TextBodyWrap => TextFields[0];
	}
}

/*
 * 150x150 text-only tile template with a single wrapping body text.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ITileSquare150x150Text04 : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentText TextBodyWrap { get; }
	}
}

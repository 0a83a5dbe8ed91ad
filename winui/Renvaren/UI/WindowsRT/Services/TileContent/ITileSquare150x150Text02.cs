/*
 * 150x150 text-only tile template holding a heading and a wrapping body, with no image part.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare150x150Text02" fallback="TileSquareBlock">
	public interface ITileSquare150x150Text02 : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentText TextHeading { get; }
		INotificationContentText TextBodyWrap { get; }
	}
}

/*
 * 150x150 peek tile template combining an image with a heading and a wrapping body text, all
 * exposed as get-only parts.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare150x150PeekImageAndText02" fallback="TileSquareImage">
	public interface ITileSquare150x150PeekImageAndText02 : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextHeading { get; }
		INotificationContentText TextBodyWrap { get; }
	}
}

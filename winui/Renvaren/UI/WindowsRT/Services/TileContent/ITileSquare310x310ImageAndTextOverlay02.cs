/*
 * 310x310 overlay tile template that adds a wrapping body text to the image and heading of the 01
 * variant.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310ImageAndTextOverlay02" fallback="TileSquareImage">
	public interface ITileSquare310x310ImageAndTextOverlay02 : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextHeadingWrap { get; }
		INotificationContentText TextBodyWrap { get; }
	}
}

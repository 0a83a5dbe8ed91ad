/*
 * 310x310 overlay tile template with an image and a wrapping heading text, both read-only.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310ImageAndTextOverlay01" fallback="TileSquareImage">
	public interface ITileSquare310x310ImageAndTextOverlay01 : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextHeadingWrap { get; }
	}
}

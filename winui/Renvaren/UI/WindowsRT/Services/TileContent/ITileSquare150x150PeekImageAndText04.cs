/*
 * 150x150 peek tile template like the 02 variant, but with only an image and a wrapping body text.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare150x150PeekImageAndText04" fallback="TileSquareImage">
	public interface ITileSquare150x150PeekImageAndText04 : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextBodyWrap { get; }
	}
}

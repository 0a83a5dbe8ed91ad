/*
 * 310x310 square tile template pairing one image with one wrapping caption text, both read-only.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310ImageAndText01" fallback="TileSquareImage">
	public interface ITileSquare310x310ImageAndText01 : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextCaptionWrap { get; }
	}
}

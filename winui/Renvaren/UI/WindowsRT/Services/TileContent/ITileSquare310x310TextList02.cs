/*
 * 310x310 text list tile template with three numbered wrapping text parts and no image, each
 * exposed read-only.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310TextList02" fallback="TileSquare310x310TextList02">
	public interface ITileSquare310x310TextList02 : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentText TextWrap1 { get; }
		INotificationContentText TextWrap2 { get; }
		INotificationContentText TextWrap3 { get; }
	}
}

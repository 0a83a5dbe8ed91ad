/*
 * 310x310 square tile template with an image and two separate caption texts, all exposed as
 * read-only parts.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310ImageAndText02" fallback="TileSquareImage">
	public interface ITileSquare310x310ImageAndText02 : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
		INotificationContentText TextCaption1 { get; }
		INotificationContentText TextCaption2 { get; }
	}
}

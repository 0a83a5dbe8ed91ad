/*
 * 150x150 square tile template with a main text block and a sub-block, both read-only.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ITileSquare150x150Block : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentText TextBlock { get; }
		INotificationContentText TextSubBlock { get; }
	}
}

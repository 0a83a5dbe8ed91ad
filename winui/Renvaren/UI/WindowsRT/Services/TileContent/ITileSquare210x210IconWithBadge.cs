/*
 * 210x210 square tile template whose only part is an icon image.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ITileSquare210x210IconWithBadge : ISquare210x210TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage ImageIcon { get; }
	}
}

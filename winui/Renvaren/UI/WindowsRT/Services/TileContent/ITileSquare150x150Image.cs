/*
 * 150x150 square tile template with a single read-only image.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ITileSquare150x150Image : ISquare150x150TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
	}
}

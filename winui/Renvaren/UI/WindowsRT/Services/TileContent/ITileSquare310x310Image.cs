/*
 * 310x310 square tile template exposing a single image part through a read-only property.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	//<binding template="TileSquare310x310Image" fallback="TileSquareImage">
	public interface ITileSquare310x310Image : ISquare310x310TileNotificationContent, ITileNotificationContent, INotificationContent
	{
		INotificationContentImage Image { get; }
	}
}

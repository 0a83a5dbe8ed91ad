/*
 * Square 310x310 tile content that holds wide 310x150 content and a flag requiring it.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ISquare310x310TileNotificationContent : ITileNotificationContent, INotificationContent
	{
		IWide310x150TileNotificationContent Wide310x150Content { get; set; }

		bool RequireWide310x150Content { get; set; }
	}
}

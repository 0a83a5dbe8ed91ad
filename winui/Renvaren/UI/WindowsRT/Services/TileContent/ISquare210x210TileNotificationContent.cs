/*
 * Square 210x210 tile content that holds 99x99 square content and a flag requiring it.
 */
namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	public interface ISquare210x210TileNotificationContent : ITileNotificationContent, INotificationContent
	{
		ISquare99x99TileNotificationContent Square99x99Content { get; set; }

		bool RequireSquare99x99Content { get; set; }
	}
}

namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	/// <summary>
	/// Tile content of the Square99x99 size.
	/// </summary>
	public interface ISquare99x99TileNotificationContent : ITileNotificationContent, INotificationContent
	{
	}
}

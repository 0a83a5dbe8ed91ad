namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	/// <summary>
	/// Tile content of the Square150x150 size.
	/// </summary>
	public interface ISquare150x150TileNotificationContent : ITileNotificationContent, INotificationContent
	{
	}
}

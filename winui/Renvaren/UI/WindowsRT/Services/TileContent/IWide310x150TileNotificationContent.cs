namespace Renvaren.UI.WindowsRT.Services.TileContent
{
	/// <summary>
	/// Tile content of the Wide310x150 size.
	/// </summary>
	public interface IWide310x150TileNotificationContent : ITileNotificationContent, INotificationContent
	{
	}
}

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemGrid: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemGridJsonSerializer : DetailItemJsonSerializer
	{
	}
}

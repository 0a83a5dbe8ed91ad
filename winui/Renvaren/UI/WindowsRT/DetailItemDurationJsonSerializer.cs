namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemDuration: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemDurationJsonSerializer : DetailItemJsonSerializer
	{
	}
}

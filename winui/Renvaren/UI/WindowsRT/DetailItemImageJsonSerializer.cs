namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemImage: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemImageJsonSerializer : DetailItemJsonSerializer
	{
	}
}

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemSeparator: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemSeparatorJsonSerializer : DetailItemJsonSerializer
	{
	}
}

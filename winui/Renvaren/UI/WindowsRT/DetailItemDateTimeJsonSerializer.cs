namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemDateTime: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemDateTimeJsonSerializer : DetailItemJsonSerializer
	{
	}
}

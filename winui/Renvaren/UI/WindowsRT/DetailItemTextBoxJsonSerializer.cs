namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemTextBox: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemTextBoxJsonSerializer : DetailItemJsonSerializer
	{
	}
}

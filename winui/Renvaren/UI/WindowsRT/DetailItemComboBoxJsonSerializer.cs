namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// JSON serializer of DetailItemComboBox: its [JsonProperty] properties.
	/// </summary>
	internal class DetailItemComboBoxJsonSerializer : DetailItemJsonSerializer
	{
	}
}

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A string as a JavaScript/JSON string literal (quoted and escaped), for scripts sent to web views.
	/// </summary>
	internal static class StringJsonExtensions
	{
		public static string AsJsonString(this string value) => Newtonsoft.Json.JsonConvert.ToString(value);
	}
}

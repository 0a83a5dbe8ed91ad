/*
 * Holds display settings that are serialized to JSON through the framework attribute: six colors
 * stored as uint values, plus a date format and an API key that are left out when null.
 */
using Renvaren.UI;
using Renvaren.Controls.CommonControls;


namespace MobileCrm.Controllers.Field
{
	class Settings
	{		
		public Settings(){}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint TextColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint BkgndColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint SelectionColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint HeaderBkgndColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint HeaderTextColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute()]
		public uint LineColor {get; set;}

		[Renvaren.UI.JsonPropertyAttribute(IgnoreNull = true)] 
		public string DateFormat {get; set;}

		[Renvaren.UI.JsonPropertyAttribute(IgnoreNull = true)] 
		public string GoogleApiKey{get; set;}

		/// <summary>
		/// The getter returns false and the setter discards its value, so this property reads false
		/// whatever is deserialized into it.
		/// </summary>
		[Renvaren.UI.JsonPropertyAttribute()]
		public bool DebugMode {
			get { return false; }
			set { }
		}
	}
}

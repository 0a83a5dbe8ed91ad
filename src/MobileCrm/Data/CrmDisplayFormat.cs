namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies preferred display format for attribute value.
	/// </summary>
	public enum CrmDisplayFormat
	{
		/// <summary>
		/// Default display format.
		/// </summary>
		Default,
		/// <summary>
		/// Duration in minutes.
		/// </summary>
		Duration,
		/// <summary>
		/// Time zone in UTC.
		/// </summary>
		TimeZone,
		/// <summary>
		/// User's Language.
		/// </summary>
		Language,
		/// <summary>
		/// User's Locale.
		/// </summary>
		Locale,
		/// <summary>
		/// Email address.
		/// </summary>
		Email,
		/// <summary>
		/// Text without URL conversion.
		/// </summary>
		Text,
		/// <summary>
		/// Text area without URL conversion.
		/// </summary>
		TextArea,
		/// <summary>
		/// Text area with URL conversion.
		/// </summary>
		Url,
		/// <summary>
		/// Ticker symbol.
		/// </summary>
		TickerSymbol,
		/// <summary>
		/// Phonetic.
		/// </summary>
		PhoneticGuide,
		/// <summary>
		/// Date only in local time.
		/// </summary>
		DateOnly,
		/// <summary>
		/// Date and time in local time.
		/// </summary>
		DateAndTime,
		/// <summary>
		/// Phone Number.
		/// </summary>
		PhoneNumber,
		/// <summary>
		/// Version number.
		/// </summary>
		VersionNumber,
		/// <summary>
		/// Barcode.
		/// </summary>
		Barcode,
		/// <summary>
		/// HTML.
		/// </summary>
		Html,
		/// <summary>
		/// List of strings that can be edited.
		/// </summary>
		StringList,
		/// <summary>
		/// List of strings.
		/// </summary>
		StringListInput,
		/// <summary>
		/// Multi-select list of strings that can be edited.
		/// </summary>
		MultiStringList,
		/// <summary>
		/// Multi-select list of strings.
		/// </summary>
		MultiStringListInput
	}
}

/*
 * Lists the display formats a field can have as integer values. Several names share one value, so
 * a comparison or a switch cannot tell an alias from the format it stands for.
 */
#pragma warning disable

namespace Renvaren.Common
{
	public enum CrmDisplayFormat
	{
		Default = 0,
		Duration = 1,
		TimeZone = 2,
		Language = 3,
		Locale = 4,
		Email = 5,
		Text = 6,
		TextArea = 7,
		Url = 8,
		TickerSymbol = 9,
		PhoneticGuide = 10,
		DateOnly = 11,
		DateAndTime = 12,
		PhoneNumber = 13,
		VersionNumber = 14,
		Barcode = 15,
		Html = 16,
		StringList = 17,
		StringListInput = 18,
		MultiStringList = 19,
		MultiStringListInput = 20,
		// Names the callers use for the same formats.
		None = Default,
		/// <summary>
		/// EmailAddress and EmailAddressHyperlink both equal Email (5). A switch with case labels
		/// for two of these names does not compile, because the labels are duplicates.
		/// </summary>
		EmailAddress = Email,
		EmailAddressHyperlink = Email,
		Phone = PhoneNumber,
		WebsiteHyperlink = Url,
		Multiline = TextArea,
		MultiLine = TextArea,
		RichText = Html,
		BarcodeText = Barcode,
		SingleValueTextBox = StringListInput,
		SingleSelectWithFreeInput = StringListInput,
		SingleValueTextBoxWithAllowedValues = StringList,
		MultipleValueTextBox = MultiStringListInput,
		MultiSelectWithFreeInput = MultiStringListInput,
		MultipleValueTextBoxWithAllowedValues = MultiStringList,
		MultiSelect = MultiStringList,
		MultiSelectPicklist = MultiStringList,
		MultiSelectCombo = MultiStringList,
		// Formats the callers use that have no value above.
		AIAssistant = 21,
		MetaLabelAndIcon = 22,
		Path = 23,
		Ssn = 24,
		UPSZipCode = 25,
		File = 26,
		Static = 27,
		StaticList = 28,
		DynamicList = 29,
		StaticCheckListBox = 30,
		DynamicCheckListBox = 31,
	}
}
